/*
 * Exposes a fixed value as a read-only, transient attribute of an entity. Its private key type
 * builds an identity string from the entity's key, the attribute type and the culture's LCID, so
 * the attribute can be compared and loaded like a stored one.
 */
#nullable enable

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using System;
    using System.Globalization;

    /// <summary>
    /// An attribute that holds a static value.
    /// Writes are suppressed.
    /// </summary>
    internal class StaticAttribute : IAutoAttribute
    {
        private readonly StaticAttributePrimaryKey _primaryKey;
        private readonly object? _staticValue;
        private readonly ApplicationLayerStorage _storage;

        public StaticAttribute(ApplicationLayerStorage storage, IEntity entity, string type, object? staticValue, CultureInfo? culture = null)
        {
            this.Entity = entity;
            this._storage = storage;
            this.Type = type;
            // A null culture falls back to the invariant culture, whose LCID then becomes part of
            // the key string.
            this.Culture = culture ?? CultureInfo.InvariantCulture;
            this._staticValue = staticValue;
            // The key is created last because its key string reads Entity, Type and Culture.
            this._primaryKey = new StaticAttributePrimaryKey(this);
        }

        public bool CanWrite => false;

        public CultureInfo Culture { get; }

        public IEntity Entity { get; }

        public IPrimaryKey EntityKey => this.Entity.PrimaryKey;

        public bool IsPersistent => false;
        public bool IsTransient => true;

        public IPrimaryKey PrimaryKey => this._primaryKey;
        public IStorage Storage => this._storage;

        public string Type { get; }
        /// <summary>
        /// Assignments are accepted and discarded, and reads always return the constructor value.
        /// </summary>
        public object? Value { get => this._staticValue; set { } }

        private class StaticAttributePrimaryKey : IPrimaryKey
        {
            private readonly StaticAttribute _staticAttribute;

            public StaticAttributePrimaryKey(StaticAttribute staticAttribute)
            {
                this._staticAttribute = staticAttribute;
            }

            public IStorage Storage => this._staticAttribute.Storage;
            /// <summary>
            /// Key strings are compared case-insensitively under the invariant culture, and a key
            /// of any other type yields -1. For example, type "Name" and type "name" on the same
            /// entity and LCID compare as 0.
            /// </summary>
            public int CompareTo(IPrimaryKey? other) => other is StaticAttributePrimaryKey ? StringComparer.InvariantCultureIgnoreCase.Compare(this.ToKeyString(), other.ToKeyString()) : -1;

            public int CompareTo(object? obj) => obj is StaticAttributePrimaryKey pk ? StringComparer.InvariantCultureIgnoreCase.Compare(this.ToKeyString(), pk.ToKeyString()) : -1;

            public bool Equals(IPrimaryKey? other) => other is StaticAttributePrimaryKey && StringComparer.InvariantCultureIgnoreCase.Equals(this.ToKeyString(), other.ToKeyString());

            /// <summary>
            /// Returns the owning attribute directly instead of reading from storage.
            /// </summary>
            public IStorable Load() => this._staticAttribute;

            public string ToKeyString() => $"STATIC_ATTRIBUTE::{this._staticAttribute.Entity.PrimaryKey.ToKeyString()}::{this._staticAttribute.Type}::{this._staticAttribute.Culture.LCID}";
        }
    }
}
