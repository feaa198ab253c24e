/*
 * Sets the release version entity on diagrams of association and release cycle types, on each of
 * their shapes and on each shape's item. The storage overload needs an application layer storage.
 * It runs both passes inside one transaction, commits only when some entity changed, and returns
 * that result. The entity overload handles a single entity, taking the context from an entity
 * proxy or, failing that, from the current context service. Each pass logs every entity whose
 * value changed.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System.Diagnostics;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{/// <summary version="Base-v29.5.0">
/// The SetReleaseVersionEntity converter operation sets the release version entity.
/// </summary>
    /// <summary version="Base-v28.0.1">
    /// Sets the ReleaseVersionEntity attribute in all diagrams and shapes.
    /// </summary>
    public class SetReleaseVersionEntity : CustomOperationBase
    {
        /// <inheritdoc/>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Other storage kinds are not handled and return false.
            if (storage is not ApplicationLayerStorage als)
            {
                return false;
            }

            var releaseBehaviour = als.Context.Behaviours.ReleaseBehaviour;
            var method = als.Context.Method;

            using (var transaction = new TransactionScope(als))
            {
                var changedOnAssociationDiagrams = RunOnAssociationDiagrams(als, releaseBehaviour, method, options);
                // The release cycle pass is called to the left of the || so it runs even when the
                // association pass already changed something.
                changedOnAssociationDiagrams = RunOnReleaseCycleDiagrams(als, releaseBehaviour, method, options) || changedOnAssociationDiagrams;

                // Without a change the scope ends without a commit.
                if (changedOnAssociationDiagrams)
                {
                    transaction.Commit();
                }

                return changedOnAssociationDiagrams;
            }
        }

        /// <inheritdoc/>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (entity is EntityProxy eP)
            {
                return eP.TrySetReleaseVersionEntity(eP.Context.Behaviours.ReleaseBehaviour, eP.Context.Method);
            }

            // Entities that are not proxies carry no context, so the current one is looked up
            // through the service locator; without one, false is returned.
            var context = ServiceLocator.Current.GetService<IContextService>()?.Current;

            if (context == null)
            {
                return false;
            }

            return entity.TrySetReleaseVersionEntity(context.Behaviours.ReleaseBehaviour, context.Method);
        }

        private bool RunOnAssociationDiagrams(ApplicationLayerStorage als, ReleaseCycleBehaviourBase releaseBehaviour, IMethod method, ConverterOptions options)
        {
            var changed = false;
            var associationDiagramTypes = als.Context.Method.DiagramTypes.Keys.Where(AssociationDiagramExtensions.IsAssociationDiagramType);
            // The method's diagram types are filtered to association types, and all diagrams of
            // those types are loaded.
            var allDiagrams = als.UseFindArgs().WithTypeStrings(associationDiagramTypes).AppendEntityType<IDiagram>().Execute().OfType<IDiagram>();

            foreach (var diagram in allDiagrams)
            {
                // The call stands to the left of || changed so every diagram, shape and item is
                // processed even after a first change.
                changed = TrySetReleaseVersionEntity(diagram, releaseBehaviour, method, options) || changed;

                foreach (var shape in diagram.GetShapes())
                {
                    changed = TrySetReleaseVersionEntity(shape, releaseBehaviour, method, options) || changed;
                    // An item with several shapes in these diagrams is visited once per shape.
                    changed = TrySetReleaseVersionEntity(shape.Item, releaseBehaviour, method, options) || changed;
                }
            }

            return changed;
        }

        /// <summary>
        /// Walks diagrams the same way as the association pass, but over diagram types that are
        /// release cycle types.
        /// </summary>
        private bool RunOnReleaseCycleDiagrams(ApplicationLayerStorage als, ReleaseCycleBehaviourBase releaseBehaviour, IMethod method, ConverterOptions options)
        {
            var changed = false;
            var releaseCycleDiagramTypes = als.Context.Method.DiagramTypes.Keys.Where(ReleaseCycleDiagramExtensions.IsReleaseCycleDiagramType);
            var allDiagrams = als.UseFindArgs().WithTypeStrings(releaseCycleDiagramTypes).AppendEntityType<IDiagram>().Execute().OfType<IDiagram>();

            foreach (var diagram in allDiagrams)
            {
                changed = TrySetReleaseVersionEntity(diagram, releaseBehaviour, method, options) || changed;

                foreach (var shape in diagram.GetShapes())
                {
                    changed = TrySetReleaseVersionEntity(shape, releaseBehaviour, method, options) || changed;
                    changed = TrySetReleaseVersionEntity(shape.Item, releaseBehaviour, method, options) || changed;
                }
            }

            return changed;
        }

        private bool TrySetReleaseVersionEntity(IEntity entity, ReleaseCycleBehaviourBase releaseBehaviour, IMethod method, ConverterOptions options)
        {
            if (entity.TrySetReleaseVersionEntity(releaseBehaviour, method))
            {
                // A change is logged with the entity's origin key and the new release version
                // entity's origin key. A null options object or event log skips only the logging,
                // not the change already made.
                options?.EventLog?.LogEvent(this, TraceEventType.Information, 0, "Change release version entity of {OriginKey} to {ReleaseVersionEntityOriginKey}.", entity.OriginKey, entity.ReleaseVersionEntity.OriginKey);
                return true;
            }

            return false;
        }
    }
}
