/*
 * Presents an entity as a transient, in-memory item for rendering, reading attributes from three
 * places in order: overrides kept by a VirtualStorage, a wrapped RenderItem, and the base entity's
 * last released version. The item carries its own RenderPrimaryKey with a fresh Guid and no
 * original, and its context token and release strategy are fixed at construction. Naming
 * attributes are rebuilt as RenderAttribute objects so that a Name set on this item replaces the
 * stored name. Relations, custom data and linked diagrams are not kept; some of those members
 * return empty sequences and others throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Rendering
{
    internal class RenderItem : IItem
    {
        /// <summary>
        /// Fallback origin key, used only when BaseEntity is null or reports no origin key of its
        /// own.
        /// </summary>
        private string _originKey;
        private RenderPrimaryKey _primaryKey;
        private List<IShape> _shapes = new List<IShape>();

        public RenderItem(VirtualStorage storage, ItemKind kind)
        {
            // All three arguments null give a key with no original, so it gets a new Guid and
            // IsNewCreated is true; each RenderItem is told apart from other keys by that Guid.
            _primaryKey = new RenderPrimaryKey(null, null, null);
            Storage = storage;
            Kind = kind;

            // Token and Strategy are read-only and set once here; GetAttribute uses both to look
            // up the released version of BaseEntity.
            Token = storage.Token;
            Strategy = LastVersionStrategy.Released;
        }

        public IEntity BaseEntity { get; set; }

        public ProxyBase BaseProxy { get; set; }

        public bool IsPersistent
        {
            get { return false; }
        }

        public bool IsTransient
        {
            get { return true; }
        }

        public ItemKind Kind { get; set; }

        public string Name { get; set; }

        public string OriginApp { get; set; }

        public string OriginKey
        {
            // The base entity's value wins over the stored one; the setter only changes the
            // fallback.
            get { return (BaseEntity != null? BaseEntity.OriginKey : null) ?? _originKey; }
            set { _originKey = value; }
        }

        public IFolder Parent { get; set; }

        public IPrimaryKey ParentKey { get; set; }

        public IPrimaryKey PrimaryKey
        {
            get { return _primaryKey; }
        }

        public IEntity ReleaseVersionEntity
        {
            // Reads through to BaseEntity; the empty setter ignores assigned values.
            get { return BaseEntity != null? BaseEntity.ReleaseVersionEntity : null; }
            set { }
        }

        public IStorage Storage { get; }

        public string Type { get; set; }

        internal LastVersionStrategy Strategy { get; }
        internal ContextToken Token { get; }

        public void AddLinkedDiagram(IDiagram diagram)
        {
            throw new NotImplementedException();
        }

        public object AddOrUpdateCustomData(string key, Func<string, object> addValueFactory,
            Func<string, object, object> updateValueFactory)
        {
            throw new NotSupportedException();
        }

        public void AddSourceItem(IItem item)
        {
        }

        public void AddTargetItem(IItem item)
        {
        }

        /// <summary>
        /// Resolves in order: a virtual override for this item, type and culture from
        /// VirtualStorage; delegation to a wrapped RenderItem; otherwise the base entity's released
        /// version. Returns null when none applies, for example when there is no override and
        /// BaseEntity is null.
        /// </summary>
        public IAttribute GetAttribute(string type, CultureInfo culture)
        {
            var storage = Storage as VirtualStorage;
            if (storage != null)
            {
                var cloneAttr = storage.GetVirtualAttribute(this, type, culture);
                if (cloneAttr != null)
                {
                    return cloneAttr;
                }
            }

            // When the base is itself a RenderItem, its own lookup chain, including its own
            // virtual overrides, decides the result, so nested render items resolve recursively.
            var itm = BaseEntity as RenderItem;
            if (itm != null)
            {
                return itm.GetAttribute(type, culture);
            }

            if (BaseEntity != null)
            {
                // The release behaviour is optional; when it is absent or finds no version, the
                // proxy stays BaseProxy and the entity falls back to BaseEntity itself.
                var releaseVersionEntity = Token.Context.Behaviours.ReleaseBehaviour?.GetLastVersionEntity(BaseEntity, Token, Strategy);
                var baseProxy = releaseVersionEntity != null
                    ? ProxyBase.Get(Token.Context, releaseVersionEntity)
                    : BaseProxy;
                if (releaseVersionEntity == null)
                {
                    releaseVersionEntity = BaseEntity;
                }
                bool isNamingAttributeFound;
                // The naming attribute type comes from the entity's type in the method; "AT_NAME"
                // is used when none is returned.
                var entityType = MethodHelper.FindEntityType(releaseVersionEntity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method), releaseVersionEntity);
                var namingAttributeType = MethodHelper.GetNamingAttributeTypeName<IEntityType>(entityType, out isNamingAttributeFound) ?? "AT_NAME";
                // Only the naming attribute is replaced; any other type is read straight from the
                // released entity. string.Equals here is ordinal and case-sensitive.
                if (!type.Equals(namingAttributeType))
                {
                    return releaseVersionEntity.GetAttribute(type, culture);
                }
                // A Name set on this item takes precedence, then the proxy's name; if both are
                // null the value stays null and RenderAttribute.Value reads the entity's stored
                // attribute instead.
                var str = Name ?? baseProxy?.GetName(null, false);
                return new RenderAttribute(releaseVersionEntity, baseProxy, type, culture, str);
            }
            return null;
        }

        /// <summary>
        /// Merges base entity attributes with virtual ones, keyed by attribute type and then
        /// culture LCID. Virtual attributes are added last, so for the same type and LCID they
        /// replace the base entity's value.
        /// </summary>
        public IEnumerable<IAttribute> GetAttributes(IEnumerable<string> types, IEnumerable<CultureInfo> cultures)
        {
            var attributes = new Dictionary<string, Dictionary<int, IAttribute>>();
            // Last write wins per type and LCID, which gives the override order described above.
            Action<IAttribute> addAttribute = attr =>
            {
                if (!attributes.ContainsKey(attr.Type))
                {
                    attributes.Add(attr.Type, new Dictionary<int, IAttribute>());
                }
                if (!attributes[attr.Type].ContainsKey(attr.Culture.LCID))
                {
                    attributes[attr.Type].Add(attr.Culture.LCID, attr);
                }
                else
                {
                    attributes[attr.Type][attr.Culture.LCID] = attr;
                }
            };

            if (BaseEntity != null)
            {
                bool isNamingAttributeFound;
                var entityType = MethodHelper.FindEntityType(BaseEntity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method), BaseEntity);
                var namingAttributeType = MethodHelper.GetNamingAttributeTypeName<IEntityType>(entityType, out isNamingAttributeFound) ?? "AT_NAME";

                var attrs = BaseEntity?.GetAttributes(types, cultures);
                if (attributes != null)
                {
                    foreach (var attr in attrs)
                    {
                        RenderAttribute cloneAttr = null;
                        // The naming attribute takes this item's Name, then the proxy's Info, then
                        // the stored value; all other attributes keep their stored value.
                        if (attr.Type.Equals(namingAttributeType))
                        {
                            cloneAttr = new RenderAttribute(BaseEntity, BaseProxy, attr.Type, attr.Culture, Name ?? BaseProxy?.Info ?? attr.Value);
                        }
                        else
                        {
                            cloneAttr = new RenderAttribute(BaseEntity, BaseProxy, attr.Type, attr.Culture, attr.Value);
                        }
                        addAttribute(cloneAttr);
                    }
                }
            }

            var storage = Storage as VirtualStorage;
            if (storage != null)
            {
                // Cultures are reduced to LCIDs so the filter can match virtual attributes by
                // culture number.
                var ls = cultures != null? cultures.Select(c => c.LCID).ToArray() : (int[])null;
                
                // With neither types nor cultures given, every virtual attribute passes. Example:
                // types {"AT_NAME"} with cultures null selects virtual AT_NAME attributes in any
                // culture; with both given, an attribute must match on type and on LCID.
                Predicate<IAttribute> filter = a => true;
                if ((types != null && types.IsNotEmpty()) && (ls == null || ls.Length == 0))
                {
                    filter = a => types.Contains(a.Type);
                }
                else if ((ls != null && ls.IsNotEmpty()) && (types == null || !types.IsNotEmpty()))
                {
                    filter = a => ls.Contains(a.Culture.LCID);
                }
                else if ((types != null && types.IsNotEmpty()) && (ls != null && ls.IsNotEmpty()))
                {
                    filter = a => (types.Contains(a.Type) && ls.Contains(a.Culture.LCID));
                }

                var virtArrs = storage.GetVirtualAttributes(this);
                foreach (var attr in virtArrs)
                {
                    if (filter(attr))
                        addAttribute(attr);
                }
            }

            // Flattens the per-type dictionaries into one sequence; it is not sorted.
            return attributes.Values.SelectMany(d => d.Values);
        }

        public object GetCustomData(string key)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<IDiagram> GetLinkedDiagrams()
        {
            return Enumerable.Empty<IDiagram>();
        }

        public IEnumerable<IDiagram> GetLinkedDiagrams(params string[] diagramTypes)
        {
            // A null or empty type list means no filtering; since the parameterless overload
            // returns an empty sequence, so does this one.
            return GetLinkedDiagrams().Where(d => diagramTypes == null || diagramTypes.Length == 0 || d.Type.In(diagramTypes));
        }

        public object GetOrAddCustomData(string key, Func<string, object> valueFactory)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<IShape> GetShapes()
        {
            return this._shapes;
        }

        public IEnumerable<IShape> GetShapes(params string[] shapeTypes)
        {
            // Null or empty shapeTypes returns every shape in _shapes; otherwise only shapes whose
            // Type is among them.
            return GetShapes().Where(s => shapeTypes == null || shapeTypes.Length == 0 || s.Type.In(shapeTypes));
        }

        public IEnumerable<IItem> GetSourceItems()
        {
            return Enumerable.Empty<IItem>();
        }

        public IEnumerable<IItem> GetSourceItems(params string[] itemTypes)
        {
            return GetSourceItems().Where(i => itemTypes == null || itemTypes.Length == 0 || i.Type.In(itemTypes));
        }

        public IEnumerable<IItem> GetTargetItems()
        {
            return Enumerable.Empty<IItem>();
        }

        public IEnumerable<IItem> GetTargetItems(params string[] itemTypes)
        {
            return GetTargetItems().Where(i => itemTypes == null || itemTypes.Length == 0 || i.Type.In(itemTypes));
        }

        public void RemoveCustomData(string key)
        {
            throw new NotSupportedException();
        }

        public bool RemoveLinkedDiagram(IDiagram diagram)
        {
            throw new NotImplementedException();
        }

        public bool RemoveSourceItem(IItem item)
        {
            throw new NotImplementedException();
        }

        public bool RemoveTargetItem(IItem item)
        {
            throw new NotImplementedException();
        }

        #region Nested: RenderAttribute

        /// <summary>
        /// Attribute wrapper holding an optional override value; every other property, and Value
        /// when no override is held, is read from the entity's attribute of the same type and
        /// culture on each access.
        /// </summary>
        internal class RenderAttribute : IAttributePlainText
        {
            private readonly string _type;
            private ProxyBase _baseProxy;
            private CultureInfo _culture;
            private object _value;

            public RenderAttribute(IEntity baseEntity, ProxyBase baseProxy, string type, CultureInfo culture, object value)
            {
                Entity = baseEntity;
                _baseProxy = baseProxy;
                _type = type;
                _culture = culture;
                _value = value;
            }

            public CultureInfo Culture
            {
                // A null culture falls back to the data culture from ExternalServices, which then
                // also drives the entity lookups below.
                get { return _culture ??ExternalServices.GetDataCulture(); }
            }

            public IEntity Entity { get; }

            public IPrimaryKey EntityKey
            {
                get { return Entity?.PrimaryKey; }
            }

            public bool IsPersistent
            {
                // With no entity or no matching attribute this reports persistent, and IsTransient
                // below reports false.
                get { return Entity?.GetAttribute(_type, Culture)?.IsPersistent ?? true; }
            }

            public bool IsTransient
            {
                get { return Entity?.GetAttribute(_type, Culture)?.IsTransient ?? false; }
            }

            public string PlainTextValue
            {
                // Reads the entity's plain text, not the override held in _value.
                get { return (Entity?.GetAttribute(_type, Culture) as IAttributePlainText)?.PlainTextValue; }
            }

            public IPrimaryKey PrimaryKey
            {
                get { return Entity?.GetAttribute(_type, Culture)?.PrimaryKey; }
            }

            public IStorage Storage
            {
                get { return Entity?.Storage; }
            }

            public string Type
            {
                get { return _type; }
            }

            public object Value
            {
                get
                {
                    // A held value wins; setting null goes back to reading the entity's attribute.
                    return _value ?? Entity?.GetAttribute(_type, Culture)?.Value;
                }
                set { _value = value; }
            }
        }

        #endregion
    }
}
