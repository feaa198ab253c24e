namespace Evvitor.Base.Framework.Storage
{
    /// <summary>
    /// How far IStorage.CreateLoadReferencedEntitiesScope loads the entities referenced by the
    /// entities it loads.
    /// </summary>
    public enum LoadReferencesDepth
    {
        /// <summary>
        /// No referenced entities are loaded; a storage without a scope uses this value.
        /// </summary>
        NoDepth = 0,

        /// <summary>
        /// The entities referencing or referenced by the loaded ones, with their current versions.
        /// </summary>
        DirectAccess = 1,

        /// <summary>
        /// The referenced entities with all of their versions.
        /// </summary>
        RelationsAndReferencedEntities = 2,

        /// <summary>
        /// The referenced entities, reduced to the current versions of all loaded entities.
        /// </summary>
        RelationsOnly = 3
    }
}
