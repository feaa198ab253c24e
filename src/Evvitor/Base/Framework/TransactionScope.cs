using System;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Represents a transaction scope.
    /// </summary>
    public class TransactionScope : IDisposable
    {
        /// <summary>
        /// A value indicating whether a transaction has been commited.
        /// </summary>
        private bool _isCommited;

        /// <summary>
        /// The Storage instance.
        /// </summary>
        private IStorage _storage;

        /// <summary>
        /// The transaction.
        /// </summary>
        private ITransaction _transaction;

        /// <summary>
        /// A value indicating whether a transaction has been created.
        /// </summary>
        private bool _transactionCreated;

        /// <summary>
        /// Initializes a new instance of the <see cref="TransactionScope"/> class.
        /// </summary>
        /// <param name="storage">The storage.</param>
        public TransactionScope(IStorage storage)
        {
            // Throws the framework's ParameterException rather than ArgumentNullException for a
            // null storage.
            if (storage == null)
            {
                throw new ParameterException("storage", ".ctor");
            }

            _storage = storage;
            _transaction = null;
            _transactionCreated = false;
            _isCommited = false;

            // Joins an already running transaction instead of nesting; in that case this scope
            // owns nothing and Commit, Rollback and Dispose do nothing.
            if (!_storage.IsInTransaction)
            {
                try
                {
                    // A failure to begin is swallowed, so the scope still runs the work without a
                    // transaction; check IsCreatedTransaction to find out.
                    _transaction = _storage.BeginTransaction();
                }
                catch (InvalidOperationException)
                {
                    /* ignore this exception */
                }
                catch (StorageException)
                {
                    /* ignore this exception */
                }

                _transactionCreated = _transaction != null;
            }
            // Also covers the joined case, where the transaction stays null and this becomes
            // false.
            _transactionCreated = _transaction != null;
        }

        public bool IsCreatedTransaction => _transactionCreated;

        /// <summary>
        /// Commits the transaction.
        /// </summary>
        public void Commit()
        {
            if (_transactionCreated && _transaction != null)
            {
                try
                {
                    _transaction.Commit();
                }
                catch (Exception ex)
                {
                    LoggingUtility.LogException(ex, 0, "Commit failed");

                    // A failed commit is rolled back before the exception is rethrown, so callers
                    // see the original error.
                    Rollback();

                    throw;
                }

                // Set only after a successful commit, so Dispose does not roll back committed
                // work.
                _isCommited = true;
            }
        }

        /// <summary>
        /// Disposes the transaction scope.
        /// </summary>
        public void Dispose()
        {
            // Disposing without a prior Commit rolls the transaction back; this is the scope's
            // default outcome.
            Rollback();

            if (_transactionCreated)
            {
                _transaction?.Dispose();
            }
        }

        /// <summary>
        /// Rollback changes.
        /// </summary>
        private void Rollback()
        {
            if (_transactionCreated && _transaction != null)
            {
                if (!_isCommited)
                {
                    _transaction.Rollback();
                }
            }
        }
    }
}
