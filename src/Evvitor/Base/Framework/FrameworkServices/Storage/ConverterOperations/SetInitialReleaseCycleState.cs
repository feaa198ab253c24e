/*
 * Puts version entities into the initial state of their release cycle. This works either for one
 * entity or for all items and diagrams of a storage whose type is a version type of the release
 * behaviour. An entity is changed when its state differs from the initial state and either the
 * "Override" setting is on, which is the default, or the entity has no state yet. The write goes
 * to the origin entity behind an EntityProxy, and each Run reports whether anything was written.
 */
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class SetInitialReleaseCycleState : CustomOperationBase
    {
        private readonly bool _override;

        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;

        public SetInitialReleaseCycleState(IContext context, OperationSetting settings)
            : base()
        {
            _releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;

            // A missing "Override" key means true, so any differing state is replaced. With false,
            // only entities that have no state yet are set.
            _override = settings.TryGetValue("Override", out KeyValueSetting setting) ? setting.ValueToBool() : true;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // Without a release behaviour, the per-entity Run writes the fixed state attribute and
            // value below and reports a change, whereas the storage Run returns false.
            if (_releaseBehaviour == null)
            {
                entity.SetAttributeValue("AT_STATE_1", "AVT_IN_PROC");

                return true;
            }

            var releaseCycleElementType = _releaseBehaviour.GetReleaseCycleElementType(entity);
            if (releaseCycleElementType == null)
            {
                return false;
            }

            var stateValue = entity.GetAttributeValue<string>(releaseCycleElementType.StateAttribute, CultureInfo.InvariantCulture);

            // For initial state X: a stored state Y is replaced when override is on and kept when
            // it is off, a null state is replaced either way, and a stored X is never rewritten.
            if (releaseCycleElementType.IsVersionEntity(entity)
                && releaseCycleElementType.InitialState != stateValue && (_override || stateValue == null))
            {
                // When the entity is an EntityProxy the write goes to its OriginEntity, otherwise
                // to the entity itself.
                var actualEntity = (entity as EntityProxy)?.OriginEntity ?? entity;
                actualEntity.SetAttributeValue(releaseCycleElementType.StateAttribute, CultureInfo.InvariantCulture, releaseCycleElementType.InitialState);

                return true;
            }

            return false;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (_releaseBehaviour == null)
            {
                return false;
            }

            // Only the version types of the release behaviour's cycle types are searched.
            var types = _releaseBehaviour.Types.Select(t => t.Value.VersionType);
            var entities = storage.FindEntities<IItem, IDiagram>(typeStringFilter: types);
            // Grouping by type lets the release cycle element type be looked up once per type
            // rather than per entity. A type without an element type is skipped.
            var entitiesPerType = entities.GroupBy((e) => e.Type);

            var result = false;
            foreach (var group in entitiesPerType)
            {
                var releaseCycleElementType = _releaseBehaviour.GetReleaseCycleElementType(group.Key);
                if (releaseCycleElementType == null)
                {
                    continue;
                }

                foreach (var entity in group)
                {
                    var stateValue = entity.GetAttributeValue<string>(releaseCycleElementType.StateAttribute, CultureInfo.InvariantCulture);

                    // Same rule as in the per-entity Run; result becomes true on the first write
                    // and stays true.
                    if (releaseCycleElementType.IsVersionEntity(entity)
                        && releaseCycleElementType.InitialState != stateValue && (_override || stateValue == null))
                    {
                        var actualEntity = (entity as EntityProxy)?.OriginEntity ?? entity;
                        actualEntity.SetAttributeValue(releaseCycleElementType.StateAttribute, CultureInfo.InvariantCulture, releaseCycleElementType.InitialState);

                        result = true;
                    }
                }
            }

            return result;
        }
    }
}
