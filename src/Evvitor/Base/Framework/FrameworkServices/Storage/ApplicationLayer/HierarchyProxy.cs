/*
 * Wraps a read-only storage hierarchy so that the keys and nodes it returns belong to an
 * ApplicationLayerStorage rather than the backing store. Incoming keys that are PrimaryKeyProxy
 * instances are unwrapped to their OriginPrimaryKey before each call is forwarded. Results are
 * wrapped again with PrimaryKeyProxy.Get or a new HierarchyNodeProxy bound to the same storage.
 * Sequence results are wrapped lazily through Select, so wrapping happens as the caller
 * enumerates. Disposing only releases the two references; it does not dispose the origin hierarchy
 * or the storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    public class HierarchyProxy : IReadonlyStorageHierarchy, IDisposable
    {
        private bool _disposedValue;
        private IReadonlyStorageHierarchy _originHierarchy;
        private ApplicationLayerStorage _storage;

        public HierarchyProxy(ApplicationLayerStorage storage, IReadonlyStorageHierarchy originHierarchy)
        {
            _storage = storage;
            _originHierarchy = originHierarchy;
        }

        /// <summary>
        /// Fresh proxy objects are created on every enumeration, so callers should compare nodes by
        /// their Key-based Equals rather than by reference.
        /// </summary>
        public IEnumerable<IHierarchyNode> Nodes => _originHierarchy.Nodes.Select(node => new HierarchyNodeProxy(_storage, node));
        public IStorage Storage => _storage;

        public void Dispose()
        {
            Dispose(disposing: true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only PrimaryKeyProxy keys are unwrapped; any other key is passed through unchanged.
        /// Every key-taking method below follows this same pattern.
        /// </summary>
        public IEnumerable<IHierarchyNode> GetChildNodes(IPrimaryKey key, string hierarchyName, int depth = 1) =>
            _originHierarchy
                .GetChildNodes(key is PrimaryKeyProxy ? ((PrimaryKeyProxy)key).OriginPrimaryKey : key, hierarchyName, depth)
                .Select(x => new HierarchyNodeProxy(_storage, x));

        public IEnumerable<IPrimaryKey> GetChildPrimaryKeys(IPrimaryKey parentPrimaryKey, string hierarchyName, int depth = 1) =>
            _originHierarchy
                .GetChildPrimaryKeys(parentPrimaryKey is PrimaryKeyProxy ? ((PrimaryKeyProxy)parentPrimaryKey).OriginPrimaryKey : parentPrimaryKey, hierarchyName, depth).Select(x => PrimaryKeyProxy.Get(_storage, x));

        /// <summary>
        /// A null from the origin fails the pattern match and yields null, instead of a proxy
        /// wrapping null.
        /// </summary>
        public IHierarchyNode GetNode(IPrimaryKey key, string hierarchyName) =>
            _originHierarchy
                .GetNode(key is PrimaryKeyProxy ? ((PrimaryKeyProxy)key).OriginPrimaryKey : key, hierarchyName) is IHierarchyNode node ? new HierarchyNodeProxy(_storage, node) : null;

        public IEnumerable<IHierarchyNode> GetNodes(IPrimaryKey key) =>
            _originHierarchy.GetNodes(key is PrimaryKeyProxy ? ((PrimaryKeyProxy)key).OriginPrimaryKey : key).Select(x => new HierarchyNodeProxy(_storage, x));

        public IEnumerable<IHierarchyNode> GetNodesByHierarchyName(string hierarchyName) =>
            _originHierarchy.GetNodesByHierarchyName(hierarchyName).Select(x => new HierarchyNodeProxy(_storage, x));

        public IEnumerable<IPrimaryKey> GetOrphans(string hierarchyName) =>
            _originHierarchy.GetOrphans(hierarchyName).Select(x => PrimaryKeyProxy.Get(_storage, x));

        /// <summary>
        /// A missing parent comes back as null from the pattern match, so PrimaryKeyProxy.Get is
        /// never called with null.
        /// </summary>
        public IPrimaryKey GetParentEntityPrimaryKey(IPrimaryKey entityPrimaryKey, string hierarchyName) =>
            _originHierarchy
                .GetParentEntityPrimaryKey(entityPrimaryKey is PrimaryKeyProxy ? ((PrimaryKeyProxy)entityPrimaryKey).OriginPrimaryKey : entityPrimaryKey, hierarchyName) is IPrimaryKey pk ? PrimaryKeyProxy.Get(_storage, pk) : null;

        public IHierarchyNode GetParentNode(IPrimaryKey key, string hierarchyName) =>
            _originHierarchy.GetParentNode(key is PrimaryKeyProxy ? ((PrimaryKeyProxy)key).OriginPrimaryKey : key, hierarchyName) is IHierarchyNode node ? new HierarchyNodeProxy(_storage, node) : null;

        public IEnumerable<IPrimaryKey> GetRootEntities(string hierarchyName) =>
            _originHierarchy.GetRootEntities(hierarchyName).Select(x => PrimaryKeyProxy.Get(_storage, x));

        public IEnumerable<IPrimaryKey> GetRootPathEntityPrimaryKeys(IPrimaryKey childPrimaryKey, string hierarchyName) =>
            _originHierarchy
                .GetRootPathEntityPrimaryKeys(childPrimaryKey is PrimaryKeyProxy ? ((PrimaryKeyProxy)childPrimaryKey).OriginPrimaryKey : childPrimaryKey, hierarchyName).Select(x => PrimaryKeyProxy.Get(_storage, x));

        public IEnumerable<IHierarchyNode> GetRootPathNodes(IPrimaryKey key, string hierarchyName) =>
            _originHierarchy
                .GetRootPathNodes(key is PrimaryKeyProxy ? ((PrimaryKeyProxy)key).OriginPrimaryKey : key, hierarchyName).Select(x => new HierarchyNodeProxy(_storage, x));

        /// <summary>
        /// Root keys are unwrapped and copied with ToList, so the origin receives a concrete list
        /// of origin keys; a null rootNodePrimaryKeys makes Select throw ArgumentNullException.
        /// </summary>
        public bool IsContainedInHierarchy(IPrimaryKey primaryKey, string hierarchyName, IEnumerable<IPrimaryKey> rootNodePrimaryKeys) =>
            _originHierarchy.IsContainedInHierarchy(
                primaryKey is PrimaryKeyProxy ? ((PrimaryKeyProxy)primaryKey).OriginPrimaryKey : primaryKey
                , hierarchyName
                , rootNodePrimaryKeys.Select(x => x is PrimaryKeyProxy ? ((PrimaryKeyProxy)x).OriginPrimaryKey : x).ToList()
            );

        /// <summary>
        /// The disposing flag is not inspected, and a second call does nothing because
        /// _disposedValue is already set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _originHierarchy = null;
                _storage = null;

                _disposedValue = true;
            }
        }

        /// <summary>
        /// Node snapshot: HierarchyName, Key and ParentKey are read once at construction, with the
        /// keys wrapped for the storage, while OriginNode keeps the backing node reachable.
        /// </summary>
        internal class HierarchyNodeProxy : IHierarchyNode, IEquatable<IHierarchyNode>, IEqualityComparer<IHierarchyNode>
        {
            public HierarchyNodeProxy(ApplicationLayerStorage storage, IHierarchyNode backingNode)
            {
                HierarchyName = backingNode.HierarchyName;
                Key = PrimaryKeyProxy.Get(storage, backingNode.Key);
                // A null parent, as on a root node, stays null instead of being passed to
                // PrimaryKeyProxy.Get.
                ParentKey = backingNode.ParentKey == null ? null : PrimaryKeyProxy.Get(storage, backingNode.ParentKey);
                OriginNode = backingNode;
            }

            public string HierarchyName { get; }
            public IPrimaryKey Key { get; }
            public IHierarchyNode OriginNode { get; }
            /// <summary>
            /// Assigning ParentKey changes only this proxy, not OriginNode.
            /// </summary>
            public IPrimaryKey ParentKey { get; set; }


            /// <summary>
            /// Equality rests entirely on the proxied Key; with a null other, Key is compared
            /// against null.
            /// </summary>
            public bool Equals(IHierarchyNode other) => Key.Equals(other?.Key);
            /// <summary>
            /// Two nulls are equal and a single null is unequal; otherwise the result comes from
            /// x's own Equals.
            /// </summary>
            public bool Equals(IHierarchyNode x, IHierarchyNode y)
            {
                if (x == null && y == null)
                    return true;
                if (x == null || y == null)
                    return false;

                return x.Equals(y);
            }

            /// <summary>
            /// Hashing by Key keeps this consistent with the Key-based equality; a null obj throws
            /// NullReferenceException.
            /// </summary>
            public int GetHashCode(IHierarchyNode obj) => obj.Key.GetHashCode();
        }
    }
}
