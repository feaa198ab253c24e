/*
 * Swaps version items shown in diagrams for their element containers and records the swap in the
 * workflow history. Run for one entity applies the type and state filters from the settings, then
 * passes the entity's diagrams to UpdateCoronaInDiagram. That method replaces each qualifying
 * shape's item and fills a shared map from each replaced item to its container's last released
 * version. When the map has entries and an event item type is set, SetReleaseCycleEventAttributes
 * fills a new history event from it. The storage-wide Run searches for matching entities and hands
 * them to the base class.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class UpdateReferencedCoronaToContainer : CustomOperationBase
    {
        private readonly IContext _context;
        private readonly HashSet<string> _coronaTypeStringFilter;
        private readonly HashSet<string> _entityStateFilter;
        private readonly HashSet<string> _entityTypeStringFilter;
        private readonly string _eventItemType;
        private readonly IMethod _method;
        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;
        private readonly string _stateAttribute;
        private readonly IUser _systemUser;

        public UpdateReferencedCoronaToContainer(IContext context, OperationSetting settings)
        {
            _context = context;
            // Each filter is a set split from its setting value, or null when the setting is
            // missing.
            _entityTypeStringFilter = settings.TryGetValue("TypeStringFilter", out var value) ? value.SplitValueToHashSet() : null;
            _coronaTypeStringFilter = settings.TryGetValue("CoronaTypeStringFilter", out value) ? value.SplitValueToHashSet() : null;
            _entityStateFilter = settings.TryGetValue("StateFilter", out value) ? value.SplitValueToHashSet() : null;
            _stateAttribute = settings.TryGetValue("StateAttribute", out value) ? 
                value.Value : 
                "AT_STATE_1";
            // Without an event item type, Run still changes diagrams but never writes a history
            // event.
            _eventItemType = settings.TryGetValue("EventItemType", out value) ? value.Value : null;

            _releaseBehaviour = _context.Behaviours.ReleaseBehaviour;
            _method = _context.Method;
            // The release behaviour, method and system user are fetched once here and reused for
            // every entity the operation runs on.
            _systemUser = _context.Storage.GetSystemUser();
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (entity == null || _entityTypeStringFilter.IsNotEmpty() && !_entityTypeStringFilter.Contains(entity?.Type))
            {
                return false;
            }

            // A null or empty state filter skips the state check. Otherwise, an entity with no
            // state value is rejected in the same way as one whose state is not listed.
            if (_entityStateFilter?.Count > 0)
            {
                var state = entity.GetAttributeValue<string>(_stateAttribute, CultureInfo.InvariantCulture);
                if (state == null || !_entityStateFilter.Contains(state))
                {
                    return false;
                }
            }

            var changedItems = new Dictionary<IItem, IItem>();
            var changed = false;
            // A diagram entity is processed together with its association diagram. The OR keeps
            // changed true when only the first pass replaced something.
            if (entity is IDiagram releasecycleDiagram)
            {
                changed = UpdateCoronaInDiagram(releasecycleDiagram, changedItems, options);
                if (releasecycleDiagram.TryGetAssociationDiagram(out var associationDiagram))
                {
                    changed = UpdateCoronaInDiagram(associationDiagram, changedItems, options) || changed;
                }
            }

            if (entity is IItem containerItem && containerItem.TryGetAssociationDiagram(out var diagram))
            {
                changed = UpdateCoronaInDiagram(diagram, changedItems, options);
            }

            // With nothing to report or no event type configured, the result is just whether any
            // shape was replaced.
            if (changedItems.IsEmpty() ||
                string.IsNullOrWhiteSpace(_eventItemType))
            {
                return changed;
            }

            // The event is appended only when at least one replaced item differs from its
            // container's last released version, and Run then reports true.
            _releaseBehaviour.AppendToWorkflowHistory(entity, _eventItemType,
                e => { SetReleaseCycleEventAttributes(e, changedItems); });
            return true;
        }

        /// <summary>
        /// The storage-wide run requires a type filter and searches only entities whose state
        /// equals one of the state filter values; without a state filter, every state is searched.
        /// </summary>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (_entityTypeStringFilter.IsEmpty())
            {
                return false;
            }

            // Entities are sorted by the state attribute. When a state filter exists, they are
            // limited to states equal to one of its values through an Or of equality filters.
            // ToList runs the whole search before base.Run receives the entities.
            return base.Run(storage.FindEntities(
                orderByTypes: StorageUtility.YieldThis(new OrderByAttribute(_stateAttribute, true, AttributeDataType.SelectionValue, true)),
                typeStringFilter: _entityTypeStringFilter,
                attributeFilter: _entityStateFilter == null ? null : new Or(_entityStateFilter.Select(f => new ViewAttributeFilter(_stateAttribute, f, ViewAttributeFilter.ViewAttributeFilterOperator.Equals))), culture: CultureInfo.InvariantCulture, lastVersionStrategy: LastVersionStrategy.DetectFromRole).ToList(),
                options);
        }

        /// <summary>
        /// Fills the history event with three things. The first is a localized name. The second is
        /// an HTML block with one line per changed item, showing the encoded name of the released
        /// item, the struck-out old version and the added new version. The third is the origin keys
        /// of the containers of the replaced items. For two changed items, ATX_CHANGES holds one
        /// div with two lines joined by a line break.
        /// </summary>
        private void SetReleaseCycleEventAttributes(IEntity eventEntity,
            Dictionary<IItem, IItem> changedItems)
        {
            eventEntity.SetAttributeValue("AT_NAME", c =>
                _context.GetStrings(c).Localize("ReleaseCycleDiagram.ChangedReferencesToContainers"));
            eventEntity.SetAttributeValue("ATX_CHANGES", c =>
                "<div class=\"edit-attributes-description\">" + string.Join("\r\n<br />\r\n",
                    changedItems.Select(e =>
                        WebUtility.HtmlEncode(e.Value.GetAttributeValue<string>("AT_NAME", c)) +
                        "&nbsp;" +
                        string.Format("<s class=\"edit-attributes-removed\">{0}</s>&nbsp;", _releaseBehaviour.GetVersion(e.Key)) +
                        string.Format("<span class=\"edit-attributes-added\">{0}</span>", _releaseBehaviour.GetVersion(e.Value)))) + "</div>");

            eventEntity.SetOriginKeys("ATX_CHANGED_RELATED",
                changedItems.Select(e => _releaseBehaviour.GetElementContainer(e.Key).OriginKey));
        }

        private bool UpdateCoronaInDiagram(IDiagram diagram,
            Dictionary<IItem, IItem> changedItems, ConverterOptions options)
        {
            var changed = false;
            // Structure-building shapes and items of kind CXN are left alone.
            foreach (var shape in diagram.GetShapes().Where(s  =>
                         !s.IsStructureBuilding() && s.Item.Kind != ItemKind.CXN))
            {
                var item = shape.Item;
                // With a null corona filter, the comparison yields null rather than false, so
                // every type passes. Only items that are version entities with an element
                // container go on.
                if (_coronaTypeStringFilter?.Contains(item.Type) == false ||
                    !_releaseBehaviour.IsVersionEntity(item) || !_releaseBehaviour.HasElementContainer(item))
                {
                    continue;
                }

                var container = _releaseBehaviour.GetElementContainer(item);
                if (container == null)
                {
                    LoggingUtility.LogWarning(options?.EventLog ?? ExternalServices.SystemEventLog, 0,
                        "Missing container entity for version entity '{OriginKey}' of type '{Type}'",
                        item.OriginKey, item.Type);
                    continue;
                }

                // ReplaceItem must return the container itself. Any other result means the swap
                // did not take, and the shape is skipped with a warning.
                if (!ReferenceEquals(shape.ReplaceItem(container, _method), container))
                {
                    LoggingUtility.LogWarning(options?.EventLog ?? ExternalServices.SystemEventLog, 0,
                        "The container '{OriginKey}' of type '{Type}' could not be used as the item for the shape '{ShapeOriginKey}'",
                        container.OriginKey, container.Type, shape.OriginKey);
                    continue;
                }

                // The shape now holds the container, so the diagram has changed, whether or not a
                // released version is there to report. An item already recorded through another
                // diagram is not compared again.
                changed = true;
                if (!changedItems.ContainsKey(item))
                {
                    // The container's last released version is looked up for the viewer role with
                    // the system user. If there is none, or it is not an item, the swap still
                    // counts but nothing is recorded for the event.
                    if (!(
                            _releaseBehaviour.GetLastVersionEntity(container, Role.Viewer, _systemUser, LastVersionStrategy.Released, false) is
                                IItem lastReleasedItem))
                    {
                        continue;
                    }

                    // Only a replaced item that differs from the released version is mapped. For
                    // example, version 2 shown while version 3 is released maps 2 to 3.
                    if (!item.Equals(lastReleasedItem))
                    {
                        changedItems.Add(item, lastReleasedItem);
                    }
                }
            }

            return changed;
        }
    }
}
