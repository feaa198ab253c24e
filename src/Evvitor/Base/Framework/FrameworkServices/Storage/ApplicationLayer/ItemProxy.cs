/*
 * Wraps a stored item so callers in the application layer see proxies rather than origin-layer
 * objects. Reads delegate to OriginItem and wrap any returned folder, diagram, shape, item or key
 * in a proxy for the same storage; writes run through TrySet and unwrap proxies before handing
 * values to the origin item. Setting Type resolves the entity type, adjusts Kind and creates
 * attributes inside one transaction. Changing source or target links drops the dynamic attribute
 * types, which CalculateDynamicAttributeTypes rebuilds from dynamic-attribute items connected to
 * this item and its immediate neighbours.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
    public class ItemProxy : EntityProxy, IItem
    {
        internal ItemProxy(ApplicationLayerStorage storage, IItem item) : base(storage, item)
        {
            OriginItem = item;
        }

        #region Self-references

        public ItemKind Kind
        {
            get { return OriginItem.Kind; }
            set { OriginItem.Kind = value; }
        }

        public IItem OriginItem { get; }

        #endregion

        #region IItemStorable

        public IFolder Parent
        {
            // A new FolderProxy on every read, so two reads are not reference-equal.
            get { return OriginItem.Parent != null ? new FolderProxy(_storage, OriginItem.Parent) : null; }
            set
            {
                // Proxies are unwrapped so the origin item stores origin-layer folders; other
                // values pass through unchanged.
                TrySet(() => Parent, () =>
                {
                    if (value == null)
                        OriginItem.Parent = null;
                    else if (value is FolderProxy)
                        OriginItem.Parent = (value as FolderProxy).OriginFolder;
                    else
                        OriginItem.Parent = value;
                });
            }
        }

        public IPrimaryKey ParentKey
        {
            get
            {
                // PrimaryKeyProxy.Get reuses one cached proxy per origin key.
                return OriginItem.ParentKey != null
                    ? PrimaryKeyProxy.Get(_storage, OriginItem.ParentKey)
                    : null;
            }
            set
            {
                TrySet(() => ParentKey, () =>
                {
                    if (value == null)
                        OriginItem.ParentKey = null;
                    else if (value is PrimaryKeyProxy)
                        OriginItem.ParentKey = (value as PrimaryKeyProxy).OriginPrimaryKey;
                    else
                        OriginItem.ParentKey = value;
                });
            }
        }

        public override string Type
        {
            get { return OriginItem.Type; }
            set
            {
                TrySet(() => Type, () =>
                {
                    // Lengths of 255 or more throw, so 254 characters is the longest type
                    // accepted; null passes this check.
                    if (value != null && value.Length >= 255)
                        throw new ApplicationException("The type cannot be longer than 255 characters!");

                    // Commit is reached only when every step below succeeds, so type, kind,
                    // attributes and version are committed together.
                    using (var scope = new TransactionScope(_storage))
                    {
                        // Read before the assignment: a blank previous type marks the first time a
                        // type is given, which drives attribute creation and the initial version.
                        var initialCreation = string.IsNullOrWhiteSpace(OriginItem.Type);
                        OriginItem.Type = value;
                        _entityType = MethodHelper.FindEntityType(_storage.Context.Method, OriginItem);
                        // Kind follows the new type's DefaultKind only when the resolved type is
                        // an item type; otherwise the current Kind stays.
                        Kind = (_entityType as IItemType)?.DefaultKind ?? Kind;
                        _storage.CreateAttributes(this, initialCreation);
                        // The null-conditional call skips versioning when no release behaviour is
                        // present.
                        if (initialCreation) Context.Behaviours.ReleaseBehaviour?.SetInitialVersion(this);
                        scope.Commit();
                    }
                });
            }
        }
        #endregion

        private string DebuggerDisplay
        {
            get
            {
                return string.Format("ItemProxy {0} {1}", Type,
                    OriginItem != null ? StorageUtility.GetDebuggingName(OriginItem, true) : string.Empty);
            }
        }

        #region IItem

        public void AddLinkedDiagram(IDiagram diagram)
        {
            // A non-proxy diagram is looked up by its origin key in the origin item's storage,
            // falling back to the diagram itself when none is found.
            var originDiagram = diagram is DiagramProxy
                ? (diagram as DiagramProxy).OriginDiagram
                : StorageUtility.LoadByOriginKey<IDiagram>(OriginItem.Storage, diagram.OriginKey) ?? diagram;
            OriginItem.AddLinkedDiagram(originDiagram);
        }

        public void AddSourceItem(IItem item)
        {
            var originItem = item is ItemProxy ? (item as ItemProxy).OriginItem : item;
            OriginItem.AddSourceItem(originItem);
            // The connected items changed, so cached dynamic attribute types are dropped and
            // attributes are created again for the new connections.
            ResetDynamicAttributeType();
            _storage.CreateAttributes(this);
        }

        public void AddTargetItem(IItem item)
        {
            var originItem = item is ItemProxy ? (item as ItemProxy).OriginItem : item;
            OriginItem.AddTargetItem(originItem);
            ResetDynamicAttributeType();
            _storage.CreateAttributes(this);
        }

        public IEnumerable<IDiagram> GetLinkedDiagrams()
        {
            return OriginItem.GetLinkedDiagrams().Select(diagram => new DiagramProxy(_storage, diagram));
        }

        public IEnumerable<IDiagram> GetLinkedDiagrams(params string[] diagramTypes)
        {
            return OriginItem.GetLinkedDiagrams(diagramTypes).Select(diagram => new DiagramProxy(_storage, diagram));
        }

        public IEnumerable<IShape> GetShapes()
        {
            return OriginItem.GetShapes().Select(shape => new ShapeProxy(_storage, shape));
        }

        public IEnumerable<IShape> GetShapes(params string[] shapeTypes)
        {
            return OriginItem.GetShapes(shapeTypes).Select(shape => new ShapeProxy(_storage, shape));
        }

        public IEnumerable<IItem> GetSourceItems()
        {
            return OriginItem.GetSourceItems().Select(item => new ItemProxy(_storage, item));
        }

        public IEnumerable<IItem> GetSourceItems(params string[] itemTypes)
        {
            return OriginItem.GetSourceItems(itemTypes).Select(item => new ItemProxy(_storage, item));
        }

        public IEnumerable<IItem> GetTargetItems()
        {
            return OriginItem.GetTargetItems().Select(item => new ItemProxy(_storage, item));
        }

        public IEnumerable<IItem> GetTargetItems(params string[] itemTypes)
        {
            return OriginItem.GetTargetItems(itemTypes).Select(item => new ItemProxy(_storage, item));
        }

        public bool RemoveLinkedDiagram(IDiagram diagram)
        {
            // Unlike AddLinkedDiagram, a non-proxy diagram is passed through without a lookup by
            // origin key.
            var originDiagram = diagram is DiagramProxy ? (diagram as DiagramProxy).OriginDiagram : diagram;
            return OriginItem.RemoveLinkedDiagram(originDiagram);
        }

        public bool RemoveSourceItem(IItem item)
        {
            var originItem = item is ItemProxy ? (item as ItemProxy).OriginItem : item;
            // The result is held so the attribute refresh runs whether or not anything was
            // removed.
            var result = OriginItem.RemoveSourceItem(originItem);
            ResetDynamicAttributeType();
            _storage.CreateAttributes(this);
            return result;
        }

        public bool RemoveTargetItem(IItem item)
        {
            var originItem = item is ItemProxy ? (item as ItemProxy).OriginItem : item;
            var result = OriginItem.RemoveTargetItem(originItem);
            ResetDynamicAttributeType();
            _storage.CreateAttributes(this);
            return result;
        }
        #endregion

        #region EntityProxy
        protected override void CalculateDynamicAttributeTypes()
        {
            // Locking the origin entity serializes calculations across all proxies that share it.
            lock (OriginEntity)
            {
                // Replaced first, so every early return below leaves an empty map rather than
                // stale types.
                _dynamicAttributeTypes = new Dictionary<string, IAttributeType>();

                // First guarding clause: we shoud rarely try to calculate dynamic attributes if they are not available
                if (Context.Cache.ContainsKey("DynamicAttributesNotAvailable")) return;

                var method = StorageUtility.GetFromApplicationLayerStorage(Storage, als => als.Context.Method);

                if (method == null) return;

                var dynAttrItemTypes = new HashSet<string>(method.DynamicAttributeItemTypes.Keys);

                var dynAttrItemsCount = Storage.Count(null, null, StorageUtility.YieldThis(typeof(IItem)),
                    dynAttrItemTypes);

                // Only the cache key's presence is checked, so the stored count acts as a marker;
                // after one hour it expires and counting runs again.
                if (dynAttrItemsCount <= 0)
                {
                    // Second guarding clause: only in case we have at least one Item with Dynamic Attributes able to be use
                    Context.Cache.GetOrAdd("DynamicAttributesNotAvailable", k => dynAttrItemsCount,
                        TimeSpan.FromHours(1));
                    return;
                }

                // This item first, then its connected source items, then its connected target
                // items; an item reached both ways appears twice, which the name check below
                // absorbs.
                var nodes = new List<IItem> {this};
                nodes.AddRange(StorageUtility.GetConnectedSourceItems(this, (string) null, (string) null));
                nodes.AddRange(StorageUtility.GetConnectedTargetItems(this, (string) null, (string) null));

                foreach (var node in nodes)
                {
                    // Null marks sources of this item itself; for a neighbour, the neighbour is
                    // passed along with each of its sources.
                    var originItem = node.PrimaryKey.Equals(PrimaryKey) ? null : node;

                    foreach (var sourceItem in StorageUtility.GetConnectedSourceItems(node, dynAttrItemTypes, (HashSet<string>) null))
                    {
                        var dynamicAttributeType = new DynamicAttributeType(sourceItem, originItem);
                        var key = dynamicAttributeType.Name;

                        // The first type with a given Name wins, so this item's own sources take
                        // precedence over those reached through neighbours.
                        if (!_dynamicAttributeTypes.ContainsKey(key))
                            _dynamicAttributeTypes.Add(key, dynamicAttributeType);
                    }
                }
            }
        }
        #endregion
    }
}
