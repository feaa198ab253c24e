/*
 * Implements a folder entity that sits in a tree of folders and holds child folders, diagrams and
 * items in the in-memory storage. Every member locks the Storage object before touching it.
 * Children are not held here; they are read from storage caches keyed by this folder's primary
 * key. Setting the parent key validates the target folder, may persist it, records an undo entry
 * and updates the storage's parent-folder mapping before storing the key. Deleting a folder
 * deletes all its children through the storage, then runs the Entity cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Evvitor.Base.Framework;
using Evvitor.Plugin.MemoryStorage.Properties;

namespace Evvitor.Plugin.MemoryStorage
{
    [Serializable]
    [DebuggerDisplay("Folder (...)")]
    internal sealed class Folder : Entity, IFolder
    {
        /// <summary>
        /// Tags parent-key changes so UndoValueChange can tell them apart from Entity hints.
        /// </summary>
        private const string ParentKeyHint = "Folder._parentKey";

        private MemoryPrimaryKey _parentKey;

        internal Folder(MemoryStorage storage, MemoryPrimaryKey primaryKey, bool isTransient, 
            string originApp, string originKey)
            : base(storage, primaryKey, isTransient, originApp, originKey)
        {
            _parentKey = null;
        }

        #region IFolder Members

        /// <summary>
        /// Loads the parent through its key; a key that loads to a non-folder yields null because
        /// of the "as" cast.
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
                        // The new parent must load as a Folder, otherwise ArgumentException is
                        // thrown with nothing changed.
                        var parent = Storage.Load(value) as Folder;
                        if (parent == null)
                        {
                            throw new ArgumentException(Resources.PrimaryKeyReferencesInvalidStorableTypeError);
                        }

                        // A persistent folder cannot point at a transient parent, so the parent
                        // and its dependencies are stored first.
                        if (IsPersistent && parent.IsTransient)
                        {
                            Storage.StoreWithDependencies(parent);
                        }
                    }

                    // Both calls use the old _parentKey, so they must run before the assignment;
                    // the undo entry keeps that old key.
                    Storage.TrackValueChange(this, ParentKeyHint, _parentKey, value);
                    Storage.ChangeParentFolderMapping(this, _parentKey, value as MemoryPrimaryKey);
                    _parentKey = value as MemoryPrimaryKey;
                }
            }
        }

        /// <summary>
        /// Child lists come from storage caches keyed by this folder's primary key, not from fields
        /// on the folder.
        /// </summary>
        public IEnumerable<IDiagram> GetChildDiagrams()
        {
            lock (Storage)
                return Storage.GetCachedChildDiagrams(PrimaryKey);
        }

        public IEnumerable<IFolder> GetChildFolders()
        {
            lock (Storage)
                return Storage.GetCachedChildFolders(PrimaryKey);
        }

        public IEnumerable<IItem> GetChildItems()
        {
            lock (Storage)
                return Storage.GetCachedChildItems(PrimaryKey);
        }

        #endregion

        /// <summary>
        /// Deletes child folders, then child diagrams, then child items, each through
        /// Storage.Delete, before Entity deletes attributes.
        /// </summary>
        internal override void CascadeDelete()
        {
            lock (Storage)
            {
                foreach (var folder in GetChildFolders())
                {
                    Storage.Delete(folder.PrimaryKey);
                }

                foreach (var diagram in GetChildDiagrams())
                {
                    Storage.Delete(diagram.PrimaryKey);
                }

                foreach (var item in GetChildItems())
                {
                    Storage.Delete(item.PrimaryKey);
                }

                base.CascadeDelete();
            }
        }

        internal override void UndoValueChange(string hint, object originalValue, object changedValue)
        {
            lock (Storage)
            {
                if (hint == ParentKeyHint)
                {
                    // Undo must also restore the storage's parent-folder mapping; returning early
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
