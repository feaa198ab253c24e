using Evvitor;
using Evvitor.Base.Framework.Storage;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Provides methods for reading and writing attributes in a spezial base entity where attributes of this base entity are taken from a chain of original/originated entities.
    /// </summary>
    public static class StorageBaseEntityUtility
    {
        #region EntityBase

        #region Subclasses

        /// <summary>
        /// Wraps a chain of entities so that attribute reads walk the chain in order, while
        /// identity, custom data and other members always come from the main entity. Attribute
        /// writes go to the first dialog proxy item in the chain, or to the main entity when there
        /// is none.
        /// </summary>
        private class BaseEntity : IEntity
        {
            private readonly IEntity[] _entities;
            private readonly IEntity _mainEntity;
            private readonly IEntity _writeEntity;

            /// <summary>
            /// Initializes a new instance of the <see cref="BaseEntity"/> class.
            /// </summary>
            /// <param name="entities">The entities.</param>
            public BaseEntity(IEnumerable<IEntity> entities) : this(entities.ToArray())
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="BaseEntity"/> class.
            /// </summary>
            /// <param name="entities">The entities.</param>
            public BaseEntity(params IEntity[] entities) : this(entities.Last(), entities)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="BaseEntity"/> class.
            /// </summary>
            /// <param name="mainEntity">The main entity.</param>      
            /// <param name="allEntities">All entities in order of getting new attribute values (main entity first and last and base entity cross the chain of original.</param>
            public BaseEntity(IEntity mainEntity, IEnumerable<IEntity> allEntities)
            {
                // An empty chain is rejected because attribute reads would have nothing to walk.
                // The main entity must also be non-null.
                if (allEntities.IsEmpty())
                {
                    throw new Exceptions.ParameterException("allEntities", ".ctor");
                }
                _mainEntity = mainEntity ?? throw new Exceptions.ParameterException("mainEntity", ".ctor");
                // The chain is copied into an array, so later changes to the caller's sequence do
                // not affect reads.
                _entities = allEntities.ToArray();
                // The first DialogProxy item found in the chain takes all attribute writes. Only
                // IItem members of the chain are considered.
                IEntity writeEntity = allEntities.OfType<IItem>().FirstOrDefault(i => i.Kind == ItemKind.DialogProxy);
                _writeEntity = writeEntity ?? _mainEntity;
            }

            /// <summary>
            ///     Gets a value indicating whether this instance is persistent.
            /// </summary>
            /// <value>
            ///     <c>true</c> if this instance is persistent; otherwise, <c>false</c>.
            /// </value>
            public bool IsPersistent => _mainEntity.IsPersistent;

            /// <summary>
            ///     Gets a value indicating whether this instance is transient.
            /// </summary>
            /// <value>
            ///     <c>true</c> if this instance is transient; otherwise, <c>false</c>.
            /// </value>
            public bool IsTransient => _mainEntity.IsTransient;

            /// <summary>
            ///     Gets or sets the origin application. This property is the reference to seam or external storage (if any).
            /// </summary>
            /// <value>
            ///     The origin application.
            /// </value>
            public string OriginApp
            {
                get { return _mainEntity.OriginApp; }
                set { _mainEntity.OriginApp = value; }
            }

            /// <summary>
            ///     Gets or sets the origin key. This is the key of this entity in storage an its referenced seam or external
            ///     storage (if any).
            /// </summary>
            /// <value>
            ///     The origin key.
            /// </value>
            public string OriginKey
            {
                get { return _mainEntity.OriginKey; }
                set { _mainEntity.OriginKey = value; }
            }

            /// <summary>
            ///     Gets the primary key.
            /// </summary>
            /// <value>
            ///     An identifier that is unique for entities of all inherited types in a storage.
            /// </value>
            public IPrimaryKey PrimaryKey => _mainEntity.PrimaryKey;

            /// <summary>
            ///     Gets or sets the release version entity.
            /// </summary>
            /// <value>
            ///     The release version entity.
            /// </value>
            public IEntity ReleaseVersionEntity
            {
                get { return _mainEntity.ReleaseVersionEntity; }
                set { _mainEntity.ReleaseVersionEntity = value; }
            }

            /// <summary>
            ///     Gets the storage this entity belongs to or null if transient.
            /// </summary>
            /// <value>
            ///     The storage.
            /// </value>
            public IStorage Storage => _mainEntity.Storage;

            /// <summary>
            ///     Gets or sets the type. Use the constants, defined in <see cref="StorageObjectTypes" /> and
            ///     <see cref="StorageItemTypes" /> for valid values.
            /// </summary>
            /// <value>
            ///     The type.
            /// </value>
            public string Type
            {
                get { return _mainEntity.Type; }
                set { _mainEntity.Type = value; }
            }

            /// <summary>
            ///     Adds custom data to a list of object data for the specified key or updates a object data for the specified key
            ///     if it already exists.
            /// </summary>
            /// <param name="key">The item data key</param>
            /// <param name="addValueFactory">The add value factory.</param>
            /// <param name="updateValueFactory">The update value factory.</param>
            /// <returns>The value to add or update</returns>
            public object AddOrUpdateCustomData(string key, Func<string, object> addValueFactory,
                Func<string, object, object> updateValueFactory)
            {
                return _mainEntity.AddOrUpdateCustomData(key, addValueFactory, updateValueFactory);
            }



            /// <summary>
            ///     Gets the attribute in storage of this entity for the specified type and culture.
            /// </summary>
            /// <param name="type">The type of the attribute, see constants in <see cref="StorageAttributes" /></param>
            /// <param name="culture">The culture or null if culture independent.</param>
            /// <returns>The attribute or null if not stored in storage.</returns>
            public IAttribute GetAttribute(string type, CultureInfo culture)
            {
                // Always returns a wrapper, never null, even when no entity in the chain stores
                // the attribute. The value is resolved lazily on each read.
                return new BaseEntityAttribute(this, type, culture);
            }

            /// <summary>
            ///     Gets the attributes in storage of this entity for the specified properties. Passing null or an empty lists of
            ///     properties results in getting all attributes of any culture amd type.
            /// </summary>
            /// <param name="types">The types in <see cref="StorageAttributes" />, null or an empty list means all.</param>
            /// <param name="cultures">
            ///     The cultures, null or an empty list means all cultures and culture independent attributes are
            ///     included.
            /// </param>
            /// <returns>
            ///     A list of attributes matching the specified properties. The returned list optionally contains a single
            ///     attribute with the culture and type properties only, when attribute does not exist in storage.
            /// </returns>
            public IEnumerable<IAttribute> GetAttributes(IEnumerable<string> types,
                IEnumerable<System.Globalization.CultureInfo> cultures)
            {
                // The attribute set comes from the main entity only. Each attribute's value is
                // still resolved across the whole chain.
                return _mainEntity.GetAttributes(types, cultures).Select(a => new BaseEntityAttribute(this, a.Type, a.Culture));
            }

            /// <summary>
            ///     Gets the custom data.
            /// </summary>
            /// <param name="key">The key.</param>
            /// <returns>The custom data</returns>
            public object GetCustomData(string key)
            {
                return _mainEntity.GetCustomData(key);
            }

            /// <summary>
            ///     Gets or adds custom data to a list of object data for the specified key if it already exists.
            /// </summary>
            /// <param name="key">The item data key</param>
            /// <param name="valueFactory">The value factory.</param>
            /// <returns>The value to add or update</returns>
            public object GetOrAddCustomData(string key, Func<string, object> valueFactory)
            {
                return _mainEntity.GetOrAddCustomData(key, valueFactory);
            }

            /// <summary>
            ///     Removes custom data with the given key if it exists
            /// </summary>
            /// <param name="key">The item data key</param>
            public void RemoveCustomData(string key)
            {
                _mainEntity.RemoveCustomData(key);
            }

            #region Base/SubClass

            /// <summary>
            /// Attribute view over the chain. Type and Culture are fixed, and every read of Value
            /// walks the chain again.
            /// </summary>
            private sealed class BaseEntityAttribute : IAttribute
            {
                private readonly BaseEntity _entity;

                public BaseEntityAttribute(BaseEntity entity, string type, CultureInfo culture)
                {
                    _entity = entity;
                    Type = type;
                    Culture = culture;
                }


                public CultureInfo Culture { get; }

                /// <summary>
                ///     Gets the entity this attribute belongs to.
                /// </summary>
                /// <value>
                ///     The entity.
                /// </value>
                public IEntity Entity => _entity;

                /// <summary>
                ///     Gets the primary key of the entity this attribute belongs to.
                /// </summary>
                /// <value>
                ///     The entity key.
                /// </value>
                public IPrimaryKey EntityKey => _entity.PrimaryKey;

                /// <summary>
                ///     Gets a value indicating whether this instance is persistent.
                /// </summary>
                /// <value>
                ///     <c>true</c> if this instance is persistent; otherwise, <c>false</c>.
                /// </value>
                public bool IsPersistent => GetMainAttribute()?.IsPersistent ?? false;

                /// <summary>
                ///     Gets a value indicating whether this instance is transient.
                /// </summary>
                /// <value>
                ///     <c>true</c> if this instance is transient; otherwise, <c>false</c>.
                /// </value>
                public bool IsTransient => GetMainAttribute()?.IsTransient ?? true;

                /// <summary>
                ///     Gets the primary key of this attribute.
                /// </summary>
                /// <value>
                ///     The primary key.
                /// </value>
                public IPrimaryKey PrimaryKey => GetMainAttribute()?.PrimaryKey;

                /// <summary>
                ///     Gets the storage this attribute belongs to or null if transient.
                /// </summary>
                /// <value>
                ///     The storage.
                /// </value>
                public IStorage Storage => _entity.Storage;

                /// <summary>
                ///     Gets the type of this attribute.
                /// </summary>
                /// <value>
                ///     The type.
                /// </value>
                public string Type { get; }

                /// <summary>
                ///     Gets or sets the value.
                /// </summary>
                /// <value>
                ///     The value.
                /// </value>
                public object Value
                {
                    get
                    {
                        // For application attributes, entities holding null values are skipped, so
                        // the first non-null value in the chain wins. For other types the first
                        // entry decides, even when it is a null placeholder.
                        if (StorageAttributes.IsApplicationAttribute(Type))
                        {
                            return GetAttributes(_entity._entities).ExcludeNullValues().FirstOrDefault()?.Value;
                        }
                        return GetAttributes(_entity._entities).FirstOrDefault()
                            ?.Value;
                    }
                    // Writes always target the write entity (the dialog proxy or main entity) and
                    // never the entity the value was read from.
                    set => StorageUtility.SetAttributeValue(_entity._writeEntity, Type, Culture, value, null);
                }

                /// <summary>
                /// Yields per entity: the stored attribute if there is one, then a null placeholder
                /// if the attribute type is possible there. An entity that allows the attribute but
                /// has none stored therefore ends the search for non-application types with a null
                /// value.
                /// </summary>
                private IEnumerable<IAttribute> GetAttributes(IEnumerable<IEntity> entities)
                {
                    foreach (IEntity entity in entities)
                    {
                        IAttribute attribute = entity.GetAttribute(Type, Culture);
                        if (attribute != null)
                        {
                            yield return attribute;
                        }
                        if (StorageUtility.IsAttributePossible(entity, Type, Culture, out _))
                        {
                            yield return null;
                        }
                    }
                }

                private IAttribute GetMainAttribute()
                {
                    // Looks at the main entity alone, ignoring the rest of the chain.
                    return GetAttributes(_entity._mainEntity.YieldThis()).FirstOrDefault();
                }
            }

            #endregion
        }

        /// <summary>
        /// Diagram variant whose diagram members all delegate to the main diagram. Only attributes
        /// are read through the chain.
        /// </summary>
        private sealed class BaseDiagram : BaseEntity, IDiagram
        {
            private readonly IDiagram _mainDiagram;

            public BaseDiagram(IDiagram mainDiagram, IEnumerable<IEntity> entities) : base(mainDiagram, entities)
            {
                _mainDiagram = mainDiagram;
            }

            public Color BackColor
            {
                get { return _mainDiagram.BackColor; }
                set { _mainDiagram.BackColor = value; }
            }

            public SizeF CurvatureSize
            {
                get { return _mainDiagram.CurvatureSize; }
                set { _mainDiagram.CurvatureSize = value; }
            }

            public DiagramDisplayFlags DisplayFlags
            {
                get { return _mainDiagram.DisplayFlags; }
                set { _mainDiagram.DisplayFlags = value; }
            }

            public IFolder Parent
            {
                get { return _mainDiagram.Parent; }
                set { _mainDiagram.Parent = value; }
            }

            public IPrimaryKey ParentKey
            {
                get { return _mainDiagram.ParentKey; }
                set { _mainDiagram.ParentKey = value; }
            }

            public void AddLinkedItem(IItem item)
            {
                _mainDiagram.AddLinkedItem(item);
            }

            public IEnumerable<ILane> GetLanes()
            {
                return _mainDiagram.GetLanes();
            }

            public IEnumerable<IItem> GetLinkedItems()
            {
                return _mainDiagram.GetLinkedItems();
            }

            public IEnumerable<IItem> GetLinkedItems(params string[] itemTypes)
            {
                return _mainDiagram.GetLinkedItems(itemTypes);
            }

            public IEnumerable<IShape> GetShapes()
            {
                return _mainDiagram.GetShapes();
            }

            public IEnumerable<IShape> GetShapes(params string[] shapeTypes)
            {
                return _mainDiagram.GetShapes(shapeTypes);
            }

            public bool RemoveLinkedItem(IItem item)
            {
                return _mainDiagram.RemoveLinkedItem(item);
            }
        }

        /// <summary>
        /// Item variant whose item members all delegate to the main item. Only attributes are read
        /// through the chain.
        /// </summary>
        private sealed class BaseItem : BaseEntity, IItem
        {
            private readonly IItem _mainItem;

            public BaseItem(IItem mainItem, IEnumerable<IEntity> entities) : base(mainItem, entities)
            {
                _mainItem = mainItem;
            }

            public ItemKind Kind
            {
                get { return _mainItem.Kind; }
                set { _mainItem.Kind = value; }
            }

            public IFolder Parent
            {
                get { return _mainItem.Parent; }
                set { _mainItem.Parent = value; }
            }

            public IPrimaryKey ParentKey
            {
                get { return _mainItem.ParentKey; }
                set { _mainItem.ParentKey = value; }
            }

            public void AddLinkedDiagram(IDiagram diagram)
            {
                _mainItem.AddLinkedDiagram(diagram);
            }

            public void AddSourceItem(IItem item)
            {
                _mainItem.AddSourceItem(item);
            }

            public void AddTargetItem(IItem item)
            {
                _mainItem.AddTargetItem(item);
            }

            public IEnumerable<IDiagram> GetLinkedDiagrams()
            {
                return _mainItem.GetLinkedDiagrams();
            }

            public IEnumerable<IDiagram> GetLinkedDiagrams(params string[] diagramTypes)
            {
                return _mainItem.GetLinkedDiagrams(diagramTypes);
            }

            public IEnumerable<IShape> GetShapes()
            {
                return _mainItem.GetShapes();
            }

            public IEnumerable<IShape> GetShapes(params string[] shapeTypes)
            {
                return _mainItem.GetShapes(shapeTypes);
            }

            public IEnumerable<IItem> GetSourceItems()
            {
                return _mainItem.GetSourceItems();
            }

            public IEnumerable<IItem> GetSourceItems(params string[] itemTypes)
            {
                return _mainItem.GetSourceItems(itemTypes);
            }

            public IEnumerable<IItem> GetTargetItems()
            {
                return _mainItem.GetTargetItems();
            }

            public IEnumerable<IItem> GetTargetItems(params string[] itemTypes)
            {
                return _mainItem.GetTargetItems(itemTypes);
            }

            public bool RemoveLinkedDiagram(IDiagram diagram)
            {
                return _mainItem.RemoveLinkedDiagram(diagram);
            }

            public bool RemoveSourceItem(IItem item)
            {
                return _mainItem.RemoveSourceItem(item);
            }

            public bool RemoveTargetItem(IItem item)
            {
                return _mainItem.RemoveTargetItem(item);
            }
        }

        #endregion Subclasses

        #endregion

        /// <summary>
        /// Gets a base entity for all orgininal entities speciefied by the given base attributes.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="baseAttributes">Each attribute type is used to evaluate a additional parent.</param>
        /// <returns>
        /// A base entity that returns diagram or item if given entity is a diagram or item.
        /// </returns>
        public static IEntity GetBaseEntities(this IEntity entity, params string[] baseAttributes)
        {
            // Returns null for a null entity instead of throwing.
            if (entity == null)
            {
                return null;
            }
            // The given entity comes first in the chain, so its own attribute values take priority
            // on read.
            List<IEntity> all = new List<IEntity> { entity };
            // Base attributes are tried in order, and only the first one that resolves to a loaded
            // entity is added. The chain therefore holds at most two entities.
            foreach (string type in baseAttributes)
            {
                string originalKey =
                    StorageUtility.GetAttributeValue<string>(entity, type, CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(originalKey))
                {
                    continue;
                }
                IEntity orignal = StorageUtility.LoadByOriginKey<IEntity>(entity.Storage, originalKey);
                // A key that cannot be loaded from storage is skipped, and the next attribute type
                // is tried.
                if (orignal == null) continue;
                all.Add(orignal);
                break;
            }
            if (all.IsEmpty())
            {
                return null;
            }
            // The main entity is the last one in the chain: the loaded original if found,
            // otherwise the entity itself. Identity members and IsPersistent therefore reflect the
            // original.
            IEntity main = all.Last();
            // The wrapper type follows the main entity, so a diagram original yields an IDiagram
            // and an item original yields an IItem.
            if (main is IDiagram dia)
            {
                return new BaseDiagram(dia, all);
            }
            if (main is IItem item)
            {
                return new BaseItem(item, all);
            }
            return new BaseEntity(all);
        }

        /// <summary>
        /// Gets a base entity for all orgininal entities of the given base attribute.
        /// If one base entity is found, the base entity is returned. If not the orginal entity is returned that is the base entity or a copy of the original entity (recursive procedure) 
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="baseAttributes">Each attribute type is used to evaluate a additional parent.</param>
        /// <returns>
        /// A base entity that returns diagram or item if given entity is a diagram or item.
        /// </returns>
        public static IEntity GetBaseEntity(this IEntity entity, params string[] baseAttributes)
        {
            if (entity == null)
            {
                return null;
            }
            // Returns the first original that loads, trying attribute types in order. Unlike
            // GetBaseEntities, this gives null rather than the entity itself when nothing
            // resolves.
            foreach (string type in baseAttributes)
            {
                string originalKey =
                    StorageUtility.GetAttributeValue<string>(entity, type, CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(originalKey))
                {
                    continue;
                }
                IEntity orignal = StorageUtility.LoadByOriginKey<IEntity>(entity.Storage, originalKey);
                if (orignal != null) return orignal;
            }
            return null;
        }

    }
}
