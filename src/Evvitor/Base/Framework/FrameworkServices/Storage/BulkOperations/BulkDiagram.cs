/*
 * Represents a diagram in bulk storage. Back color, curvature and display flags are kept as
 * application properties, and each has a scalar XML attribute that reads and writes through it.
 * The parent folder is a direct reference that can be set from a folder, a primary key or an
 * origin key. Links to items are BulkLink records in the shared BulkData.Links collection. Lanes
 * and shapes are looked up in BulkData dictionaries keyed by this diagram's PrimaryKey.
 * PrepareDelete clears links and shapes before the base class removes attributes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    public class BulkDiagram : BulkEntity, IDiagram
    {
        private BulkFolder _parent;


        public BulkDiagram()
        {
        }

        public BulkDiagram(BulkData bulkData)
            : base(bulkData)
        {
        }

        [XmlIgnore]
        public Color BackColor
        {
            get => this.GetApplicationProperty<Color>();
            set => this.SetApplicationProperty(value);
        }

        /// <summary>
        /// XML form of BackColor through ColorTranslator: known colors become names such as "Red",
        /// others "#RRGGBB", and both forms parse back on set.
        /// </summary>
        [XmlAttribute]
        public string BackColorName
        {
            get => ColorTranslator.ToHtml(BackColor);
            set => BackColor = ColorTranslator.FromHtml(value);
        }


        [XmlAttribute]
        public float CurvatureHeight
        {
            get => CurvatureSize.Height;
            set
            {
                // SizeF is a struct, so the getter hands back a copy; the copy is changed and
                // stored again, because changing the returned value alone would be lost. For
                // example, with CurvatureSize (10, 20), setting CurvatureHeight to 30 stores (10,
                // 30). An equal value returns early and stores nothing.
                var tmp = CurvatureSize;
                if (tmp.Height == value) return;
                tmp.Height = value;
                CurvatureSize = tmp;
            }
        }

        [XmlIgnore]
        public SizeF CurvatureSize
        {
            get => this.GetApplicationProperty<SizeF>();
            set => this.SetApplicationProperty(value);
        }


        [XmlAttribute]
        public float CurvatureWidth
        {
            get => CurvatureSize.Width;
            set
            {
                var tmp = CurvatureSize;
                if (tmp.Width == value) return;
                tmp.Width = value;
                CurvatureSize = tmp;
            }
        }

        [XmlIgnore]
        public DiagramDisplayFlags DisplayFlags
        {
            get => this.GetApplicationProperty<DiagramDisplayFlags>();
            set => this.SetApplicationProperty(value);
        }

        [XmlAttribute]
        public int DisplayFlagsValue
        {
            // Plain cast in both directions, so any int is accepted on set, even one matching no
            // defined flag combination.
            get => (int)DisplayFlags;
            set => DisplayFlags = (DiagramDisplayFlags)value;
        }

        [XmlIgnore]
        public IFolder Parent
        {
            get => _parent;
            // An IFolder that is not a BulkFolder fails the as-cast and leaves the diagram with no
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
            // The origin key is resolved when it is set, so the parent depends on what BulkData
            // holds under that key at that moment; a non-folder result becomes null.
            set => _parent = BulkData.GetEntityByOriginKey(value) as BulkFolder;
        }


        public void AddLinkedItem(IItem item)
        {
            // A null argument casts to null and returns early, while an IItem of another type
            // makes the direct cast throw InvalidCastException.
            var bulkItem = (BulkItem)item;
            if (bulkItem == null) return;
            // AreLinked guards against a second BulkLink for the same pair, so repeated calls add
            // one link at most.
            if (!BulkData.AreLinked(this, bulkItem))
                BulkData.Links.Add(new BulkLink
                {
                    Diagram = this,
                    Item = bulkItem
                });
        }


        public IEnumerable<ILane> GetLanes()
        {
            // Returns the stored collection itself rather than a copy, so lanes that BulkLane
            // later adds or removes for this diagram show through it.
            if (BulkData.DiagramLanes.ContainsKey(PrimaryKey))
                return BulkData.DiagramLanes[PrimaryKey];
            return Enumerable.Empty<ILane>();
        }

        public IEnumerable<IItem> GetLinkedItems()
        {
            return BulkData.GetLinkedItems(this);
        }

        public IEnumerable<IItem> GetLinkedItems(params string[] itemTypes)
        {
            // A null or empty itemTypes applies no filter. A call with no arguments resolves to
            // the parameterless overload, not this one.
            return GetLinkedItems().Where(i => itemTypes == null || itemTypes.Length == 0 ||
                                               CommonUtility.In(i.Type, itemTypes));
        }

        public IEnumerable<IShape> GetShapes(params string[] shapeTypes)
        {
            return GetShapes().Where(s => shapeTypes == null || shapeTypes.Length == 0 ||
                                          CommonUtility.In(s.Type, shapeTypes));
        }

        public IEnumerable<IShape> GetShapes()
        {
            if (BulkData.DiagramShapes.ContainsKey(PrimaryKey))
                return BulkData.DiagramShapes[PrimaryKey];
            return Enumerable.Empty<IShape>();
        }


        public bool RemoveLinkedItem(IItem item)
        {
            var bulkItem = (BulkItem)item;
            if (bulkItem == null) return false;
            if (!BulkData.AreLinked(this, bulkItem, out var bulkLink)) return false;
            return BulkData.Links.Remove(bulkLink);
        }


        internal override void PrepareDelete()
        {
            // Each sequence is copied with ToList first, because removing links and deleting
            // shapes change the collections being walked. Links and shapes go first;
            // base.PrepareDelete then deletes the attributes.
            foreach (var i in GetLinkedItems().ToList()) RemoveLinkedItem(i);
            foreach (var s in GetShapes().ToList()) BulkData.Delete(s.PrimaryKey);
            base.PrepareDelete();
        }
    }
}
