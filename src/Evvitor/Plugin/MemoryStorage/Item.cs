/*
 * Implements an item entity that lives in a folder, links to diagrams, owns shapes and takes part
 * in directed source-to-target relations with other items. Every member locks the Storage object,
 * and relations and links are stored and queried in the storage rather than in this class. The
 * parent key follows the same validate, persist, track and remap order as diagrams and folders.
 * Filtered getters apply an optional type list to the unfiltered results. CascadeDelete deletes
 * shapes, dissolves relations, deletes related items of kind ElementContainer and unlinks diagrams
 * before the Entity cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Plugin.MemoryStorage.Properties;

namespace Evvitor.Plugin.MemoryStorage
{
    [Serializable]
    [DebuggerDisplay("Item (Kind={Kind}, Type={Type})")]
    internal sealed class Item : Entity, IItem
    {
        /// <summary>
        /// Tags parent-key changes for UndoValueChange.
        /// </summary>
        private const string ParentKeyHint = "Item._parentKey";

        private MemoryPrimaryKey _parentKey;

        internal Item(MemoryStorage storage, MemoryPrimaryKey primaryKey, bool isTransient, 
            string originApp, string originKey, ItemKind kind)
            : base(storage, primaryKey, isTransient, originApp, originKey)
        {
            Kind = kind;
            _parentKey = null;
        }

        #region IItem Members

        /// <summary>
        /// Set once by the constructor; changes to Kind are not recorded with TrackValueChange.
        /// </summary>
        public ItemKind Kind { get; set; }

        /// <summary>
        /// Loads the parent through its key; the "as" cast yields null when the key loads to a
        /// non-folder.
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
                        // The parent must load as a Folder, otherwise ArgumentException is thrown
                        // before any change.
                        var parent = Storage.Load(value) as Folder;
                        if (parent == null)
                        {
                            throw new ArgumentException(Resources.PrimaryKeyReferencesInvalidStorableTypeError);
                        }

                        // A persistent item must not reference a transient folder, so the folder
                        // is stored with its dependencies first.
                        if (IsPersistent && parent.IsTransient)
                        {
                            Storage.StoreWithDependencies(parent);
                        }
                    }

                    // Uses the old _parentKey, so both calls must come before the assignment; undo
                    // restores that old key.
                    Storage.TrackValueChange(this, ParentKeyHint, _parentKey, value);
                    Storage.ChangeParentFolderMapping(this, _parentKey, value as MemoryPrimaryKey);
                    _parentKey = value as MemoryPrimaryKey;
                }
            }
        }

        public void AddLinkedDiagram(IDiagram diagram)
        {
            lock (Storage)
                Storage.AddItemDiagramLink(this, diagram as Diagram);
        }

        /// <summary>
        /// The relation is directed: the argument becomes the source and this item the target;
        /// AddTargetItem reverses the roles.
        /// </summary>
        public void AddSourceItem(IItem item)
        {
            lock (Storage)
                Storage.AddItemRelation(item as Item, this);
        }

        public void AddTargetItem(IItem item)
        {
            lock (Storage)
                Storage.AddItemRelation(this, item as Item);
        }

        public IEnumerable<IDiagram> GetLinkedDiagrams()
        {
            lock (Storage)
                return Storage.GetLinkedDiagrams(this);
        }

        public IEnumerable<IDiagram> GetLinkedDiagrams(params string[] diagramTypes)
        {
            // A null or empty list returns every linked diagram; otherwise only diagrams whose
            // Type is listed. The result is wrapped read-only.
            return GetLinkedDiagrams().Where(d => diagramTypes == null || diagramTypes.Length == 0 || d.Type.In(diagramTypes)).AsReadOnly();
        }

        public IEnumerable<IShape> GetShapes(params string[] shapeTypes)
        {
            return GetShapes().Where(s => shapeTypes == null || shapeTypes.Length == 0 || s.Type.In(shapeTypes)).AsReadOnly();
        }

        public IEnumerable<IShape> GetShapes()
        {
            lock (Storage)
                return Storage.GetCachedItemShapes(PrimaryKey);
        }

        public IEnumerable<IItem> GetSourceItems(params string[] itemTypes)
        {
            return GetSourceItems().Where(i => itemTypes == null || itemTypes.Length == 0 || i.Type.In(itemTypes)).AsReadOnly();
        }

        public IEnumerable<IItem> GetSourceItems()
        {
            lock (Storage)
                return Storage.GetSourceItems(this);
        }

        public IEnumerable<IItem> GetTargetItems(params string[] itemTypes)
        {
            return GetTargetItems().Where(i => itemTypes == null || itemTypes.Length == 0 || i.Type.In(itemTypes)).AsReadOnly();
        }

        public IEnumerable<IItem> GetTargetItems()
        {
            lock (Storage)
                return Storage.GetTargetItems(this);
        }

        public bool RemoveLinkedDiagram(IDiagram diagram)
        {
            lock (Storage)
                return Storage.RemoveItemDiagramLink(this, diagram as Diagram);
        }

        public bool RemoveSourceItem(IItem item)
        {
            lock (Storage)
                return Storage.RemoveItemRelation(item as Item, this);
        }

        public bool RemoveTargetItem(IItem item)
        {
            lock (Storage)
                return Storage.RemoveItemRelation(this, item as Item);
        }

        #endregion

        /// <summary>
        /// Works on ToList snapshots: deletes shapes, removes every relation in both directions,
        /// and unlinks diagrams without deleting them.
        /// </summary>
        internal override void CascadeDelete()
        {
            lock (Storage)
            {
                foreach (var shape in GetShapes().ToList())
                {
                    Storage.Delete(shape.PrimaryKey);
                }

                foreach (var item in GetSourceItems().ToList())
                {
                    RemoveSourceItem(item);

                    // A related item of kind ElementContainer is deleted after its relation is
                    // removed; items of other kinds are kept.
                    if (item.Kind == ItemKind.ElementContainer)
                    {
                        Storage.Delete(item.PrimaryKey);
                    }
                }

                foreach (var item in GetTargetItems().ToList())
                {
                    RemoveTargetItem(item);

                    if (item.Kind == ItemKind.ElementContainer)
                    {
                        Storage.Delete(item.PrimaryKey);
                    }
                }

                foreach (var diagram in GetLinkedDiagrams().ToList())
                {
                    RemoveLinkedDiagram(diagram);
                }

                // Entity then deletes this item's attributes before the MemoryStorable cleanup.
                base.CascadeDelete();
            }
        }

        internal override void UndoValueChange(string hint, object originalValue, object changedValue)
        {
            lock (Storage)
            {
                if (hint == ParentKeyHint)
                {
                    // Undo also restores the storage's parent-folder mapping; the early return
                    // keeps the hint from reaching Entity.
                    Storage.ChangeParentFolderMapping(this, _parentKey, (MemoryPrimaryKey) originalValue);
                    _parentKey = (MemoryPrimaryKey) originalValue;
                    return;
                }

                base.UndoValueChange(hint, originalValue, changedValue);
            }
        }
    }
}
