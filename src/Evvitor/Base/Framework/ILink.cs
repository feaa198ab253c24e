namespace Evvitor.Base.Framework
{
    /// <typeparam name="TSource">The type of the source.</typeparam>
    /// <typeparam name="TTarget">The type of the target.</typeparam>
    internal interface ILink<TSource, TTarget> : IEntity, IStorable
        where TSource : IEntity
        where TTarget : IEntity
    {
        /// <summary>
        /// Link from a source entity to a target entity, each also reachable by key.
        /// </summary>
        [StorageDependency]
        TSource Source { get; }

        IPrimaryKey SourceKey { get; }

        [StorageDependency]
        TTarget Target { get; }

        IPrimaryKey TargetKey { get; }
    }
}
