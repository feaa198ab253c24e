/*
 * Represents an item of a given kind, placed in a parent folder. Links to diagrams are stored as
 * BulkLink records in BulkData.Links, the same records BulkDiagram reads and writes. Directed
 * relations to other items are BulkRelation records in BulkData.ItemRelations, and shapes come
 * from BulkData.ItemShapes keyed by this item's PrimaryKey. Add methods check BulkData first so
 * that no duplicate record is created. PrepareDelete clears links, shapes and connected CXN items
 * before base cleanup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    public class BulkItem : BulkEntity, IItem
    {
        private BulkFolder _parent;

        public BulkItem()
        {
        }

        public BulkItem(BulkData storage, ItemKind kind)
            : base(storage)
        {
            Kind = kind;
        }


        [XmlIgnore]
        public ItemKind Kind { get; set; }

        [XmlAttribute]
        public int KindValue
        {
            // The kind is cast to or from int without any range check, so any number is stored as
            // given.
            get => (int)Kind;
            set => Kind = (ItemKind)value;
        }

        [XmlIgnore]
        public IFolder Parent
        {
            get => _parent;
            // An IFolder that is not a BulkFolder fails the as-cast and leaves the item with no
            // parent.
            set => _parent = value as BulkFolder;
        }

        [XmlIgnore]
        public IPrimaryKey ParentKey
        {
            get => _parent?.PrimaryKey;
            set => _parent = value.Load() as BulkFolder;
        }

        [XmlAttribute]
        public string ParentOriginKey
        {
            get => _parent?.OriginKey;
            // Resolved at set time against whatever BulkData holds under that key; a non-folder
            // result becomes null.
            set => _parent = BulkData.GetEntityByOriginKey(value) as BulkFolder;
        }


        public void AddLinkedDiagram(IDiagram diagram)
        {
            // A null argument returns early, while a diagram of another IDiagram type makes the
            // direct cast throw.
            var bulkDiagram = (BulkDiagram)diagram;
            if (bulkDiagram == null) return;
            if (!BulkData.AreLinked(bulkDiagram, this))
                BulkData.Links.Add(new BulkLink
                {
                    Item = this,
                    Diagram = bulkDiagram
                });
        }

        public void AddSourceItem(IItem item)
        {
            var bulkItem = (BulkItem)item;
            if (bulkItem == null) return;
            // Relations are directed, and AreRelatedItems takes source then target. So
            // a.AddTargetItem(b) and b.AddSourceItem(a) describe the same relation, and whichever
            // call comes second finds it and adds nothing.
            if (!BulkData.AreRelatedItems(bulkItem, this))
                BulkData.ItemRelations.Add(new BulkRelation
                {
                    Source = bulkItem,
                    Target = this
                });
        }

        public void AddTargetItem(IItem item)
        {
            var bulkItem = (BulkItem)item;
            if (bulkItem == null) return;
            if (!BulkData.AreRelatedItems(this, bulkItem))
                BulkData.ItemRelations.Add(new BulkRelation
                {
                    Target = bulkItem,
                    Source = this
                });
        }

        public IEnumerable<IDiagram> GetLinkedDiagrams()
        {
            return BulkData.GetLinkedDiagrams(this);
        }

        public IEnumerable<IDiagram> GetLinkedDiagrams(params string[] diagramTypes)
        {
            // A null or empty diagramTypes applies no filter; the same rule holds for the other
            // params overloads here.
            return GetLinkedDiagrams().Where(d => diagramTypes == null || diagramTypes.Length == 0 ||
                                                  CommonUtility.In(d.Type, diagramTypes));
        }

        public IEnumerable<IShape> GetShapes()
        {
            // Returns the stored collection itself, not a snapshot.
            if (BulkData.ItemShapes.ContainsKey(PrimaryKey))
                return BulkData.ItemShapes[PrimaryKey];
            return Enumerable.Empty<IShape>();
        }

        public IEnumerable<IShape> GetShapes(params string[] shapeTypes)
        {
            return GetShapes().Where(s => shapeTypes == null || shapeTypes.Length == 0 ||
                                          CommonUtility.In(s.Type, shapeTypes));
        }

        public IEnumerable<IItem> GetSourceItems()
        {
            return BulkData.GetRelatedSourceItems(this);
        }

        public IEnumerable<IItem> GetSourceItems(params string[] itemTypes)
        {
            return GetSourceItems().Where(s => itemTypes == null || itemTypes.Length == 0 ||
                                               CommonUtility.In(s.Type, itemTypes));
        }

        public IEnumerable<IItem> GetTargetItems()
        {
            return BulkData.GetRelatedTargetItems(this);
        }

        public IEnumerable<IItem> GetTargetItems(params string[] itemTypes)
        {
            return GetTargetItems().Where(s => itemTypes == null || itemTypes.Length == 0 ||
                                               CommonUtility.In(s.Type, itemTypes));
        }

        public bool RemoveLinkedDiagram(IDiagram diagram)
        {
            var bulkDiagram = (BulkDiagram)diagram;
            if (bulkDiagram == null) return false;
            if (!BulkData.AreLinked(bulkDiagram, this, out var bulkLink)) return false;
            return BulkData.Links.Remove(bulkLink);
        }

        public bool RemoveSourceItem(IItem item)
        {
            var bulkItem = (BulkItem)item;
            if (bulkItem == null) return false;
            // Looks for the relation with the argument as source and this item as target. It
            // returns false for null, for a missing relation, or when the Remove call fails.
            if (!BulkData.AreRelatedItems(bulkItem, this, out var bulkRelation)) return false;
            return BulkData.ItemRelations.Remove(bulkRelation);
        }

        public bool RemoveTargetItem(IItem item)
        {
            var bulkItem = (BulkItem)item;
            if (bulkItem == null) return false;
            if (!BulkData.AreRelatedItems(this, bulkItem, out var bulkRelation)) return false;
            return BulkData.ItemRelations.Remove(bulkRelation);
        }

        internal override void PrepareDelete()
        {
            // Snapshots each sequence first because the unlinking and deletions change the
            // collections being read.
            foreach (var ld in GetLinkedDiagrams().ToList()) RemoveLinkedDiagram(ld);
            foreach (var s in GetShapes().ToList()) BulkData.Delete(s.PrimaryKey);
            // Related items whose Kind is ItemKind.CXN, on either side, are deleted outright.
            // Related items of other kinds stay in storage.
            foreach (var cxn in GetSourceItems().Where(i => i.Kind == ItemKind.CXN).ToList())
                BulkData.Delete(cxn.PrimaryKey);
            foreach (var cxn in GetTargetItems().Where(i => i.Kind == ItemKind.CXN).ToList())
                BulkData.Delete(cxn.PrimaryKey);

            base.PrepareDelete();
        }
    }
}
