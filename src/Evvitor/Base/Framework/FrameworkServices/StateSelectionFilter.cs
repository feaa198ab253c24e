/*
 * Restricts the states offered for a release-cycle state attribute. Both methods take the context
 * from the entity's storage or, failing that, from the current context service, and use its
 * release behaviour; without one they return the base selection unchanged. CompleteSelection
 * builds the full state list from the element type's non-manual transitions. FilterSelection
 * narrows an existing list to the current state plus the states the current user may move to.
 * Dialog proxy entities are resolved to their base entity first.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class StateSelectionFilter : IAttributeSelectionFilter
    {
        public bool IsNullable => false;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            // get context
            IContext context = (entity?.Storage as ApplicationLayerStorage)?.Context ?? ServiceLocator.Current.GetService<IContextService>()?.Current;

            ReleaseCycleBehaviourBase releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;

            string entityTypeName = entityType.Name;

            // The base entity's type is used for the release-cycle lookup only when the entity
            // really is of this proxy type.
            if (entityType is IItemType itemType && itemType.DefaultKind == ItemKind.DialogProxy && entity != null && entity.Type == entityType.Key)
            {
                //get base type in case of a proxy item
                entityTypeName = entity.GetBaseEntities(new[] { "application/x-attribute.base-key" }).Type;
            }

            if (releaseBehaviour == null || !releaseBehaviour.TryGetReleaseCycleElementType(entityTypeName, out ReleaseCycleElementType releaseType))
            {
                return baseDictionary;
            }

            // States come from both ends of every non-manual transition, in transition order,
            // without duplicates; e.g. automatic Draft→Review plus manual Review→Released gives
            // Draft and Review.
            var filteredKeys = releaseType.OrderedTransitions
                .Select(t => releaseBehaviour.Transitions[t.Key])
                .Where(t => t.ExecutionMode != ReleaseCycleTransitionExecutionMode.Manual)
                .SelectMany(t => StorageUtility.Yield(t.SourceState, t.TargetState))
                .Distinct();

            // Each key is mapped to a method value type and re-keyed by Name, so two states
            // sharing a Name would make ToDictionary throw.
            return filteredKeys
                .Select(s=>context.Method.ValueTypes[s])
                .ToDictionary(s=>s.Name)
                .AsReadOnly();
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            // get context
            IContext context = (entity?.Storage as ApplicationLayerStorage)?.Context ?? ServiceLocator.Current.GetService<IContextService>()?.Current;

            ReleaseCycleBehaviourBase releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;
            if (entity == null || releaseBehaviour == null)
            {
                return baseSelection;
            }

            if (entity is IItem item && item.Kind == ItemKind.DialogProxy)
            {
                entity = entity.GetBaseEntities(new[] { "application/x-attribute.base-key" });
            }

            // Covers the proxy case where GetBaseEntities yields no entity.
            if (entity == null)
            {
                return baseSelection;
            }

            // These argument checks run only after the null entity and missing behaviour cases
            // have already returned.
            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ParameterException(nameof(type), nameof(FilterSelection));
            }

            if (baseSelection == null)
            {
                throw new ParameterException(nameof(baseSelection), nameof(FilterSelection));
            }

            // get current user
            var user = releaseBehaviour.GetCurrentUser();

            // filter for no click edit transitions
            var transitions = releaseBehaviour.GetUserTransitions(entity, user);

            // get the selected state alaways

            var removedStates=new HashSet<string>(baseSelection.Select(s => s.Name));
            // Every state in the base selection starts out removed, and then the current state and
            // each transition target are kept. E.g. base Draft, Review, Released with current
            // Draft and one transition to Review drops only Released.
            var state = entity.GetAttributeValue<string>(type);
            removedStates.Remove(state);
            foreach (var transition in transitions)
            {
                removedStates.Remove(transition.TargetState);
            }
            
            // The result is a lazy filter over baseSelection and is evaluated only when
            // enumerated.
            return baseSelection.Where(s => !removedStates.Contains(s.Name));
        }
    }
}
