/*
 * Represents a folder that can itself sit in a parent folder. Its parent is held and set the same
 * way as in diagrams and items. Child diagrams, items and folders are not stored here; they are
 * found by scanning the BulkData collections for entries whose Parent is this exact instance.
 * Deleting a folder detaches its children instead of deleting them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    public class BulkFolder : BulkEntity, IFolder
    {
        private BulkFolder _parent;

        public BulkFolder()
        {
        }

        public BulkFolder(BulkData bulkData)
            : base(bulkData)
        {
        }


        [XmlIgnore]
        public IFolder Parent
        {
            get => _parent;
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
            set => _parent = BulkData.GetEntityByOriginKey(value) as BulkFolder;
        }

        public IEnumerable<IDiagram> GetChildDiagrams()
        {
            // A linear scan with reference comparison, so the cost grows with the total number of
            // diagrams.
            return BulkData.Diagrams.Where(d => d.Parent == this);
        }

        public IEnumerable<IFolder> GetChildFolders()
        {
            return BulkData.Folders.Where(d => d.Parent == this);
        }

        public IEnumerable<IItem> GetChildItems()
        {
            return BulkData.Items.Where(d => d.Parent == this);
        }

        internal override void PrepareDelete()
        {
            // Children move to no parent and stay in storage. The lists are copied first because
            // each child's Parent changes while the matches are being walked.
            foreach (var cd in GetChildDiagrams().ToList()) cd.Parent = null;
            foreach (var ci in GetChildItems().ToList()) ci.Parent = null;
            foreach (var cf in GetChildFolders().ToList()) cf.Parent = null;
            base.PrepareDelete();
        }
    }
}
