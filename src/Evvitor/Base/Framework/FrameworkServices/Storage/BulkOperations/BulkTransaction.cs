using Evvitor.Base.Framework.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    /// <summary>
    /// The transaction holds only an active flag and a committed flag. Rollback undoes no changes
    /// to the storage.
    /// </summary>
    public sealed class BulkTransaction : ITransaction
    {
        /// <summary>
        /// Variable indicating transaction activity.
        /// </summary>
        private bool _isActive;
        /// <summary>
        /// Variable indicating transaction commit.
        /// </summary>
        private bool _isCommited;

        public BulkTransaction(BulkData storage) : base()
        {
            // The storage instance is the lock object for all state changes, so a null storage
            // makes every lock throw.
            this.Storage = storage;
            this._isActive = true;
            this._isCommited = false;
            this.Id = Guid.NewGuid();
        }

        /// <summary>
        ///   Gets the unique transaction identifier
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="BulkTransaction"/> is commited.
        /// </summary>
        /// <value>
        /// true if this <see cref="BulkTransaction"/> is commited, false if not.
        /// </value>
        public bool IsCommited
        {
            get
            {
                return _isCommited;
            }
        }

        /// <summary>
        ///   Gets internal reference to the storage
        /// </summary>
        public IStorage Storage { get; private set; }

        /// <summary>
        ///   Gets or sets a value indicating whether the transaction (or a nesting level) is still in
        ///   execution
        /// </summary>
        internal bool IsActive
        {
            get
            {
                // This lock is shared with any other code that locks the same storage instance.
                lock (Storage)
                {
                    return this._isActive;
                }
            }
            private set
            {
                lock (Storage)
                {
                    _isActive = value;
                }
            }
        }

        /// <summary>
        ///   Commits (potentially nested) transactions
        /// </summary>
        public void Commit()
        {
            lock (Storage)
            {
                // Commit and Rollback each succeed once. A second call, or a call after Dispose,
                // throws.
                if (!IsActive)
                {
                    throw new InvalidOperationException("Transaction is not active");
                }
                IsActive = false;
                this._isCommited = true;
            }
        }

        /// <summary>
        ///   Releases resources
        /// </summary>
        public void Dispose()
        {
            // Dispose can be repeated, and disposing after Commit keeps IsCommited true.
            IsActive = false;
        }

        public IEnumerable<IEntity> GetConsistencyCheckEntities()
        {
            return Enumerable.Empty<IEntity>();
        }

        public IEnumerable<IEntity> GetDeletedConsistencyCheckEntities()
        {
            return Enumerable.Empty<IEntity>();
        }

        /// <summary>
        ///   Aborts execution of the transactions
        /// </summary>
        public void Rollback()
        {
            lock (Storage)
            {
                if (!IsActive)
                {
                    throw new InvalidOperationException("Transaction is not active");
                }
                IsActive = false;
            }
        }
    }
}
