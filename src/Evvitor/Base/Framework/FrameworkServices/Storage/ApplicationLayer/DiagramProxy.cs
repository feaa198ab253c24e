/*
 * Wraps a stored diagram so that users of the application-layer storage work with it through
 * proxies. Reads pass straight through to OriginDiagram, and setters run their write inside
 * TrySet. Parents, keys, lanes, shapes and linked items come back wrapped in new proxy objects
 * bound to the same storage. Incoming folder, key and item proxies are unwrapped to their origin
 * objects before they reach the diagram. Setting Type recomputes the entity type and creates
 * attributes inside one transaction scope, and dynamic attribute types are gathered from the
 * diagram's linked items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public class DiagramProxy : EntityProxy, IDiagram
    {
        /// <summary>
        /// Context property key whose value supplies the curvature used when the diagram stores
        /// none of its own.
        /// </summary>
        private const string PropertyKeyDefaultCurvatureSize = "Diagram.CurvatureSize.Default";

        internal DiagramProxy(ApplicationLayerStorage storage, IDiagram diagram) : base(storage, diagram)
        {
            OriginDiagram = diagram;
        }

        public Color BackColor
        {
            get { return OriginDiagram.BackColor; }
            set { TrySet(() => BackColor, () => OriginDiagram.BackColor = value); }
        }

        public SizeF CurvatureSize
        {
            get
            {
                // An empty size means nothing is stored, so a uniform default is derived: a
                // property value of "2.5" gives SizeF(2.5, 2.5), while a missing context, a blank
                // value or text that does not parse as an invariant-culture float gives SizeF(0,
                // 0).
                if (OriginDiagram.CurvatureSize.IsEmpty)
                {
                    var size = 0f;
                    var value = Context?.Properties[PropertyKeyDefaultCurvatureSize];
                    if (string.IsNullOrWhiteSpace(value) ||
                        !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out size))
                    {
                        size = 0f;
                    }

                    return new SizeF(size, size);
                }

                return OriginDiagram.CurvatureSize;
            }
            set { TrySet(() => CurvatureSize, () => OriginDiagram.CurvatureSize = value); }
        }

        public DiagramDisplayFlags DisplayFlags
        {
            get { return OriginDiagram.DisplayFlags; }
            set { TrySet(() => DisplayFlags, () => OriginDiagram.DisplayFlags = value); }
        }

        public IDiagram OriginDiagram { get; }

        public IFolder Parent
        {
            get
            {
                if (OriginDiagram.Parent != null)
                {
                    // A new FolderProxy is built on each read, so two reads return different
                    // objects for the same folder.
                    return new FolderProxy(_storage, OriginDiagram.Parent);
                }

                return null;
            }
            set
            {
                TrySet(() => Parent, () =>
                {
                    if (value == null)
                    {
                        OriginDiagram.Parent = null;
                    }
                    else if (value is FolderProxy)
                    {
                        // Unwraps a folder proxy so the diagram stores the underlying folder
                        // rather than the wrapper; a folder of any other kind is stored as given.
                        OriginDiagram.Parent = ((FolderProxy)value).OriginFolder;
                    }
                    else
                    {
                        OriginDiagram.Parent = value;
                    }
                });
            }
        }

        public IPrimaryKey ParentKey
        {
            get
            {
                if (OriginDiagram.ParentKey != null)
                {
                    // Key proxies are obtained through PrimaryKeyProxy.Get rather than built with
                    // a constructor.
                    return PrimaryKeyProxy.Get(_storage, OriginDiagram.ParentKey);
                }

                return null;
            }
            set
            {
                TrySet(() => ParentKey, () =>
                {
                    if (value == null)
                    {
                        OriginDiagram.ParentKey = null;
                    }
                    else if (value is PrimaryKeyProxy)
                    {
                        // Same unwrapping as Parent: a key proxy is replaced by its origin key,
                        // and other keys are stored unchanged.
                        OriginDiagram.ParentKey = ((PrimaryKeyProxy)value).OriginPrimaryKey;
                    }
                    else
                    {
                        OriginDiagram.ParentKey = value;
                    }
                });
            }
        }

        public override string Type
        {
            get { return OriginDiagram.Type; }
            set
            {
                TrySet(() => Type, () =>
                {
                    // Values of 255 characters or more are rejected before any transaction starts;
                    // null passes this check.
                    if (value != null && value.Length >= 255)
                    {
                        throw new ApplicationException("The type cannot be longer than 255 characters!");
                    }

                    using (var transaction = new TransactionScope(_storage))
                    {
                        // The diagram counts as new when its previous type was null, empty or
                        // whitespace, and only then does the release behaviour set an initial
                        // version.
                        var isNew = string.IsNullOrWhiteSpace(OriginDiagram.Type);
                        OriginDiagram.Type = value;
                        // The entity type depends on the type string, so it must be looked up
                        // again after the assignment and before attributes are created from it.
                        _entityType = MethodHelper.FindEntityType(_storage.Context.Method, OriginDiagram);
                        _storage.CreateAttributes(this, isNew, false);
                        if (isNew)
                        {
                            Context.Behaviours.ReleaseBehaviour?.SetInitialVersion(this);
                        }

                        // Commit is reached only when every step above has finished without
                        // throwing.
                        transaction.Commit();
                    }
                });
            }
        }

        private string DebuggerDisplay
        {
            get
            {
                var diagram = OriginDiagram != null ? StorageUtility.GetDebuggingName(OriginDiagram, true) : string.Empty;
                return $"DiagramProxy {Type} {diagram}";
            }
        }

        public void AddLinkedItem(IItem item)
        {
            // A proxy is unwrapped directly; any other item is looked up by origin key in the
            // diagram's own storage, and the item itself is used when that lookup finds nothing.
            var originItem = item is ItemProxy
                                 ? ((ItemProxy)item).OriginItem
                                 : StorageUtility.LoadByOriginKey<IItem>(OriginDiagram.Storage, item.OriginKey) ?? item;
            OriginDiagram.AddLinkedItem(originItem);
        }

        public IEnumerable<ILane> GetLanes()
        {
            // ToList materialises the wrappers, so each call builds a fresh set of LaneProxy
            // objects.
            return OriginDiagram.GetLanes().Select(lane => new LaneProxy(_storage, lane)).ToList();
        }
        
        public IItem GetLinkedItem()
        {
            // Items typed OTX_VARIANT or OTX_TAG are ignored; SingleOrDefault gives null when none
            // remain and throws when more than one does.
            return OriginDiagram.GetLinkedItems()
                                .Where(item => item.Type != "OTX_VARIANT" && item.Type != "OTX_TAG")
                                .Select(item => new ItemProxy(_storage, item)).SingleOrDefault();
        }

        public IEnumerable<IItem> GetLinkedItems()
        {
            return OriginDiagram.GetLinkedItems().Select(item => new ItemProxy(_storage, item)).ToList();
        }

        public IEnumerable<IItem> GetLinkedItems(params string[] itemTypes)
        {
            return OriginDiagram.GetLinkedItems(itemTypes).Select(item => new ItemProxy(_storage, item)).ToList();
        }

        public IEnumerable<IShape> GetShapes(params string[] shapeTypes)
        {
            return OriginDiagram.GetShapes(shapeTypes).Select(shape => new ShapeProxy(_storage, shape)).ToList();
        }

        public IEnumerable<IShape> GetShapes()
        {
            return OriginDiagram.GetShapes().Select(shape => new ShapeProxy(_storage, shape)).ToList();
        }

        public bool RemoveLinkedItem(IItem item)
        {
            // Unlike AddLinkedItem, a non-proxy item is passed on unchanged without an origin-key
            // lookup.
            var originItem = item is ItemProxy ? ((ItemProxy)item).OriginItem : item;
            return OriginDiagram.RemoveLinkedItem(originItem);
        }

        protected override void CalculateDynamicAttributeTypes()
        {
            // Locks the same object as GetDynamicAttributeTypes, which calls this method while
            // already holding that lock; the monitor is re-entrant, so the call does not block.
            lock (OriginEntity)
            {
                // The field starts as an empty dictionary so that each early return leaves callers
                // with no dynamic attribute types instead of null.
                _dynamicAttributeTypes = new Dictionary<string, IAttributeType>();

                if (Context.Cache.ContainsKey("DynamicAttributesNotAvailable"))
                    return;

                var method = this.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
                if (method == null)
                    return;

                var dynAttrItemTypes = new HashSet<string>(method.DynamicAttributeItemTypes.Keys);
                // Counts stored items of any dynamic attribute item type; when there are none, the
                // marker is cached for one hour so later calculations in this context return the
                // empty result at once.
                var dynAttrItemsCount = this.Storage.Count(null, null, StorageUtility.YieldThis(typeof(IItem)), dynAttrItemTypes);
                if (dynAttrItemsCount <= 0)
                {
                    Context.Cache.GetOrAdd("DynamicAttributesNotAvailable", k => dynAttrItemsCount, new System.TimeSpan(1, 0, 0));
                    return;
                }

                _dynamicAttributeTypes = new Dictionary<string, IAttributeType>();
                // GetLinkedItems wraps every item in an ItemProxy, so the cast holds; when two
                // items define the same key, the type from the item met first is kept.
                foreach (ItemProxy item in GetLinkedItems())
                {
                    var dynAttrTypes = item.GetDynamicAttributeTypes();
                    foreach(var kvp in dynAttrTypes)
                    {
                        if(!_dynamicAttributeTypes.ContainsKey(kvp.Key))
                        {
                            _dynamicAttributeTypes.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
            }
        }
    }
}
