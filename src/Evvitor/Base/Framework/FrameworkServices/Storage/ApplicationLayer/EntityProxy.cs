/*
 * Base proxy for stored entities in the application-layer storage. It remembers the entity's
 * primary key and reloads the origin entity through it on every access to OriginEntity, keeping
 * the last loaded object as a fallback. Attribute reads return calculated attributes for attribute
 * types that define a value provider. Derived proxies override CalculateDynamicAttributeTypes to
 * fill a per-proxy dictionary; GetDynamicAttributeTypes builds it lazily under a lock on the
 * origin entity, and ResetDynamicAttributeType clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Collections.ObjectModel;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    [DebuggerDisplay("{DebugName}")]
    public class EntityProxy : StorableProxy, IEntity
    {
        /// <summary>
        /// Captured once at construction; null when the entity passed in is null.
        /// </summary>
        private readonly IPrimaryKey _entityPrimaryKey;
        private readonly Lazy<IEventLog> _eventLogLazy;

        /// <summary>
        /// Last entity obtained; replaced whenever a reload through the primary key succeeds.
        /// </summary>
        private IEntity _fallbackEntity;

        /// <summary>
        /// Entity type found in the method; derived proxies reassign it when the entity's type
        /// changes.
        /// </summary>
        protected internal IEntityType _entityType;
        /// <summary>
        /// Null means the dynamic attribute types have not been calculated yet.
        /// </summary>
        protected Dictionary<string, IAttributeType> _dynamicAttributeTypes;

        protected EntityProxy(ApplicationLayerStorage storage, IEntity entity) : base(storage, entity)
        {
            _entityPrimaryKey = entity?.PrimaryKey;
            _entityType = MethodHelper.FindEntityType(_storage.Context.Method, entity);
            _dynamicAttributeTypes = null;
            _fallbackEntity = entity;
            // Lazy, so the event log is created only for proxies that use it.
            _eventLogLazy = new Lazy<IEventLog>(() => LoggingUtility.ForContext(ExternalServices.SystemEventLog, this));
        }

        public IEventLog EventLog => _eventLogLazy.Value;

        public string OriginApp
        {
            get { return OriginEntity.OriginApp; }
            set
            {
                TrySet(() => OriginApp, () =>
                {
                    OriginEntity.OriginApp = value;
                });
            }
        }

        public IEntity OriginEntity
        {
            get
            {
                // A load that returns null or a non-entity keeps the previous object, so this
                // returns null only when no entity was ever available.
                _fallbackEntity = _entityPrimaryKey?.Load() as IEntity ?? _fallbackEntity;
                return _fallbackEntity;
            }
        }

        public string OriginKey
        {
            get { return OriginEntity.OriginKey; }
            set
            {
                TrySet(() => OriginKey, () =>
                {
                    // Both the old and the new key are removed from the storage's OriginKeyMisses
                    // before the key is reassigned.
                    _storage.OriginKeyMisses.Remove(OriginEntity.OriginKey);
                    _storage.OriginKeyMisses.Remove(value);
                    OriginEntity.OriginKey = value;
                });
            }
        }

        public IEntity ReleaseVersionEntity
        {
            get
            {
                if (OriginEntity.ReleaseVersionEntity != null)
                {
                    // The wrapper comes from the storage's GetProxy rather than from a
                    // constructor.
                    return _storage.GetProxy(OriginEntity.ReleaseVersionEntity);
                }

                return null;
            }
            // Unlike the other setters, this writes directly without TrySet, after unwrapping a
            // proxy to its origin entity.
            set { OriginEntity.ReleaseVersionEntity = value is EntityProxy ? ((EntityProxy)value).OriginEntity : value; }
        }

        public virtual string Type { get; set; }

        private string DebugName => $"{OriginEntity?.GetType()}: {OriginEntity?.Type}: {OriginKey} ({PrimaryKey.ToKeyString()})";

        public object AddOrUpdateCustomData(string key, Func<string, object> addValueFactory, Func<string, object, object> updateValueFactory)
        {
            return OriginEntity.AddOrUpdateCustomData(key, addValueFactory, updateValueFactory);
        }

        public IAttribute GetAttribute(string type, CultureInfo culture)
        {
            var method = this.Method;
            CultureInfo tempCulture = null;

            // The storage decides whether the type applies to this entity and which culture to
            // use; the attribute is then read in that culture, which may differ from the one
            // passed in.
            if (!(_storage.TryTestAttributeTypeForEntity(this, type, culture, true, out tempCulture)))
            {
                return null;
            }

            if (_entityType != null && _entityType.AttributeTypeRefs.TryGetValue(type, out var typeRef))
            {
                // Types with a value provider are never read from the stored entity; a calculated
                // attribute is returned instead.
                if (typeRef.ValueProviderDefinition != null)
                {
                    return new CalculatedAttribute(_storage, this, _entityType.AttributeTypes[type], typeRef, tempCulture);
                }
            }

            var attribute = OriginEntity.GetAttribute(type, tempCulture);
            if (attribute != null)
            {
                return new AttributeProxy(_storage, attribute, this);
            }

            return null;
        }
        
        public IEnumerable<IAttribute> GetAttributes(IEnumerable<string> types, IEnumerable<CultureInfo> cultures)
        {
            var context = Context;
            var method = this.Method;

            var typeLookup = types == null ? null : new HashSet<string>(types, method.MethodEntryComparer);
            var cultureList = new List<CultureInfo>();
            // A null culture list means every data culture of the context, but this list is used
            // only for calculated attributes.
            if (cultures == null)
            {
                cultureList.AddRange(context.DataCultures);
            }
            else
            {
                cultureList.AddRange(cultures);
            }

            // Stored attributes are keyed by type and culture LCID so that calculated ones can
            // replace them; ToDictionary throws if the stored entity returns the same pair twice.
            var attributes = OriginEntity.GetAttributes(types, cultures)?.ToDictionary(a => (key: a.Type, lcid: a.Culture.LCID));
            if (_entityType != null)
            {
                foreach (var typeRef in _entityType.OrderedAttributeTypes)
                {
                    if (typeRef.ValueProviderDefinition != null)
                    {
                        // A null type list requests every attribute type.
                        if (types == null || types.Contains(typeRef.Key))
                        {
                            var attributeType = method.GetAttributeTypeFromRef(typeRef);
                            attributes = attributes ?? new Dictionary<(string key, int lcid), IAttribute>();
                            if (attributeType.IsInvariantCulture)
                            {
                                // If the stored entity returned null, the dictionary was created
                                // empty above.
                                attributes[(typeRef.Key, CultureInfo.InvariantCulture.LCID)] = new CalculatedAttribute(_storage,
                                                                                                    this, attributeType,
                                                                                                    typeRef, CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                // A culture-dependent calculated type gets one entry per requested
                                // culture; for de-DE and en-US it writes the keys (type, 1031) and
                                // (type, 1033).
                                foreach (var culture in cultureList.Where(c => c != CultureInfo.InvariantCulture))
                                {
                                    attributes[(typeRef.Key, culture.LCID)] = new CalculatedAttribute(_storage, this,
                                                                                                    attributeType, typeRef,
                                                                                                    culture);
                                }
                            }
                        }
                    }
                }
            }
            // Null when neither stored nor calculated attributes exist; the Select is lazy, so
            // each enumeration creates new AttributeProxy objects.
            return attributes?.Values.Select(a => new AttributeProxy(_storage, a, this));
        }

        public object GetCustomData(string key)
        {
            return OriginEntity.GetCustomData(key);
        }

        public object GetOrAddCustomData(string key, Func<string, object> valueFactory)
        {
            return OriginEntity.GetOrAddCustomData(key, valueFactory);
        }

        public void RemoveCustomData(string key)
        {
            OriginEntity.RemoveCustomData(key);
        }

        internal ReadOnlyDictionary<string, IAttributeType> GetDynamicAttributeTypes()
        {
            lock (OriginEntity)
            {
                if (_dynamicAttributeTypes == null)
                {
                    this.CalculateDynamicAttributeTypes();
                }
                // The read-only view wraps the cached dictionary without copying it.
                return new ReadOnlyDictionary<string, IAttributeType>(_dynamicAttributeTypes);
            }
        }

        internal void ResetDynamicAttributeType()
        {
            lock (OriginEntity)
            {
                // The next call to GetDynamicAttributeTypes recalculates.
                _dynamicAttributeTypes = null;
            }
        }

        protected virtual void CalculateDynamicAttributeTypes()
        {
            // An entity without dynamic attributes gets an empty dictionary, which also marks the
            // calculation as done.
            _dynamicAttributeTypes = new Dictionary<string, IAttributeType>();
        }
    }
}
