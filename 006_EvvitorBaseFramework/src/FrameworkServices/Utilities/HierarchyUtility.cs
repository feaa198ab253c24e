namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Helpers for the nodes of storage hierarchies.
    /// </summary>
    public static class HierarchyUtility
    {
        /// <summary>
        /// The entity a hierarchy node stands for, loaded through the node's primary key; null
        /// when the node has no key or the key loads no entity.
        /// </summary>
        public static IEntity GetEntity(this IHierarchyNode node)
        {
            return node?.Key?.Load() as IEntity;
        }
    }
}
