/*
 * Holds a relation between two entities, with any intermediate entities and a relation type. It is
 * set once by an internal constructor, so only this assembly creates instances and none can change
 * them afterwards.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public sealed class Relation
    {
        internal Relation(IEntity entity1,
                IEntity entity2,
                IEntity[] intermediateEntities,
                RelationTypes relationType)
        {
            Entity1 = entity1;
            Entity2 = entity2;
            // Keeps the caller's array reference, so later changes to that array show through this
            // property.
            IntermediateEntities = intermediateEntities;
            RelationType = relationType;
        }

        public IEntity Entity1
        { get; private set; }

        public IEntity Entity2
        { get; private set; }

        public IEntity[] IntermediateEntities
        { get; private set; }

        public RelationTypes RelationType
        { get; private set; }
    }
}
