/*
 * Wraps a stored folder the same way DiagramProxy wraps a diagram. Parent and ParentKey unwrap
 * incoming proxies before writing through TrySet, and wrap the origin values again on read. The
 * child diagram, folder and item lists are materialised into fresh proxy objects on each call.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    internal class FolderProxy : EntityProxy, IFolder
    {
        internal FolderProxy(ApplicationLayerStorage storage, IFolder folder) : base(storage, folder)
        {
            OriginFolder = folder;
        }

        public IFolder Parent
        {
            get
            {
                if (OriginFolder.Parent != null)
                {
                    return new FolderProxy(_storage, OriginFolder.Parent);
                }

                return null;
            }
            set
            {
                TrySet(() => Parent, () =>
                {
                    if (value == null)
                    {
                        OriginFolder.Parent = null;
                    }
                    else if (value is FolderProxy)
                    {
                        // A folder proxy is replaced by its underlying folder so the wrapper
                        // itself is never stored; other folders are stored as given.
                        OriginFolder.Parent = ((FolderProxy)value).OriginFolder;
                    }
                    else
                    {
                        OriginFolder.Parent = value;
                    }
                });
            }
        }
        public IPrimaryKey ParentKey
        {
            get
            {
                if (OriginFolder.ParentKey != null)
                {
                    return PrimaryKeyProxy.Get(_storage, OriginFolder.ParentKey);
                }

                return null;
            }
            set
            {
                TrySet(() => ParentKey, () =>
                {
                    if (value == null)
                    {
                        OriginFolder.ParentKey = null;
                    }
                    else if (value is PrimaryKeyProxy)
                    {
                        // Key proxies are unwrapped the same way; other keys are stored unchanged.
                        OriginFolder.ParentKey = ((PrimaryKeyProxy)value).OriginPrimaryKey;
                    }
                    else
                    {
                        OriginFolder.ParentKey = value;
                    }
                });
            }
        }

        internal IFolder OriginFolder { get; }

        public IEnumerable<IDiagram> GetChildDiagrams()
        {
            // ToList builds the wrappers immediately, so enumerating the result later does not
            // create further proxies.
            return OriginFolder.GetChildDiagrams().Select(diagram => new DiagramProxy(_storage, diagram)).ToList();
        }

        public IEnumerable<IFolder> GetChildFolders()
        {
            return OriginFolder.GetChildFolders().Select(folder => new FolderProxy(_storage, folder)).ToList();
        }

        public IEnumerable<IItem> GetChildItems()
        {
            return OriginFolder.GetChildItems().Select(item => new ItemProxy(_storage, item)).ToList();
        }
    }
}
