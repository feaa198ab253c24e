/*
 * Provides the shared base for stored entities such as diagrams, folders, font styles and items.
 * It holds the origin application, origin key, type name and an optional release-version entity
 * key. Each change is recorded with Storage.TrackValueChange under a hint string, so
 * UndoValueChange can restore the field. The origin key is also kept in a storage-wide mapping to
 * the primary key, and the setter decides whether to add, change or remove that mapping.
 * Attributes are fetched from the storage cache by primary key, and CascadeDelete deletes them
 * before deferring to MemoryStorable. A per-instance custom-data dictionary holds values that are
 * not recorded for undo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Plugin.MemoryStorage.Properties;

namespace Evvitor.Plugin.MemoryStorage
{
    [Serializable]
    internal abstract class Entity : MemoryStorable, IEntity
    {
        /// <summary>
        /// Hint strings that identify which field a tracked change belongs to; UndoValueChange
        /// compares against them.
        /// </summary>
        private const string OriginAppHint = "Entity._originApp";
        private const string OriginKeyHint = "Entity._originKey";
        private const string ReleaseVersionEntityKeyHint = "Entity._releaseVersionEntityKey";

        /// <summary>
        /// Free-form per-entity values keyed by string; none of the custom-data methods record
        /// changes, so undo never touches this dictionary.
        /// </summary>
        private readonly Dictionary<string, object> _customData = new Dictionary<string, object>();

        private string _originApp;
        private string _originKey;
        private MemoryPrimaryKey _releaseVersionEntityKey;
        private string _type;

        protected internal Entity(MemoryStorage storage, MemoryPrimaryKey primaryKey, bool isTransient,
            string originApp, string originKey)
            : base(storage, primaryKey, isTransient)
        {
            _releaseVersionEntityKey = null;
            _originApp = originApp;
            // A null origin key is replaced by a new GUID string; an empty string is kept here and
            // replaced later by the getter.
            _originKey = originKey ?? Guid.NewGuid().ToString();
            _type = string.Empty;
        }

        #region IEntity Members

        public string OriginApp
        {
            get
            {
                lock (Storage)
                    return _originApp;
            }
            set
            {
                lock (Storage)
                {
                    Storage.TrackValueChange(this, OriginAppHint, _originApp, value);
                    _originApp = value;
                }
            }
        }

        public string OriginKey
        {
            get
            {
                lock (Storage)
                {
                    // An empty or whitespace-only key is replaced lazily on first read, so callers
                    // never receive a blank key.
                    if (string.IsNullOrWhiteSpace(_originKey))
                    {
                        // Goes through the setter so the storage mapping is updated: an empty old
                        // key leads to AddOriginKeyMapping, and a whitespace key such as " " leads
                        // to ChangeOriginKey.
                        OriginKey = Guid.NewGuid().ToString();
                    }

                    return _originKey;
                }
            }
            set
            {
                lock (Storage)
                {
                    // Three cases: old "a", new "" removes the mapping for "a"; old "", new "b"
                    // adds "b" for this primary key; old "a", new "b" renames the mapping from "a"
                    // to "b".
                    if (string.IsNullOrEmpty(value))
                    {
                        Storage.RemoveOriginKeyMapping(_originKey);
                    }
                    else if (string.IsNullOrEmpty(_originKey))
                    {
                        Storage.AddOriginKeyMapping(value, PrimaryKey);
                    }
                    else
                    {
                        Storage.ChangeOriginKey(_originKey, value);
                    }
                    // Recorded after the mapping call and before the assignment, so the undo entry
                    // carries the old key.
                    Storage.TrackValueChange(this, OriginKeyHint, _originKey, value);
                    _originKey = value;
                }
            }
        }

        public IEntity ReleaseVersionEntity
        {
            get
            {
                lock (Storage)
                    return ReleaseVersionEntityKey == null ? null : ReleaseVersionEntityKey.Load() as IEntity;
            }
            set
            {
                lock (Storage)
                    ReleaseVersionEntityKey = value == null ? null : value.PrimaryKey;
            }
        }

        /// <summary>
        /// Follows the same checks as a parent key, but any Entity is accepted as the target and no
        /// storage mapping is maintained.
        /// </summary>
        public IPrimaryKey ReleaseVersionEntityKey
        {
            get
            {
                lock (Storage)
                    return _releaseVersionEntityKey;
            }
            set
            {
                lock (Storage)
                {
                    if (value != null)
                    {
                        // A non-null key that does not load to an Entity is rejected with
                        // ArgumentException before anything is recorded.
                        var releaseVersionEntity = Storage.Load(value) as Entity;
                        if (releaseVersionEntity == null)
                        {
                            throw new ArgumentException(Resources.PrimaryKeyReferencesInvalidStorableTypeError);
                        }

                        if (IsPersistent && releaseVersionEntity.IsTransient)
                        {
                            Storage.StoreWithDependencies(releaseVersionEntity);
                        }
                    }

                    Storage.TrackValueChange(this, ReleaseVersionEntityKeyHint, _releaseVersionEntityKey, value);
                    _releaseVersionEntityKey = value as MemoryPrimaryKey;
                }
            }
        }

        public string Type
        {
            get
            {
                // Callers get an empty string instead of null.
                lock (Storage)
                    return _type ?? string.Empty;
            }
            set
            {
                lock (Storage)
                {
                    // This hint string equals TypeHint, which UndoValueChange matches on.
                    Storage.TrackValueChange(this, GetType().Name + "._type", _type, value);
                    _type = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Built from the runtime class name, e.g. "Folder._type" for a Folder, so each subclass
        /// has its own type hint.
        /// </summary>
        protected string TypeHint
        {
            get { return GetType().Name + "._type"; }
        }

        /// <summary>
        /// If the key exists, updateValueFactory gets the key and current value; otherwise
        /// addValueFactory gets the key. Either result is stored and returned.
        /// </summary>
        public object AddOrUpdateCustomData(string key, Func<string, object> addValueFactory, Func<string, object, object> updateValueFactory)
        {
            if (_customData.ContainsKey(key))
            {
                return _customData[key] = updateValueFactory(key, _customData[key]);
            }
            
            return _customData[key] = addValueFactory(key);
        }

        public IAttribute GetAttribute(string type, CultureInfo culture)
        {
            lock (Storage)
            {
                // Both arguments are required; the lookup itself is served from the storage's
                // attribute cache.
                if (type == null)
                    throw new ArgumentNullException("type");
                if (culture == null)
                    throw new ArgumentNullException("culture");

                return Storage.GetCachedAttribute(PrimaryKey, type, culture);
            }
        }

        public IEnumerable<IAttribute> GetAttributes(IEnumerable<string> types, IEnumerable<CultureInfo> cultures)
        {
            // Duplicate type names are removed with Distinct before the lookup; a null types list
            // is passed through unchanged.
            lock (Storage)
                return Storage.GetCachedAttributes(PrimaryKey, types == null ? null : types.Distinct(), cultures);
        }

        /// <summary>
        /// Returns null for a missing key, which cannot be told apart from a stored null.
        /// </summary>
        public object GetCustomData(string key)
        {            
            object result;
            if (!_customData.TryGetValue(key, out result))
            {
                return null;
            }
            return result;
        }

        public object GetOrAddCustomData(string key, Func<string, object> valueFactory)
        {
            return _customData.GetOrAdd(key, valueFactory);
        }

        public void RemoveCustomData(string key)
        {
            _customData.Remove(key);
        }

        internal override void CascadeDelete()
        {
            lock (Storage)
            {
                // Cascade-delete attributes
                foreach (var attribute in GetAttributes(null, null).ToList())
                {
                    Storage.Delete(attribute.PrimaryKey);
                }

                base.CascadeDelete();
            }
        }

        /// <summary>
        /// Only restores the field for matching hints, without touching storage mappings; unknown
        /// hints go on to MemoryStorable.
        /// </summary>
        internal override void UndoValueChange(string hint, object originalValue, object changedValue)
        {
            lock (Storage)
            {
                if (OriginAppHint.Equals(hint))
                {
                    _originApp = (string) originalValue;
                }
                else if (OriginKeyHint.Equals(hint))
                {
                    _originKey = (string) originalValue;
                }
                else if (TypeHint.Equals(hint))
                {
                    _type = (string) originalValue;
                }
                else if (ReleaseVersionEntityKeyHint.Equals(hint))
                {
                    _releaseVersionEntityKey = (MemoryPrimaryKey) originalValue;
                }
                else
                {
                    base.UndoValueChange(hint, originalValue, changedValue);
                }
            }
        }
    }
}
