/*
 * Base class for entities held in a DbStorage: it owns the primary key, origin app and key, type,
 * release-version link, attributes, permission redirects and a per-instance custom-data store.
 * Constructors report the origin key to the storage and, when built from creation information, the
 * type as well; the origin key and type setters report changes the same way. The OriginApp,
 * OriginKey, ReleaseVersionEntityEntityKey and Type setters call Set with ChangeTypes.Entity only
 * when the value actually changes. Attributes are indexed twice, by primary key and by (type,
 * LCID), and both concurrent maps are updated together. Folders are not supported: Parent and
 * ParentKey always read null and reject non-null values.
 */
namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
   using Evvitor.Base.Framework;
   using Evvitor.Base.Framework.Exceptions;
   using Evvitor.Base.Framework.Utilities;
   using Evvitor.Plugin.DatabaseStorage.SupportingTypes;
   using System;
   using System.Collections.Concurrent;
   using System.Collections.Generic;
   using System.Diagnostics;
   using System.Globalization;
   using System.Linq;

   public abstract class DbEntity : DbStorable, IEntity
   {
      /// <summary>
      /// A new random entity key is used when none is supplied.
      /// </summary>
      protected DbEntity(DbStorage storage)
         : this(storage, Guid.NewGuid())
      {
      }

      protected DbEntity(DbStorage storage, Guid entityKey)
         : base(storage)
      {
         // StorableType is an override read here during base construction, so a derived
         // implementation must not depend on fields that the derived constructor sets.
         _key = new Key(storage, this.StorableType, entityKey);
         // Every entity starts with a random origin key; null is passed as the previous value
         // because none has been reported for this instance yet.
         _originKey = Guid.NewGuid().ToString();
         storage.UpdateOriginKeyReference(this, null);
      }

      /// <summary>
      /// Chains to the key-generating constructor, so a random key and origin key are registered
      /// first and then replaced by the values from creationInformation.
      /// </summary>
      protected DbEntity(DbStorage storage, DbEntityCreationInformation creationInformation)
         : this(storage)
      {
         if (storage == null)
         {
            throw new ParameterException(nameof(storage), ".ctor");
         }
         if (creationInformation == null)
         {
            throw new ParameterException(nameof(creationInformation), ".ctor");
         }
         this._key = new Key(storage, this.StorableType, creationInformation.EntityKey);
         _originApp = creationInformation.OriginApp;
         // The random origin key registered by the chained constructor is passed as the previous
         // value when the real origin key is reported.
         var randomOriginKey = _originKey;
         _originKey = creationInformation.OriginKey;
         storage.UpdateOriginKeyReference(this, randomOriginKey);
         _type = creationInformation.Type;
         _releaseVersionEntityKey = creationInformation.ReleaseVersionEntityEntityKey;
         // No previous type is passed, since the chained constructors never report a type.
         storage.UpdateType(EntityKey, _type, null);

         if (creationInformation.Attributes != null)
         {
            foreach (var dbAttributeCreationInformation in creationInformation.Attributes)
            {
               var attribute = new DbAttribute(storage, this, dbAttributeCreationInformation);
               // Duplicates overwrite earlier entries: two attributes with type "Name" and LCID
               // 1033 but different primary keys both stay in _attributes, while _attributesByType
               // keeps only the second.
               _attributes.AddOrUpdate(attribute.PrimaryKey, _ => attribute, (_, __) => attribute);
               _attributesByType.AddOrUpdate(Tuple.Create(attribute.Type, attribute.Culture.LCID), _ => attribute, (_, __) => attribute);
            }
         }
         foreach (var permissionRedirect in (creationInformation.PermissionRedirects).CheckNull())
         {
            this.PermissionRedirects.Add(permissionRedirect);
         }
         // Set last, after attributes were added straight into the maps without any save;
         // RemoveAttribute checks this flag before saving.
         this.IsPersistent = true;
      }

      /// <summary>
      /// ConcurrentDictionary.Values returns a snapshot, so later attribute changes do not show up
      /// in an already obtained sequence.
      /// </summary>
      public IEnumerable<DbAttribute> Attributes => _attributes.Values;

      /// <inheritdoc/>
      public Guid EntityKey => _key.EntityKey;

      public string OriginApp
      {
         get => _originApp;
         set
         {
            // Unlike OriginKey, null and empty values are accepted here.
            if (_originApp != value)
            {
               _originApp = value;
               this.Set(ChangeTypes.Entity);
            }
         }
      }

      public string OriginKey
      {
         get => _originKey;
         set
         {
            // Null, empty and whitespace values are ignored, so the origin key can never be
            // cleared; the old value is passed to the storage along with the entity.
            if (!string.IsNullOrWhiteSpace(value) && _originKey != value)
            {
               var originalValue = _originKey;
               _originKey = value;
               this.DbStorage.UpdateOriginKeyReference(this, originalValue);
               this.Set(ChangeTypes.Entity);
            }
         }
      }

      /// <inheritdoc/>
      public IFolder Parent
      {
         get => null;
         set
         {
            if (value != null)
            {
               throw new InvalidOperationException("Folders are no longer supported by the DbStorage.");
            }
         }
      }

      /// <inheritdoc/>
      public IPrimaryKey ParentKey
      {
         get => null;
         set
         {
            if (value != null)
            {
               throw new InvalidOperationException("Folders are no longer supported by the DbStorage.");
            }
         }
      }

      public override IPrimaryKey PrimaryKey => _key;

      /// <inheritdoc/>
      public DbEntity ReleaseVersionEntity
      {
         // Resolved through the storage on each read rather than cached; the setter stores only
         // the key, so assigning null clears the link.
         get => _releaseVersionEntityKey.HasValue ? this.DbStorage.GetEntityByEntityKey(_releaseVersionEntityKey.Value) : null;
         set => this.ReleaseVersionEntityEntityKey = value?.EntityKey;
      }

      public Guid? ReleaseVersionEntityEntityKey
      {
         get => _releaseVersionEntityKey;
         set
         {
            if (_releaseVersionEntityKey != value)
            {
               _releaseVersionEntityKey = value;
               this.Set(ChangeTypes.Entity);
            }
         }
      }

      public string Type
      {
         // Reads never return null, but the setter compares against the raw field, so assigning ""
         // to an unset type still counts as a change and triggers Set and UpdateType.
         get => _type ?? string.Empty;
         set
         {
            if (_type != value)
            {
               var previousType = _type;
               _type = value;
               // The save happens before the storage's type index is updated, and the prior type
               // is passed along with the new one.
               this.Set(ChangeTypes.Entity);
               this.DbStorage.UpdateType(this.EntityKey, _type, previousType);
            }
         }
      }

      public ConcurrentHashSet<(Guid DocumentEntityKey, string PermissionFlags)> PermissionRedirects { get; } = new ConcurrentHashSet<(Guid DocumentEntityKey, string PermissionFlags)>();

      IEntity IEntity.ReleaseVersionEntity
      {
         get => this.ReleaseVersionEntity;
         // Only entities of the very same DbStorage instance are kept; any other value, including
         // an entity from another storage, sets the link to null.
         set => this.ReleaseVersionEntity = value is DbEntity dbEntity && ReferenceEquals(dbEntity.DbStorage, this.DbStorage) ? dbEntity : null;
      }

      public object AddOrUpdateCustomData(string key, Func<string, object> addValueFactory, Func<string, object, object> updateValueFactory)
      {
         return _customData.AddOrUpdate(key, addValueFactory, updateValueFactory);
      }

      /// <inheritdoc/>
      public IAttribute GetAttribute(string type, CultureInfo culture)
      {
         // A null culture looks up the invariant-culture entry.
         if (culture == null)
         {
            culture = CultureInfo.InvariantCulture;
         }
         return _attributesByType.TryGetValue(Tuple.Create(type, culture.LCID), out var attribute) ? attribute : null;
      }

      /// <inheritdoc/>
      public IEnumerable<IAttribute> GetAttributes(IEnumerable<string> types, IEnumerable<CultureInfo> cultures)
      {
         // An empty filter becomes a null set, which matches every value.
         HashSet<int> lcidSet = ((cultures).IsEmpty() ? null : new HashSet<int>((cultures).Select(c => c.LCID)));
         HashSet<string> typeSet = ((types).IsEmpty() ? null : new HashSet<string>(types));
         // With both filters given, each type/LCID pair is probed in the (type, LCID) index, so 2
         // types and 3 cultures give 6 lookups; otherwise every attribute is scanned against
         // whichever filter is present.
         return lcidSet != null && typeSet != null
            ? typeSet.SelectMany(t => lcidSet.Select(c => Tuple.Create(t, c))).Where(t => _attributesByType.ContainsKey(t)).Select(t => _attributesByType[t])
            : _attributes.Values.Where(a => (typeSet?.Contains(a.Type) ?? true) && (lcidSet?.Contains(a.Culture.LCID) ?? true));
      }

      public object GetCustomData(string key)
      {
         return _customData.TryGetValue(key, out var value) ? value : null;
      }

      public object GetOrAddCustomData(string key, Func<string, object> valueFactory)
      {
         return _customData.GetOrAdd(key, valueFactory);
      }

      public void RemoveCustomData(string key)
      {
         _customData.TryRemove(key);
      }

      /// <summary>
      /// Unlike RemoveAttribute, this does not call Set; both indexes end up pointing at the given
      /// attribute.
      /// </summary>
      internal void AddOrUpdateAttribute(DbAttribute attribute)
      {
         _attributes.AddOrUpdate(attribute.PrimaryKey, _ => attribute, (_, __) => attribute);
         _attributesByType.AddOrUpdate(Tuple.Create(attribute.Type, attribute.Culture.LCID), _ => attribute, (_, __) => attribute);
      }

      internal bool RemoveAttribute(DbAttribute dbAttribute)
      {
         bool result;
         // A save is requested only for persistent entities, so a removal from a non-persistent
         // entity returns true right after the maps change.
         if (result = _attributes.TryRemove(dbAttribute.PrimaryKey, out var _))
         {
            _attributesByType.TryRemove(Tuple.Create(dbAttribute.Type, dbAttribute.Culture.LCID));
            result = !this.IsPersistent || this.Set(ChangeTypes.Attributes);
         }
         return result;
      }

      private readonly Key _key;
      private readonly ConcurrentDictionary<IPrimaryKey, DbAttribute> _attributes = new ConcurrentDictionary<IPrimaryKey, DbAttribute>();
      /// <summary>
      /// Keyed by (attribute type, LCID), so at most one attribute per pair is reachable through
      /// GetAttribute.
      /// </summary>
      private readonly ConcurrentDictionary<Tuple<string, int>, DbAttribute> _attributesByType = new ConcurrentDictionary<Tuple<string, int>, DbAttribute>();
      private readonly ConcurrentDictionary<string, object> _customData = new ConcurrentDictionary<string, object>();
      private string _originApp;
      private string _originKey;
      private Guid? _releaseVersionEntityKey;
      private string _type;

      /// <summary>
      /// Primary key of an entity; GetStaticPropertyAccessors supplies only EntityKey to the
      /// DbPrimaryKey base.
      /// </summary>
      [DebuggerDisplay("{EntityKey}")]
      public class Key : DbPrimaryKey<Key>, IPrimaryKey
      {
         #region Constructors

         public Key(DbStorage storage, string storableType, Guid entityKey)
         {
            this.EntityKey = entityKey;
            this._storage = storage;
            // For storable type "IDiagram" and a GUID g this builds "DbStorage::IDiagram::g",
            // computed once and returned by ToKeyString.
            this._keyString = $"DbStorage::{storableType}::{this.EntityKey}";
         }

         #endregion

         #region IPrimaryKey Interface

         /// <inheritdoc/>
         public Guid EntityKey { get; }

         /// <inheritdoc/>
         public IStorage Storage => _storage;

         /// <inheritdoc/>
         public override IStorable Load()
         {
            // The entity is fetched first, and null is returned whenever the storage reports it
            // deleted; a null from IsDeleted counts as not deleted.
            var result = _storage.GetEntityByEntityKey(EntityKey);
            return _storage.IsDeleted(EntityKey).GetValueOrDefault() ? null : result;
         }

         public override string ToKeyString()
         {
            return _keyString;
         }
         #endregion

         #region Members

         protected override Func<Key, object>[] GetStaticPropertyAccessors()
         {
            return new Func<Key, object>[]
            {
               k => k.EntityKey,
            };
         }

         private readonly string _keyString;
         private readonly DbStorage _storage;
         #endregion
      }

      internal const string APPLICATION_PROPERTY_PREFIX = "application/x-property.";
   }
}
