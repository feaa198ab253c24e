/*
 * Represents one attribute value of a database-backed entity, identified by the entity key, a
 * culture LCID and a type name. The constructors build the key, can register the attribute with
 * its owning entity, and call Persist when that entity is already persistent. The
 * creation-information path also restores a deserialized value and the plain text, then marks the
 * attribute persistent. Value and plain-text updates re-register the attribute with its entity,
 * flag the entity's attribute changes through Set, and put the entity back in the cache.
 */
using System;
using System.Globalization;

using Evvitor.Base.Framework;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;
using FrameworkServices = Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
    public class DbAttribute : DbStorable, IAttributePlainText, IAttributePlainTextUpdater
    {
        private const string STORABLE_TYPE = "IAttribute";
        private readonly string _entityTypeName;

        private readonly Key _key;
        private readonly DbStorage _storage;
        private string _plainTextValue;

        private object _value;

        public DbAttribute(DbStorage storage) : base(storage)
        {
            _storage = storage;
        }

        public DbAttribute(DbStorage storage, DbEntity entity, string type, int lcid) : this(storage, entity,
            type, lcid, true)
        {
        }

        public DbAttribute(DbStorage storage, DbEntity entity,
            DbAttributeCreationInformation creationInformation) : this(storage, entity,
            creationInformation, true)
        {
        }

        protected DbAttribute(DbStorage storage, DbEntity entity, string type, int lcid, bool addOrUpdateAttribute)
            : this(storage)
        {
            EntityKey = entity.EntityKey;
            _entityTypeName = entity.GetType().Name;
            // The key must be built after _entityTypeName is assigned, because Key reads that
            // field into its key string.
            _key = new Key(this, entity.EntityKey, type, lcid);
            if (addOrUpdateAttribute) entity.AddOrUpdateAttribute(this);
            if (entity.IsPersistent) Persist();
        }

        protected DbAttribute(DbStorage storage, DbEntity entity, DbAttributeCreationInformation creationInformation,
            bool addOrUpdateAttribute) : this(storage, entity, creationInformation.Type, creationInformation.Lcid,
            addOrUpdateAttribute)
        {
            // This body runs only after the chained constructor has already registered the
            // attribute and possibly called Persist, so the value and plain text are filled in
            // afterwards.
            _value = storage.TryDeserialize(creationInformation.DataType, creationInformation.SerializedValue);
            _plainTextValue = creationInformation.PlainTextValue;
            IsPersistent = true;
        }

        /// <summary>
        /// A new CultureInfo is built from the key's LCID on each access.
        /// </summary>
        public CultureInfo Culture => new CultureInfo(_key.Lcid);

        /// <summary>
        /// Returns null while no value is set.
        /// </summary>
        public string DataType => _value?.GetType().AssemblyQualifiedName;

        public DbEntity Entity => _storage.GetEntityByEntityKey(EntityKey);

        public Guid EntityKey { get; }

        public string PlainTextValue => _plainTextValue;

        public override IPrimaryKey PrimaryKey => _key;

        /// <summary>
        /// The value is serialized again on every read; the result is not cached.
        /// </summary>
        public string SerializedValue => _value != null
            ? FrameworkServices.ExternalServices.Serializer.Serialize(_value)
            : null;

        public override string StorableType => STORABLE_TYPE;

        public string Type => _key.Type;

        public object Value
        {
            get => _value;
            set
            {
                // Object != compares references here. The update is skipped only when the same
                // instance is assigned again, that instance implements IObjectChanged, and
                // IsChanged() is false. Any new reference, any value that is not IObjectChanged,
                // or a reported change stores the value and flags the entity.
                if (_value == null && value != null || (_value != value ||
                                                        !(value is IObjectChanged valueChanged) ||
                                                        valueChanged.IsChanged()))
                {
                    _value = value;
                    Entity?.AddOrUpdateAttribute(this);
                    Set();
                }

                // Change tracking is reset even when the update above was skipped.
                if (value is IObjectChanged objectChanged) objectChanged.Reset();
                var entity = _storage.GetEntityByEntityKey(EntityKey);
                // The owning entity is re-added to the cache on every assignment, whether or not
                // the value changed.
                if (entity != null) DbStorage.AddToCache(entity);
            }
        }

        IEntity IAttribute.Entity => _storage.GetEntityByEntityKey(EntityKey);

        IPrimaryKey IAttribute.EntityKey => _key;

        internal DbEntity DbEntity => _storage.GetEntityByEntityKey(EntityKey);

        public override void Delete()
        {
            DbEntity.RemoveAttribute(this);
        }

        public override int GetDependencyOrder()
        {
            return 10;
        }

        void IAttributePlainTextUpdater.UpdatePlainText(string plainText)
        {
            _plainTextValue = plainText;
            // Unlike Value, this dereferences Entity without a null check.
            Entity.AddOrUpdateAttribute(this);
            Set();
            DbEntity entity = _storage.GetEntityByEntityKey(EntityKey);
            DbStorage.AddToCache(entity);
        }

        public bool Set()
        {
            // When the entity is marked deleted, nothing is flagged and false is returned. A
            // missing entity also yields false.
            if (DbStorage.IsDeleted(EntityKey).GetValueOrDefault(false)) return false;
            return _storage.GetEntityByEntityKey(EntityKey)?.Set(ChangeTypes.Attributes) ?? false;
        }

        /// <summary>
        /// The requested change types are ignored; the owning entity is always flagged with
        /// ChangeTypes.Attributes.
        /// </summary>
        public override bool Set(ChangeTypes changeTypes)
        {
            return Set();
        }

        /// <summary>
        /// Replaces the value without registering it, calling Set or touching the cache.
        /// </summary>
        internal void ChangeCachedValue(object newValue)
        {
            _value = newValue;
        }

        #region Nested type: Key

        /// <summary>
        /// Equality comes from the EntityKey, Type and Lcid accessors below. The owning entity's
        /// type name appears only in the key string.
        /// </summary>
        private class Key : DbPrimaryKey<Key>, IPrimaryKey
        {
            private readonly string _keyString;
            private readonly DbStorage _storage;

            public Key(DbAttribute attribute, Guid entityKey, string type, int lcid)
            {
                EntityKey = entityKey;
                Type = type;
                Lcid = lcid;
                _storage = attribute.DbStorage;
                _keyString = $"DbStorage::DbAttribute::{EntityKey}:{Lcid}:{Type}:{attribute._entityTypeName}";
            }

            public Guid EntityKey { get; }

            public int Lcid { get; }

            public IStorage Storage => _storage;

            public string Type { get; }

            public override IStorable Load()
            {
                var e = _storage.GetEntityByEntityKey(EntityKey);
                if (e == null) return null;

                // Returns null for a deleted entity, even though the entity itself was still
                // found.
                if (_storage.IsDeleted(EntityKey).GetValueOrDefault())
                    return null;

                return e.GetAttribute(Type, CultureInfo.GetCultureInfo(Lcid));
            }

            public override string ToKeyString()
            {
                return _keyString;
            }

            protected override Func<Key, object>[] GetStaticPropertyAccessors()
            {
                return new Func<Key, object>[]
                {
                    k => k.EntityKey,
                    k => k.Type,
                    k => k.Lcid
                };
            }
        }

        #endregion
    }
}
