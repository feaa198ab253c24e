/*
 * Wraps a storage transaction and collects entity events during it. The events are raised through
 * the storage only after the wrapped commit returns, and they are discarded on dispose. Dispose
 * unregisters the proxy from the storage, then passes the commit state to OnDispose subscribers.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    using Evvitor.Base.Framework.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal sealed class TransactionProxy : ITransaction
    {
        public delegate void OnDisposeEventHandler(bool commited);

        private readonly ApplicationLayerStorage _storage;
        private readonly ITransaction _transaction;

        /// <summary>
        /// Keeps one pending event per primary key, holding the first entity added and whether any
        /// call flagged it as a creation.
        /// </summary>
        private readonly ThreadsafeDictionary<IPrimaryKey, (IEntity Entity, bool IsCreation)> _eventsToRaise = new ThreadsafeDictionary<IPrimaryKey, (IEntity, bool)>();

        internal TransactionProxy(ApplicationLayerStorage storage, ITransaction transaction)
        {
            this._storage = storage;
            this._transaction = transaction;
        }

        /// <summary>Defines the event OnDispose.</summary>
        public event OnDisposeEventHandler? OnDispose;

        public Guid Id => this._transaction.Id;

        public bool IsCommited => this._transaction.IsCommited;
        public IStorage Storage => this._storage;

        public void Commit()
        {
            // The wrapped commit runs first, so if it throws, no events are raised.
            this._transaction.Commit();

            foreach (var (storable, isCreation) in this._eventsToRaise.Values)
            {
                this._storage.RaiseEvents(storable, isCreation);
            }
        }

        public void Dispose()
        {
            this._storage.RemoveTransaction(this);

            // The commit state is read before the wrapped transaction is disposed, then handed to
            // OnDispose.
            var commited = this.IsCommited;

            this._eventsToRaise.Clear();
            this._transaction.Dispose();

            this.OnDispose?.Invoke(commited);
        }

        public IEnumerable<IEntity> GetConsistencyCheckEntities()
        {
            return this._transaction.GetConsistencyCheckEntities().Select(e => this._storage.GetProxy(e));
        }

        public IEnumerable<IEntity> GetDeletedConsistencyCheckEntities()
        {
            return this._transaction.GetDeletedConsistencyCheckEntities().Select(e => this._storage.GetProxy(e));
        }

        public void Rollback()
        {
            this._transaction.Rollback();
        }

        internal void AddOrUpdateEvent(IEntity? entity, bool isCreation)
        {
            if (entity is null)
            {
                return;
            }

            // TryAdd keeps any existing entry, so a later update for the same key replaces neither
            // the stored entity nor its creation flag.
            this._eventsToRaise.TryAdd(entity.PrimaryKey, (entity, isCreation));

            // For example, an update followed by a creation for key K leaves one entry with
            // IsCreation true, and a creation followed by an update also leaves it true.
            if (isCreation && this._eventsToRaise.TryGetValue(entity.PrimaryKey, out var keyValue) && keyValue.IsCreation is false)
            {
                // The tuple is a copy, so the changed entry is written back to the dictionary.
                keyValue.IsCreation = isCreation;
                this._eventsToRaise[entity.PrimaryKey] = keyValue;
            }
        }
    }
}
