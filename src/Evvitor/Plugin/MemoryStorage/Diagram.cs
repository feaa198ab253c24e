/*
 * Implements a diagram entity kept in the in-memory storage, holding its display settings, its
 * parent folder, and its links to lanes, shapes and items. All shared state is reached through the
 * owning Storage, and every member takes a lock on that Storage object before touching it. Display
 * settings are read and written as named application properties rather than fields. Changing the
 * parent key checks the target, may persist a transient parent, records an undo entry and updates
 * the storage's parent-folder mapping, in that order. UndoValueChange reverses parent changes and
 * hands every other hint to Entity; CascadeDelete removes dependents before the base cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Plugin.MemoryStorage.Properties;

namespace Evvitor.Plugin.MemoryStorage
{
    [Serializable]
    [DebuggerDisplay("Diagram (Type={Type})")]
    internal sealed class Diagram : Entity, IDiagram
    {
        /// <summary>
        /// Tags parent-key changes passed to TrackValueChange so UndoValueChange can recognise
        /// them; it must differ from every hint used in Entity and MemoryStorable.
        /// </summary>
        private const string ParentKeyHint = "Diagram._parentKey";

        private MemoryPrimaryKey _parentKey;

        internal Diagram(MemoryStorage storage, MemoryPrimaryKey primaryKey, bool isTransient, 
            string originApp, string originKey)
            : base(storage, primaryKey, isTransient, originApp, originKey)
        {
            _parentKey = null;
        }

        #region IDiagram Members

        /// <summary>
        /// Stored under the name "BackColor" as an application property, not in a field of this
        /// class; CurvatureSize and DisplayFlags follow the same pattern with their own names.
        /// </summary>
        public Color BackColor
        {
            get
            {
                lock (Storage)
                    return this.GetApplicationProperty<Color>("BackColor");
            }
            set
            {
                lock (Storage)
                    this.SetApplicationProperty<Color>(value, "BackColor");
            }
        }

        public SizeF CurvatureSize
        {
            get
            {
                lock (Storage)
                    return this.GetApplicationProperty<SizeF>("CurvatureSize");
            }
            set
            {
                lock (Storage)
                    this.SetApplicationProperty<SizeF>(value, "CurvatureSize");
            }
        }

        public DiagramDisplayFlags DisplayFlags
        {
            get
            {
                lock (Storage)
                    return this.GetApplicationProperty<DiagramDisplayFlags>("DisplayFlags");
            }
            set
            {
                lock (Storage)
                    this.SetApplicationProperty<DiagramDisplayFlags>(value, "DisplayFlags");
            }
        }

        /// <summary>
        /// Always false for diagrams held in this storage.
        /// </summary>
        public bool IsOfPersistentLayout
        {
            get { return false; }
        }

        /// <summary>
        /// The getter loads the stored key and casts with "as", so a key that loads to something
        /// other than a folder yields null instead of throwing.
        /// </summary>
        public IFolder Parent
        {
            get
            {
                lock (Storage)
                    return ParentKey == null ? null : ParentKey.Load() as IFolder;
            }
            set
            {
                lock (Storage)
                    ParentKey = value == null ? null : value.PrimaryKey;
            }
        }

        public IPrimaryKey ParentKey
        {
            get
            {
                lock (Storage)
                    return _parentKey;
            }
            set
            {
                lock (Storage)
                {
                    if (value != null)
                    {
                        // A non-null key must load to a Folder; otherwise the setter throws before
                        // recording or changing anything.
                        var parent = Storage.Load(value) as Folder;
                        if (parent == null)
                        {
                            throw new ArgumentException(Resources.PrimaryKeyReferencesInvalidStorableTypeError);
                        }

                        // A persistent diagram must not point at a transient folder, so the folder
                        // and its dependencies are stored first.
                        if (IsPersistent && parent.IsTransient)
                        {
                            Storage.StoreWithDependencies(parent);
                        }
                    }

                    // Both calls receive the old _parentKey, so they must run before the field is
                    // overwritten; the undo entry keeps the old key for UndoValueChange.
                    Storage.TrackValueChange(this, ParentKeyHint, _parentKey, value);
                    Storage.ChangeParentFolderMapping(this, _parentKey, value as MemoryPrimaryKey);
                    _parentKey = value as MemoryPrimaryKey;
                }
            }
        }

        public void AddLinkedItem(IItem item)
        {
            lock (Storage)
                Storage.AddItemDiagramLink(item as Item, this);
        }

        public IEnumerable<ILane> GetLanes()
        {
            lock (Storage)
                return Storage.GetCachedLanes(PrimaryKey);
        }

        public IEnumerable<IItem> GetLinkedItems()
        {
            lock (Storage)
                return Storage.GetLinkedItems(this);
        }

        /// <summary>
        /// A null or empty type list returns every linked item; otherwise only items whose Type is
        /// in the list, e.g. ("Task") keeps only items of type "Task". The result is wrapped
        /// read-only.
        /// </summary>
        public IEnumerable<IItem> GetLinkedItems(params string[] itemTypes)
        {
            return GetLinkedItems().Where(i => itemTypes == null || itemTypes.Length == 0 || i.Type.In(itemTypes)).AsReadOnly();
        }

        public IEnumerable<IShape> GetShapes(params string[] shapeTypes)
        {
            return GetShapes().Where(s => shapeTypes == null || shapeTypes.Length == 0 || s.Type.In(shapeTypes)).AsReadOnly();
        }

        public IEnumerable<IShape> GetShapes()
        {
            lock (Storage)
                return Storage.GetCachedDiagramShapes(PrimaryKey);
        }

        public bool RemoveLinkedItem(IItem item)
        {
            lock (Storage)
                return Storage.RemoveItemDiagramLink(item as Item, this);
        }

        #endregion

        /// <summary>
        /// Deletes lanes, then shapes, then unlinks items (linked items are not deleted), and only
        /// then lets Entity delete attributes and run the base cleanup.
        /// </summary>
        internal override void CascadeDelete()
        {
            lock (Storage)
            {
                // Each collection is copied with ToList first, so the loop runs over a fixed
                // snapshot while deletions change the storage.
                foreach (var lane in GetLanes().ToList())
                {
                    Storage.Delete(lane.PrimaryKey);
                }

                foreach (var shape in GetShapes().ToList())
                {
                    Storage.Delete(shape.PrimaryKey);
                }

                foreach (var item in GetLinkedItems().ToList())
                {
                    RemoveLinkedItem(item);
                }

                base.CascadeDelete();
            }
        }

        internal override void UndoValueChange(string hint, object originalValue, object changedValue)
        {
            lock (Storage)
            {
                // Undoing a parent change must also move the diagram back in the storage's
                // parent-folder mapping; the early return keeps the base class from seeing this
                // hint.
                if (hint == ParentKeyHint)
                {
                    Storage.ChangeParentFolderMapping(this, _parentKey, (MemoryPrimaryKey) originalValue);
                    _parentKey = (MemoryPrimaryKey) originalValue;
                    return;
                }

                base.UndoValueChange(hint, originalValue, changedValue);
            }
        }
    }
}
