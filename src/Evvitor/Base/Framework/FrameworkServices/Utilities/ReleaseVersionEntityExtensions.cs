using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Provides utilities to help get the (current) release version of a given entity from
    /// a provided <see cref="ReleaseCycleBehaviourBase"/> instance.
    /// </summary>
    public static class ReleaseVersionEntityExtensions
    {
        /// <summary>
        /// Determines which entity contains the release version of a given entity.
        /// </summary>
        /// <param name="entity">
        /// The producer of the release version.
        /// </param>
        /// <param name="releaseBehaviour">
        /// The release behaviour to use for determination of entity types.
        /// </param>
        /// <param name="method">
        /// The <see cref="IMethod"/> in use. Used for determination of 'structure building' shapes.
        /// </param>
        /// <returns>
        /// <paramref name="entity"/>, or any parent (more specifically) containing the release 
        /// version of the entity.
        /// </returns>
        public static IEntity DetermineReleaseVersionEntity(IEntity entity, ReleaseCycleBehaviourBase releaseBehaviour, IMethod method)
        {
            if (entity == null)
            {
                return null;
            }
            if (releaseBehaviour == null)
            {
                return null;
            }

            // A type the release behaviour knows as a release cycle element holds its own release
            // version, so the walk up the parents stops here.
            if (releaseBehaviour.TryGetReleaseCycleElementType(entity.Type, out ReleaseCycleElementType _))
            {
                return entity;
            }

            if (entity is IShape shape)
            {
                // A shape takes its release version from its diagram, which in turn may defer to
                // the entity that owns that diagram.
                return DetermineReleaseVersionEntity(shape.Diagram, releaseBehaviour, method);
            }
            else if (entity is IDiagram diagram)
            {
                // Association and release cycle diagrams belong to an entity; that owner is
                // searched instead. Any other diagram that is not itself a release cycle element
                // falls through to null.
                if (diagram.IsAssociationDiagram() && diagram.TryGetEntityFromAssociationDiagram(out IEntity parent))
                {
                    return DetermineReleaseVersionEntity(parent, releaseBehaviour, method);
                }

                if (diagram.IsReleaseCycleDiagram() && diagram.TryGetEntityFromReleaseCycleDiagram(out IEntity otherParent))
                {
                    return DetermineReleaseVersionEntity(otherParent, releaseBehaviour, method);
                }
            }

            if (entity is IItem item)
            {
                var shapes = item.GetShapes();
                // A connection item is resolved through its first shape only; with no shapes,
                // FirstOrDefault gives null and the recursive call returns null.
                if (item.Kind == ItemKind.CXN)
                {
                    // since we support <item>s, we technically only can have once shape for CXNs
                    return DetermineReleaseVersionEntity(shapes.FirstOrDefault(), releaseBehaviour, method);
                }

                // the idea here is to get the first shape that is structure building
                // and we return the version entity from this shape, if possible
                IShape releasedShape = shapes.FirstOrDefault(x => !x.Diagram.IsAssociationDiagram() && x.IsStructureBuilding(method));
                if (releasedShape != null)
                {
                    return DetermineReleaseVersionEntity(releasedShape, releaseBehaviour, method);
                }
            }

            // Null means no release version entity was found, and callers clear any existing link.
            return null;
        }

        /// <summary>
        /// Sets <see cref="IEntity.ReleaseVersionEntity"/> for all applicable entities within a
        /// <see cref="ProxyBase"/> instance.
        /// </summary>
        /// <remarks>
        /// If the <see cref="ReleaseCycleBehaviourBase"/> or the method within the current context
        /// is null, the release version of the primary entity is reset instead.
        /// </remarks>
        /// <param name="proxy">
        /// The <see cref="ProxyBase"/> to set release versions for.
        /// </param>
        /// <returns>
        /// True if any entities had their release version set, false otherwise.
        /// </returns>
        public static bool TrySetReleaseVersionEntity(this ProxyBase proxy)
        {
            // A read-only context is left untouched but still reported as success.
            if (proxy.Context.IsReadOnly)
            {
                return true;
            }

            ReleaseCycleBehaviourBase releaseBehaviour = proxy.Context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                // Without a release behaviour or a method, only the primary entity is cleared;
                // shapes and connected items keep their links, and the result is false.
                return ResetReleaseVersionEntity(proxy.PrimaryEntity);
            }

            IMethod method = proxy.Context.Method;
            if (method == null)
            {
                return ResetReleaseVersionEntity(proxy.PrimaryEntity);
            }

            bool changed = TrySetReleaseVersionEntity(proxy.PrimaryEntity, releaseBehaviour, method);
            // The call comes before "|| changed" so every entity is processed; written the other
            // way round, short-circuiting would skip the rest once one had changed.
            changed = TrySetReleaseVersionEntity(proxy.DefiningShape, releaseBehaviour, method) || changed;
            changed = TrySetReleaseVersionEntity(proxy.HierarchicalShape, releaseBehaviour, method) || changed;

            if (proxy.DefiningShape != null)
            {
                changed = TrySetReleaseVersionEntity(proxy.DefiningShape.Item, releaseBehaviour, method) || changed;

                // Union drops shapes that are both source and target, so each connected shape and
                // its item are set once per defining shape.
                var connectedShapes = proxy.DefiningShape.GetSourceShapes().Union(proxy.DefiningShape.GetTargetShapes());
                foreach (IShape shape in connectedShapes)
                {
                    changed = TrySetReleaseVersionEntity(shape, releaseBehaviour, method) || changed;
                    changed = TrySetReleaseVersionEntity(shape.Item, releaseBehaviour, method) || changed;
                }
            }

            if (proxy.HierarchicalShape != null)
            {
                changed = TrySetReleaseVersionEntity(proxy.HierarchicalShape.Item, releaseBehaviour, method) || changed;

                // A shape connected to both the defining and the hierarchical shape is set again
                // here; setting it twice gives the same result.
                var connectedShapes = proxy.HierarchicalShape.GetSourceShapes().Union(proxy.HierarchicalShape.GetTargetShapes());
                foreach (IShape shape in connectedShapes)
                {
                    changed = TrySetReleaseVersionEntity(shape, releaseBehaviour, method) || changed;
                    changed = TrySetReleaseVersionEntity(shape.Item, releaseBehaviour, method) || changed;
                }
            }

            return changed;
        }

        /// <summary>
        /// Sets <see cref="IEntity.ReleaseVersionEntity"/> for a single entity, using a custom
        /// release cycle behaviour.
        /// </summary>
        /// <param name="entity">
        /// The entity (or other <see cref="IEntity"/>) within which to try to set the release version.
        /// </param>
        /// <param name="releaseBehaviour">
        /// The release behaviour to use.
        /// </param>
        /// <param name="method">
        /// The method in use.
        /// </param>
        /// <returns>
        /// True if the entity had its release version set, false otherwise.
        /// </returns>
        public static bool TrySetReleaseVersionEntity(this IEntity entity, ReleaseCycleBehaviourBase releaseBehaviour, IMethod method)
        {
            IEntity releaseVersionEntity = DetermineReleaseVersionEntity(entity, releaseBehaviour, method);
            if (releaseVersionEntity == null)
            {
                // An entity with no container, or one that holds its own release version, must not
                // point anywhere, so any old link is cleared. Both cases return false even if a
                // link was removed.
                return ResetReleaseVersionEntity(entity);
            }
            else if (object.ReferenceEquals(entity, releaseVersionEntity))
            {
                return ResetReleaseVersionEntity(entity);
            }
            else
            {
                entity.ReleaseVersionEntity = releaseVersionEntity;
                return true;
            }
        }

        private static bool ResetReleaseVersionEntity(IEntity entity)
        {
            // Null entities are accepted, so callers can pass shapes or items that may be absent.
            if (entity?.ReleaseVersionEntity != null)
            {
                entity.ReleaseVersionEntity = null;
            }
            return false;
        }
    }
}
