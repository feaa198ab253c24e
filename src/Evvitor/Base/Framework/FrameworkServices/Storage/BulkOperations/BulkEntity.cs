/*
 * Abstract base for every stored bulk entity. The BulkData constructor takes a fresh key index
 * from the storage and builds the primary key. The parameterless constructor leaves the key unset,
 * which lets the XML serializer create instances. Origin key changes are reported to BulkData,
 * while attributes are looked up in BulkData by this entity's primary key. Per-entity custom data
 * sits in a thread-safe dictionary, and PrepareDelete removes the entity's attributes before
 * deletion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    [DebuggerDisplay("{DebugerDisplay,nq}")]
    public abstract class BulkEntity : BulkStorable, IEntity
    {
        private readonly ConcurrentDictionary<string, object> _customData = new();
        private readonly BulkPrimaryKey _primaryKey;
        private string _originKey;
        private string _type;

        protected BulkEntity()
        {
        }

        protected BulkEntity(BulkData storage) : base(storage)
        {
            _primaryKey = new BulkPrimaryKey(storage, this, storage.GetNewBulkPrimaryKeyIndex());
        }


        [XmlAttribute]
        public string OriginApp { get; set; }

        [XmlAttribute]
        public string OriginKey
        {
            get => _originKey;
            set
            {
                // Null or whitespace values are ignored, so an origin key, once set, can be
                // replaced but never cleared.
                if (string.IsNullOrWhiteSpace(value)) return;
                // The change callback hands the previous value, the new value and this entity to
                // BulkData.UpdateEntitiesOriginKey.
                SetAndNotifyIfChanged(nameof(OriginKey), ref _originKey, value,
                    oldValue => { BulkData.UpdateEntitiesOriginKey(oldValue, value, this); });
            }
        }

        public IEntity ReleaseVersionEntity { get; set; }


        [XmlAttribute]
        public string Type
        {
            // A never-set type reads as an empty string. The setter compares the raw field, so
            // assigning null while it is already null raises no notification.
            get => _type ?? string.Empty;
            set
            {
                if (_type == value) return;
                _type = value;
                OnPropertyChanged(nameof(Type));
            }
        }
        internal override BulkPrimaryKey BulkPrimaryKey => _primaryKey;

        private string DebugerDisplay
        {
            get { return $"{Type}: {BulkPrimaryKey.ToKeyString()}"; }
        }


        public object AddOrUpdateCustomData(string key, Func<string, object> addValueFactory,
            Func<string, object, object> updateValueFactory)
        {
            return _customData.AddOrUpdate(key, addValueFactory, updateValueFactory);
        }

        public IAttribute GetAttribute(string type, CultureInfo culture)
        {
            // Builds the attribute's key from this entity's key index plus the type and culture
            // name, then loads it; a loaded object that is not an IAttribute makes the cast throw.
            var pk = new BulkPrimaryKey(BulkData, BulkPrimaryKey.KeyIndex, type, culture.Name);
            return (IAttribute)pk.Load();
        }

        public IEnumerable<IAttribute> GetAttributes(IEnumerable<string> types, IEnumerable<CultureInfo> cultures)
        {
            // A null types or cultures argument means no filter on that axis, while an empty one
            // matches nothing. For example, types ["Name"] with null cultures yields Name
            // attributes in every culture. Cultures are compared by LCID.
            var typeHashSet = types == null ? null : new HashSet<string>(types);
            var lcidHashSet = cultures == null ? null : new HashSet<int>(cultures.Select(c => c.LCID));
            if (!BulkData.AttributesByEntityPrimaryKey.ContainsKey(PrimaryKey)) return Enumerable.Empty<IAttribute>();
            return BulkData.AttributesByEntityPrimaryKey[PrimaryKey].Where(a =>
                (typeHashSet == null || typeHashSet.Contains(a.Type)) &&
                (lcidHashSet == null || lcidHashSet.Contains(a.Culture.LCID)));
        }

        public object GetCustomData(string key)
        {
            // A missing key yields null.
            _customData.TryGetValue(key, out var value);
            return value;
        }

        public object GetOrAddCustomData(string key, Func<string, object> valueFactory)
        {
            // ConcurrentDictionary may call valueFactory more than once when threads race, but
            // only one result is stored and returned.
            return _customData.GetOrAdd(key, valueFactory);
        }

        public void RemoveCustomData(string key)
        {
            _customData.TryRemove(key);
        }

        internal virtual void PrepareDelete()
        {
            // Copied with ToList because each Delete changes the attribute collection being read.
            foreach (var a in GetAttributes(null, null).ToList())
                BulkData.Delete(a.PrimaryKey);
        }
    }
}
