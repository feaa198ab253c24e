/*
 * For a released version entity, finds the diagrams that show its element container and appends a
 * history event about the new version to each older version entity among them (or the entity
 * owning an association diagram). It then groups those entities by the users named in the
 * recipient attributes and, when mailing is enabled, sends each user one mail. The storage-wide
 * run selects every released version of release-cycle types with element containers and hands that
 * list to the base class run. Each event stores the new version's origin key and state. Run reads
 * these back to skip entities already told about this version in this state, so repeated runs do
 * not add the same event twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// For a released version, adds a history event to older diagrams that show its element and
    /// notifies users named in configured attributes.
    /// </summary>
    public class UpdateReferencingReleaseCycleDiagrams : CustomOperationBase
    {
        private readonly IContext _context;
        private readonly string _eventItemType;
        private readonly string _mailSettingsOriginKey;
        /// <summary>
        /// Names of attributes on the affected entities that hold user origin keys; when unset the
        /// set is empty and no user is collected.
        /// </summary>
        private readonly IEnumerable<string> _recipientAttributes;
        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;
        /// <summary>
        /// State names tested with IsInState; an entity qualifies when it is in any one of them.
        /// </summary>
        private readonly IEnumerable<string> _relevantStates;
        private readonly bool _sendMail;

        /// <summary>
        /// Reads all settings once; the release behaviour is cached from the context for use in
        /// every run.
        /// </summary>
        public UpdateReferencingReleaseCycleDiagrams(IContext context, OperationSetting setting)
        {
            _context = context;
            // Mail is sent only when the setting exists and converts to true.
            _sendMail = setting.TryGetValue("SendMail", out var sendMailValue) && sendMailValue.ValueToBool();
            _mailSettingsOriginKey = setting.TryGetValue("MailSettingOriginKey", out var mailSettingOriginKeyValue)
                ? mailSettingOriginKeyValue.Value
                : null;
            _recipientAttributes = setting.TryGetValue("RecipientAttributes", out var recipientAttributesValue)
                ? recipientAttributesValue.SplitValueToHashSet()
                : Enumerable.Empty<string>();
            // With no relevant states configured, the state check below never passes and no
            // diagrams are processed.
            _relevantStates = setting.TryGetValue("RelevantStates", out var relevantStatesValue)
                ? relevantStatesValue.SplitValueToHashSet()
                : Enumerable.Empty<string>();
            _eventItemType = setting.TryGetValue("EventItemType", out var eventItemTypeValue)
                ? eventItemTypeValue.Value
                : null;

            _releaseBehaviour = _context.Behaviours.ReleaseBehaviour;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (entity == null)
            {
                return false;
            }

            if (!_releaseBehaviour.IsVersionEntity(entity))
            {
                return false;
            }

            // Diagrams are reached through the shapes of the element container, not of the version
            // itself. A candidate is kept only if it is a version, is in a relevant state, was
            // released earlier by ATX_REL_ON, and its release-cycle diagram has no event shape of
            // the configured type already pointing at this entity with its current state.
            var releaseCycleElement = _releaseBehaviour.GetElementContainer(entity);
            if (releaseCycleElement == null)
            {
                return false;
            }

            // Interface shapes are kept even though they build structure; each diagram is taken
            // once by origin key.
            var releaseCycleDiagrams = releaseCycleElement.GetShapes()
                .Where(s => !s.IsStructureBuilding() || s.IsInterfaceShape()).Select(s => s.Diagram)
                .DistinctBy(d => d.OriginKey);
            // Association diagrams are replaced by the entity they belong to, which may be missing
            // and is dropped.
            var entities = releaseCycleDiagrams.Select(d =>
                    d.IsAssociationDiagram() && d.TryGetEntityFromAssociationDiagram(out var containerinterfaceitem)
                        ? containerinterfaceitem
                        : d)
                .ExcludeNullValues().Where(e =>
                    _releaseBehaviour.IsVersionEntity(e) &&
                    _relevantStates.Any(s => _releaseBehaviour.IsInState(e, s)) &&
                    e.GetAttributeValue<DateTime>("ATX_REL_ON") <
                    entity.GetAttributeValue<DateTime>("ATX_REL_ON") &&
                    (!e.TryGetReleaseCycleDiagram(out var diagram) ||
                     !diagram.GetShapes().Any(s =>
                         s.Item.Type == _eventItemType && entity.OriginKey.Equals(
                             RelatedEntitiesContext.GetOriginKey(s.Item, "ATX_CHANGED_RELATED")) &&
                         s.Item.GetAttributeValue<string>("application/x-attribute.changed-related-state")
                             .Equals(_releaseBehaviour.GetCurrentState(entity))))).ToList();

            // Every entity that passed the filter gets its own history event whose attributes
            // describe the new version.
            IItem lastEventEntity = null;
            foreach (var e in entities)
            {
                // The last non-null event is kept, but it is not read afterwards.
                lastEventEntity = _releaseBehaviour.AppendToWorkflowHistory(e, _eventItemType,
                    eventEntity => { SetReleaseCycleEventAttributes(eventEntity, entity); }) ??
                                  lastEventEntity;
            }

            // Groups affected entities per user so each user gets one mail covering all of them.
            var users = new Dictionary<IUser, HashSet<IEntity>>();
            // Users are collected only from the filtered entities, so an entity skipped by the
            // duplicate check triggers no mail either.
            foreach (var recipientAttribute in _recipientAttributes)
            {
                foreach (var changedEntity in entities)
                {
                    foreach (var originKey in changedEntity.GetOriginKeys(recipientAttribute))
                    {
                        // Unknown origin keys are ignored.
                        var user = _context.Storage.LoadByOriginKey<IUser>(originKey);
                        if (user == null)
                        {
                            continue;
                        }

                        // An entity reached through several recipient attributes goes into the
                        // same per-user set, so repeated additions of an equal entity collapse
                        // into one.
                        users.GetOrAdd(user, _ => new HashSet<IEntity>()).Add(changedEntity);
                    }
                }
            }

            // Users are collected even when mailing is off; the grouping is then simply unused.
            if (_sendMail)
            {
                // Proxy and template are created only when mailing is on.
                var proxy = ProxyBase.Get(_context, entity);
                var emailBehaviour = _context.Behaviours.EmailBehaviour;
                // The template comes from the configured mail setting origin key, which stays null
                // when that setting is absent.
                var template = emailBehaviour.GetTemplate(_mailSettingsOriginKey);
                foreach (var userChanges in users)
                {
                    // The mail is addressed by the user's origin key, and the placeholders are
                    // built for that user so link kinds match their role.
                    emailBehaviour.PrepareAndSendEmail(proxy, template, GetAdditionalTextReplacements(
                        userChanges.Key, entity, userChanges.Value), userChanges.Key.OriginKey);
                }
            }

            // Success is reported once the entity is a version with a container, even if no
            // diagram qualified and no event was appended.
            return true;
        }

        /// <summary>
        /// Processes every released version of release-cycle types that have element containers.
        /// </summary>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Uses the fixed AT_STATE_1 attribute and the behaviour's released state, ordered by
            // that attribute. The type filter takes, for each release-cycle type with an element
            // container, its version type.
            var entityToProcess = storage
                .FindEntities(
                    orderByTypes: StorageUtility.YieldThis(new OrderByAttribute("AT_STATE_1", true,
                        AttributeDataType.SelectionValue, true)), typeStringFilter: _releaseBehaviour.Types.Values
                        .Where(t => t.HasElementContainerType)
                        .Select(t => t.VersionType),
                    attributeFilter: new ViewAttributeFilter("AT_STATE_1",
                        _releaseBehaviour.StateReleased, ViewAttributeFilter.ViewAttributeFilterOperator.Equals)).ToList();
            return base.Run(entityToProcess, options);
        }

        /// <summary>
        /// Supplies mail placeholders: a list of links to the affected entities, and a link to the
        /// released element, with editors getting editor links and others viewer links.
        /// </summary>
        private IDictionary<string, Func<CultureInfo, string>>
            GetAdditionalTextReplacements(IUser user, IEntity entity, HashSet<IEntity> changedEntities)
        {
            // Both values are functions of the culture, so names are localized when the mail is
            // rendered. The facet name passed to the link helper is null when no facet is
            // determined.
            return new Dictionary<string, Func<CultureInfo, string>>
            {
                {
                    "RELATEDELEMENTS",
                    c => string.Join(Environment.NewLine, changedEntities.Select(e =>
                        "<a href=\"" + PermaLinkUtility.GetOrCreatePermaLink(_context, e,
                            user.IsInRole(Role.Editor) ? "editor" : "viewer", "Index",
                            _context.Rules.DetermineFacet(e)?.Type.Name, null) + "\">" +
                        WebUtility.HtmlEncode(e.GetAttributeValue<string>("AT_NAME",
                            c)) +
                        "</a> (" + WebUtility.HtmlEncode(_context.Method.FindEntityType(e)?.GetLocalizedDisplayName(_context.Storage, c)) +
                        ")"))
                },
                {
                    "[Link:Process]",
                    _ => PermaLinkUtility.GetOrCreatePermaLink(_context, entity, user.IsInRole(Role.Editor) ? "editor" : "viewer",
                        "Index", _context.Rules.DetermineFacet(entity)?.Type.Name, null)
                }
            };
        }

        /// <summary>
        /// Fills the event's name, change description, related origin key and related state from
        /// the new version entity.
        /// </summary>
        private void SetReleaseCycleEventAttributes(IEntity eventEntity, IEntity newVersionEntity)
        {
            // The state is read once here so that the name and the stored state agree.
            var state = _releaseBehaviour.GetCurrentState(newVersionEntity);

            // The localized text is looked up by a key ending in the state name, and the entity
            // name is appended to it directly with no separator.
            eventEntity.SetAttributeValue("AT_NAME", c =>
                _context.GetStrings(c).Localize($"ReleaseCycleDiagram.EventRelated.{state}") +
                newVersionEntity.GetAttributeValue<string>("AT_NAME", c));
            // The previous version is derived rather than loaded: for version 3.2 the struck-out
            // text is 2.2 followed by the added 3.2. When Major is 1 or less, only the added
            // version is shown.
            var version = _releaseBehaviour.GetVersion(newVersionEntity);
            eventEntity.SetAttributeValue("ATX_CHANGES", c =>
                "<div class=\"edit-attributes-description\">" +
                WebUtility.HtmlEncode(newVersionEntity.GetAttributeValue<string>("AT_NAME", c)) +
                (version.Major > 1
                    ? string.Format("&nbsp;<s class=\"edit-attributes-removed\">{0}.{1}</s>", version.Major - 1, version.Minor)
                    : string.Empty) +
                string.Format("&nbsp;<span class=\"edit-attributes-added\">{0}</span>", version) +
                "</div>");

            // This single origin key is what Run reads from existing event items through
            // ATX_CHANGED_RELATED to recognize an earlier notification.
            eventEntity.SetOriginKeys("ATX_CHANGED_RELATED", newVersionEntity.OriginKey.YieldThis());
            // The state stored here is what the duplicate check in Run compares against.
            eventEntity.SetAttributeValue("application/x-attribute.changed-related-state", state);
        }
    }
}
