/*
 * Manages feedback entities. It works out which attribute names and state values to use, finds the
 * feedback items attached to a related item or diagram and the other way round, copies participant
 * users from a context entity onto a feedback, and moves a feedback between workflow states. The
 * constructor reads the attribute names, state values and participant mappings from
 * FeedbackBehaviourSetting once, with built-in defaults, and the other methods then read those
 * properties. Participant changes are written inside a TransactionScope, and after that scope
 * commits, the release behaviour's auto transitions run on the feedback. The state setters look up
 * the release cycle element type to learn which attribute holds an entity's state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
    /// <summary>
    /// Several methods here read the participant mappings through
    /// context.Behaviours.FeedbackBehaviour instead of through this instance, so the instance
    /// registered on the context decides which attributes they touch.
    /// </summary>
    public class FeedbackBehaviour : BehaviourBase
    {
        #region Constants and Fields

        /// <summary>
        /// These are the type names for the shape-level connection, the item-level connection, the
        /// feedback item and the feedback shape. They are mutable instance fields rather than
        /// constants, and InitializeSettings copies FeedbackItemType into ItemType when no ItemType
        /// setting exists.
        /// </summary>
        public string FeedbackConnectionShapeType = "ETX_HAS_FEEDBACK";
        public string FeedbackConnectionType = "CTX_HAS_FEEDBACK";
        public string FeedbackItemType = "OTX_FEEDBACK";
        public string FeedbackShapeType = "STX_FEEDBACK";
        public const string FEEDBACK_ACTION_CREATION_TYPE = "OTX_FEEDBACK_ACTION_CREATION_DIALOG_ENTITY";
        public const string FEEDBACK_ACTION_TYPE = "OTX_FEEDBACK_ACTION";
        /// <summary>
        /// GetRelatedEntityFromFeedback reads the origin key stored in this attribute first when it
        /// looks for the entity a feedback refers to.
        /// </summary>
        public const string FEEDBACK_RELATED_ENTITY_ATTRIBUTE = "ATX_RELATED_ENTITY";
        private const string FEEDBACK_ACTION_EDIT_TYPE = "OTX_FEEDBACK_ACTION_EDIT_DIALOG_ENTITY";

        /// <summary>
        /// Holds the three action entity types; IsFeedback treats these plus FeedbackItemType as
        /// feedback.
        /// </summary>
        public readonly string[] FEEDBACK_ACTION_TYPES = new[]
        {
            FEEDBACK_ACTION_TYPE,
            FEEDBACK_ACTION_CREATION_TYPE,
            FEEDBACK_ACTION_EDIT_TYPE
        };

        /// <summary>
        /// Taken from context.Behaviours.ReleaseBehaviour at construction; the state setters use it
        /// to find which attribute stores an entity's state.
        /// </summary>
        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;

        #endregion

        #region Constructors and Destructors

        public FeedbackBehaviour(IContext context, FeedbackBehaviourSetting settings)
            : base(context)
        {
            // Settings are applied before _releaseBehaviour is read. When settings or context is
            // null, InitializeSettings returns at once and every property below stays null,
            // including both mapping sets.
            InitializeSettings(settings, context);

            _releaseBehaviour = context.Behaviours.ReleaseBehaviour;
        }

        #endregion

        #region Properties

        /// <summary>
        /// InitializeSettings fills these attribute names from the settings or from defaults; they
        /// stay null if initialization was skipped.
        /// </summary>
        public string AttributeAssociateElement { get; private set; }

        public string AttributeDescription { get; protected set; }

        public string AttributeDesiredFeedbackDate { get; private set; }

        public string AttributeEnabled { get; private set; }

        public string AttributeFeedbackNote { get; private set; }

        public string AttributeQualityManager { get; private set; }

        public string AttributeRelatedEntityAuthor { get; private set; }

        public string AttributeResponsiblePerson { get; private set; }

        public string AttributeType { get; private set; }

        public string AttributeUrgency { get; private set; }

        public string ItemType { get; private set; }

        /// <summary>
        /// Uses the same pairing as ParticipantAttributesMapping, but SetParticipants copies these
        /// values even when they are null or blank, and they never cause the feedback to be
        /// connected.
        /// </summary>
        public HashSet<Tuple<string, string>> OptionalParticipantAttributesMapping { get; private set; }

        /// <summary>
        /// Each pair is (feedback attribute, context entity attribute). SetParticipants copies the
        /// value of Item2 to Item1 only when it is not blank, and any such copy also connects the
        /// feedback to the context item.
        /// </summary>
        public HashSet<Tuple<string, string>> ParticipantAttributesMapping { get; private set; }

        /// <summary>
        /// The state values come from settings, with AVTX_FEEDBACK_* defaults. Of the state
        /// setters, only SetStateDeclined writes its property; the other setters write fixed
        /// literal values.
        /// </summary>
        public string SettingKey { get; private set; }
        public string StateApproved { get; private set; }
        public string StateAssignedToQM { get; private set; }
        public string StateAssignedToResp { get; private set; }
        public string StateClosed { get; private set; }
        public string StateDeclined { get; private set; }
        public string StateDone { get; private set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Empties every feedback attribute named by Item1 in both mapping sets. It returns false
        /// without changing anything when context or feedback is null, and true otherwise.
        /// </summary>
        public bool ClearParticipants(IContext context, IItem feedback)
        {
            if (context == null)
            {
                return false;
            }

            if (feedback == null)
            {
                return false;
            }

            // Both clearing loops share one transaction, so all the cleared attributes are
            // committed together.
            using (var scope = new TransactionScope(context.Storage))
            {
                foreach (var attribute in context.Behaviours.FeedbackBehaviour.ParticipantAttributesMapping)
                {
                    // The null cast selects the Func<CultureInfo, object> overload; a bare null
                    // would also match the string overload used in SetParticipants.
                    feedback.SetAttributeValue(attribute.Item1, null as Func<CultureInfo, object>);
                }

                foreach (var item in context.Behaviours.FeedbackBehaviour.OptionalParticipantAttributesMapping)
                {
                    feedback.SetAttributeValue(item.Item1, null as Func<CultureInfo, object>);
                }

                scope.Commit();
            }

            // This runs only after the scope has committed, so the transitions are evaluated with
            // the participants already cleared.
            context.Behaviours.ReleaseBehaviour.ExecuteAutoTransitions(feedback);

            return true;
        }

        /// <summary>
        /// Clears the note by writing null to AttributeFeedbackNote; a null request is ignored.
        /// </summary>
        public void DeleteRequestNote(IEntity request)
        {
            if (request != null)
            {
                request.SetAttributeValue(AttributeFeedbackNote, null as Func<CultureInfo, object>);
            }
        }

        /// <summary>
        /// Deletes the feedback's connections of the configured types, both the drawn connection
        /// shapes and the item-level connection items. It uses the type names of the
        /// feedbackBehaviour argument, not those of this instance, and opens no transaction of its
        /// own.
        /// </summary>
        public void DetachFeedbackFromEntity(IContext context, IItem feedback, FeedbackBehaviour feedbackBehaviour)
        {
            var shapes = feedback.GetShapes();
            // Shapes that sit on release cycle diagrams are skipped, so their connections survive.
            foreach (var shape in shapes.Where(s => !s.Diagram.IsReleaseCycleDiagram()))
            {
                IEnumerable<IShape> srcConnections = shape.GetSourceShapes();
                foreach (var sourceShape in srcConnections)
                {
                    // Only neighbouring shapes of FeedbackConnectionShapeType are removed; every
                    // other shape stays.
                    if (sourceShape.Type != feedbackBehaviour.FeedbackConnectionShapeType)
                    {
                        continue;
                    }

                    // The connection's item is deleted first, then the connection shape itself,
                    // both by primary key.
                    context.Storage.Delete(sourceShape.Item.PrimaryKey);
                    context.Storage.Delete(sourceShape.PrimaryKey);
                }

                IEnumerable<IShape> destConnections = shape.GetTargetShapes();
                foreach (var destinationShape in destConnections)
                {
                    if (destinationShape.Type != feedbackBehaviour.FeedbackConnectionShapeType)
                    {
                        continue;
                    }

                    context.Storage.Delete(destinationShape.Item.PrimaryKey);
                    context.Storage.Delete(destinationShape.PrimaryKey);
                }
            }

            // Union drops items that appear both as target and as source, so this loop never
            // deletes the same connection item twice.
            var items = feedback.GetTargetItems().Union(feedback.GetSourceItems());
            foreach (var item in items.Where(c => c.Type == feedbackBehaviour.FeedbackConnectionType))
            {
                // The connection item's own shapes are deleted before the item itself.
                foreach (var itemShape in item.GetShapes())
                {
                    context.Storage.Delete(itemShape.PrimaryKey);
                }

                context.Storage.Delete(item.PrimaryKey);
            }
        }

        /// <summary>
        /// Returns relation tuples for the feedbacks attached to an item, or, for a diagram that
        /// has an association diagram, to that diagram's center shape. A null entity or any other
        /// kind of entity yields an empty list.
        /// </summary>
        public List<Tuple<RelationTypes, IItem, IItem>> GetFeedbacksAndConnectionEntitiesFromRelatedEntity(IEntity entity)
        {
            if (entity == null)
            {
                return new List<Tuple<RelationTypes, IItem, IItem>>();
            }

            // Items are searched at storage level by FeedbackItemType and FeedbackConnectionType.
            if (entity is IItem item)
            {
                return StorageUtility.GetConnectedItemTuples(item, new HashSet<string> { FeedbackItemType },
                    new HashSet<string> { FeedbackConnectionType });
            }

            // Diagrams are searched through their shapes, so the shape-level type names are used
            // instead.
            if (entity is IDiagram diagram && diagram.TryGetAssociationDiagram(out var associationDiagram))
            {
                return ShapeUtility.GetViaShapesConnectedItemTuples(associationDiagram.GetCenterShape(),
                    new HashSet<string> { FeedbackShapeType }, new HashSet<string> { FeedbackConnectionShapeType });
            }

            return new List<Tuple<RelationTypes, IItem, IItem>>();
        }

        /// <summary>
        /// Performs the same lookup as GetFeedbacksAndConnectionEntitiesFromRelatedEntity but
        /// returns only the feedback items; for a diagram, each connected feedback shape is mapped
        /// to its item.
        /// </summary>
        public IEnumerable<IItem> GetFeedbacksFromRelatedEntity(IEntity entity)
        {
            if (entity == null)
            {
                return Enumerable.Empty<IItem>();
            }

            if (entity is IItem item)
            {
                return StorageUtility.GetConnectedItems(item, FeedbackItemType, FeedbackConnectionType);
            }

            if (entity is IDiagram diagram && diagram.TryGetAssociationDiagram(out var associationDiagram))
            {
                return associationDiagram.GetCenterShape().GetConnectedShapes(FeedbackShapeType, FeedbackConnectionShapeType).Select(s => s.Item);
            }

            return Enumerable.Empty<IItem>();
        }

        /// <summary>
        /// Builds a map from each participant attribute name to the origin keys stored in it; the
        /// map is empty when context or feedback is null.
        /// </summary>
        public Dictionary<string, IEnumerable<string>> GetParticipants(IContext context, IEntity feedback)
        {
            var result = new Dictionary<string, IEnumerable<string>>();
            if (context == null || feedback == null)
            {
                return result;
            }

            foreach (var attributeType in context.Behaviours.FeedbackBehaviour.ParticipantAttributesMapping.Select(x => x.Item1))
            {
                var participants = RelatedEntitiesContext.GetOriginKeys(feedback, attributeType);
                // TryAdd keeps the first entry, so an attribute listed in both mapping sets keeps
                // its required-mapping keys. For example, if X is in both sets, the first loop
                // adds X and the second loop's TryAdd returns false.
                result.TryAdd(attributeType, participants);
            }

            foreach (var attributeType in context.Behaviours.FeedbackBehaviour.OptionalParticipantAttributesMapping.Select(x => x.Item1))
            {
                var participants = RelatedEntitiesContext.GetOriginKeys(feedback, attributeType);
                result.TryAdd(attributeType, participants);
            }

            return result;
        }

        /// <summary>
        /// The null check runs as soon as this is called, but GetUsers is an iterator, so the users
        /// are loaded only while the result is enumerated.
        /// </summary>
        public IEnumerable<IUser> GetQualityManagers(IEntity feedback)
        {
            if (feedback == null)
            {
                throw new ParameterException(nameof(feedback), "GetQualityManagers");
            }

            return GetUsers(feedback, AttributeQualityManager);
        }

        /// <summary>
        /// Returns the first user found in the author attribute, or null when that attribute holds
        /// no non-blank key.
        /// </summary>
        public IUser GetRelatedEntityAuthor(IEntity feedback)
        {
            if (feedback == null)
            {
                throw new ParameterException(nameof(feedback), "GetRelatedEntityAuthor");
            }

            return GetUser(feedback, AttributeRelatedEntityAuthor);
        }

        /// <summary>
        /// Finds the entity the feedback is about: first from the origin key in ATX_RELATED_ENTITY,
        /// and failing that from the graph lookup of the IItem overload. If the result is a
        /// container or nothing at all, it is then replaced by the entity named by the feedback's
        /// context key, provided that entity loads.
        /// </summary>
        public IEntity GetRelatedEntityFromFeedback(IContext context, IEntity feedback)
        {
            if (context == null)
            {
                throw new ParameterException(nameof(context), "GetRelatedEntityFromFeedback");
            }

            if (feedback == null)
            {
                throw new ParameterException(nameof(feedback), "GetRelatedEntityFromFeedback");
            }

            IEntity result;

            var relatedEntity = RelatedEntitiesContext.GetOriginKey(feedback, FEEDBACK_RELATED_ENTITY_ATTRIBUTE, CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(relatedEntity))
            {
                // When feedback is not an IItem, the cast yields null and the overload throws
                // ParameterException.
                result = GetRelatedEntityFromFeedback(feedback as IItem);
            }
            else
            {
                result = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, relatedEntity);
            }

            // Element containers and version containers are replaced only when the context-key
            // lookup finds an entity; when that lookup returns null, the container result or the
            // null result is kept.
            if (context.Behaviours.ReleaseBehaviour.IsElementContainer(result) ||
                context.Behaviours.ReleaseBehaviour.IsVersionContainer(result) ||
                result == null)
            {
                result = GetRelatedOriginEntityFromFeedback(feedback) ?? result;
            }

            return result;
        }

        /// <summary>
        /// Looks up the related entity through the feedback's drawings. When no shape of the
        /// feedback is on an association diagram, it returns the item connected through
        /// FeedbackConnectionType, passing null as the item type. Otherwise it returns the entity
        /// that owns the first such association diagram, or null.
        /// </summary>
        public IEntity GetRelatedEntityFromFeedback(IItem feedback)
        {
            if (feedback == null)
            {
                throw new ParameterException(nameof(feedback), "GetRelatedEntityFromFeedback");
            }

            // If several shapes are on association diagrams, only the first one is used.
            var assoDiagram = feedback.GetShapes()
                .Where(s => s.Diagram.IsAssociationDiagram())
                .FirstOrDefault();

            if (assoDiagram == null)
            {
                return StorageUtility.GetConnectedItem(feedback, null, FeedbackConnectionType);
            }

            if (assoDiagram.Diagram.TryGetEntityFromAssociationDiagram(out IEntity entity))
            {
                return entity;
            }

            return null;
        }

        /// <summary>
        /// Loads the entity named by the base-context-key attribute, or by base-key when
        /// base-context-key is null; a null feedback yields null.
        /// </summary>
        public IEntity GetRelatedOriginEntityFromFeedback(IEntity feedback)
        {
            if (feedback == null)
            {
                return null;
            }

            var contextKey = feedback.GetAttributeValue<string>("application/x-attribute.base-context-key") ?? feedback.GetAttributeValue<string>("application/x-attribute.base-key");

            var entity = StorageUtility.LoadByOriginKey<IEntity>(feedback.Storage, contextKey);

            return entity;
        }

        /// <summary>
        /// Reads the note from AttributeFeedbackNote; a null request yields null.
        /// </summary>
        public string GetRequestNote(IEntity request)
        {
            if (request == null)
            {
                return null;
            }

            return request.GetAttributeValue<string>(AttributeFeedbackNote);
        }

        public IUser GetResponsiblePerson(IEntity feedback)
        {
            if (feedback == null)
            {
                throw new ParameterException(nameof(feedback), "GetResponsiblePerson");
            }

            return GetUser(feedback, AttributeResponsiblePerson);
        }

        /// <summary>
        /// Compares entity.Type against the feedback item type and all three action types; a null
        /// entity is not feedback.
        /// </summary>
        public bool IsFeedback(IEntity entity)
        {
            if (entity == null)
            {
                return false;
            }

            return FEEDBACK_ACTION_TYPES.Union(FeedbackItemType.YieldThis()).Contains(entity.Type);
        }

        /// <summary>
        /// Resolves the item a feedback should attach to: a shape gives its item, an item gives
        /// itself, and a diagram gives its linked object item. The diagram output is set only in
        /// the diagram case. It returns true only when an item was found, so a diagram with no
        /// linked item or a shape whose Item is null fails.
        /// </summary>
        public bool IsValidContextEntity(IEntity entity, out IDiagram diagram, out IItem item)
        {
            item = null;
            diagram = null;

            if (entity == null)
            {
                return false;
            }

            if (entity is IShape shape)
            {
                item = shape.Item;
            }
            else
            {
                if (entity is IItem itm)
                {
                    item = itm;
                }
                else
                {
                    if (entity is IDiagram dgrm)
                    {
                        var itemInDiagram = dgrm.GetLinkedObjectItem();
                        if (itemInDiagram != null)
                        {
                            item = itemInDiagram;
                            diagram = dgrm;
                        }
                    }
                }
            }

            return item != null;
        }

        /// <summary>
        /// A proxy is valid when its naming attribute and AttributeDescription are both non-null;
        /// only null is checked, so empty strings pass.
        /// </summary>
        public bool IsValidFeedback(ProxyBase proxy)
        {
            if (proxy == null)
            {
                return false;
            }

            // The naming attribute comes from the primary entity type, or is AT_NAME when there is
            // no type or the type gives no name.
            var descriptorAttributeName = proxy.PrimaryEntityType?.GetNamingAttributeTypeName() ?? "AT_NAME";

            if (proxy.GetAttributeValue(descriptorAttributeName) == null)
            {
                return false;
            }

            if (proxy.GetAttributeValue(AttributeDescription) == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies participants from a context entity onto the feedback and connects the two. It
        /// returns false for any null argument, when the FeedbackManagementUseCloudServices feature
        /// is active, or when entity resolves to no item.
        /// </summary>
        public bool SetParticipants(IContext context, IItem feedback, IEntity entity)
        {
            if (context == null)
            {
                return false;
            }

            if (feedback == null)
            {
                return false;
            }

            if (entity == null)
            {
                return false;
            }

            if (context.ActivatedFeatures.Contains("FeedbackManagementUseCloudServices"))
            {
                return false;
            }

            if (!IsValidContextEntity(entity, out var diagram, out var item))
            {
                return false;
            }

            // Auto transitions are suspended while the attributes change one by one; they run once
            // at the end, after the commit.
            using (var scope = new TransactionScope(context.Storage))
            using (new SuspendAutoTransitionsScope(feedback))
            {
                // Keyed by feedback attribute; it serves only to tell whether any required
                // participant was copied.
                var newParticipants = new SortedDictionary<string, string>();
                foreach (var attribute in context.Behaviours.FeedbackBehaviour.ParticipantAttributesMapping)
                {
                    // For example, with the mapping (A, B), if the entity's B holds u1, the
                    // feedback's A is set to u1 and the feedback is later connected to the item; a
                    // blank B leaves A unchanged.
                    var participant = entity.GetAttributeValue<string>(attribute.Item2);
                    if (!string.IsNullOrWhiteSpace(participant))
                    {
                        newParticipants[attribute.Item1] = participant;
                        feedback.SetAttributeValue(attribute.Item1, participant);
                    }
                }

                // The connection is made only when at least one required participant was copied.
                // If Connect fails, the method returns before Commit and skips the auto
                // transitions.
                if (newParticipants.IsNotEmpty() && !feedback.Connect(item))
                {
                    return false;
                }

                foreach (var attribute in context.Behaviours.FeedbackBehaviour.OptionalParticipantAttributesMapping)
                {
                    // Optional values are written even when they are null or blank, overwriting
                    // whatever the feedback held before.
                    feedback.SetAttributeValue(attribute.Item1, entity.GetAttributeValue<string>(attribute.Item2));
                }

                scope.Commit();
            }

            context.Behaviours.ReleaseBehaviour.ExecuteAutoTransitions(feedback);

            return true;
        }

        /// <summary>
        /// In one transaction, writes the approved literal to the state attribute named by the
        /// entity's release cycle configuration, sets is-not-deletable to false and sets
        /// readonly-context to ReadOnlyContext.All.
        /// </summary>
        public void SetStateApproved(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "SetStateApproved");
            }

            ReleaseCycleElementType config = _releaseBehaviour.GetReleaseCycleElementType(entity);

            using (var scope = new TransactionScope(entity.Storage))
            {
                entity.SetAttributeValue(config.StateAttribute, "AVTX_FEEDBACK_APPROVED");
                entity.SetAttributeValue("application/x-attribute.is-not-deletable", false);
                entity.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);
                scope.Commit();
            }
        }

        /// <summary>
        /// Changes only the state attribute; the deletable flag and the read-only context are left
        /// as they were.
        /// </summary>
        public void SetStateAssignedToResp(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "SetStateAssignedToResp");
            }

            ReleaseCycleElementType config = _releaseBehaviour.GetReleaseCycleElementType(entity);

            using (var scope = new TransactionScope(entity.Storage))
            {
                entity.SetAttributeValue(config.StateAttribute, "AVTX_FEEDBACK_ASSIGNED_TO_RESP");
                scope.Commit();
            }
        }

        /// <summary>
        /// Like approved and done, the closed state also sets is-not-deletable to false and
        /// readonly-context to ReadOnlyContext.All.
        /// </summary>
        public void SetStateClosed(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "SetStateClosed");
            }

            ReleaseCycleElementType config = _releaseBehaviour.GetReleaseCycleElementType(entity);

            using (var scope = new TransactionScope(entity.Storage))
            {
                entity.SetAttributeValue(config.StateAttribute, "AVTX_FEEDBACK_CLOSED");
                entity.SetAttributeValue("application/x-attribute.is-not-deletable", false);
                entity.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);
                scope.Commit();
            }
        }

        /// <summary>
        /// Unlike the other setters, this writes the configured StateDeclined value, and it changes
        /// only the state attribute.
        /// </summary>
        public void SetStateDeclined(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "SetStateDeclined");
            }

            ReleaseCycleElementType config = _releaseBehaviour.GetReleaseCycleElementType(entity);

            using (var scope = new TransactionScope(entity.Storage))
            {
                entity.SetAttributeValue(config.StateAttribute, StateDeclined);
                scope.Commit();
            }
        }

        public void SetStateDone(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "SetStateDone");
            }

            ReleaseCycleElementType config = _releaseBehaviour.GetReleaseCycleElementType(entity);

            using (var scope = new TransactionScope(entity.Storage))
            {
                entity.SetAttributeValue(config.StateAttribute, "AVTX_FEEDBACK_DONE");
                entity.SetAttributeValue("application/x-attribute.is-not-deletable", false);
                entity.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);
                scope.Commit();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the first user from GetUsers, or null when there is none.
        /// </summary>
        private IUser GetUser(IEntity feedback, string attribute)
        {
            return GetUsers(feedback, attribute).FirstOrDefault();
        }

        /// <summary>
        /// Deferred iterator: the origin keys are read on first enumeration, blank keys are
        /// skipped, and each remaining key is loaded from the feedback's own storage.
        /// </summary>
        private IEnumerable<IUser> GetUsers(IEntity feedback, string attribute)
        {
            var participants = RelatedEntitiesContext.GetOriginKeys(feedback, attribute);
            foreach (var participant in participants)
            {
                if (string.IsNullOrWhiteSpace(participant))
                {
                    continue;
                }

                yield return StorageUtility.LoadByOriginKey<IUser>(feedback.Storage, participant);
            }
        }

        /// <summary>
        /// Each value comes from the setting with the matching key when that setting is present,
        /// and from the default shown otherwise; a null settings or context skips all of it.
        /// </summary>
        private void InitializeSettings(FeedbackBehaviourSetting settings, IContext context)
        {
            if (settings == null)
            {
                return;
            }

            if (context == null)
            {
                return;
            }
            if (settings.TryGetValue("DescriptionAttribute", out var setting))
            {
                AttributeDescription = setting.Value;
            }
            else
            {
                AttributeDescription = "ATX_FEEDBACK_DESC";
            }

            if (settings.TryGetValue("DesiredFeedbackDateAttribute", out setting))
            {
                AttributeDesiredFeedbackDate = setting.Value;
            }
            else
            {
                AttributeDesiredFeedbackDate = "ATX_DESIRED_FEEDBACK_DATE";
            }

            if (settings.TryGetValue("ItemType", out setting))
            {
                ItemType = setting.Value;
            }
            else
            {
                // Takes the value the FeedbackItemType field holds at construction time.
                ItemType = FeedbackItemType;
            }

            if (settings.TryGetValue("EnabledAttribute", out setting))
            {
                AttributeEnabled = setting.Value;
            }
            else
            {
                AttributeEnabled = "ATX_FEEDBACK_ENABLED";
            }

            if (settings.TryGetValue("SettingKey", out setting))
            {
                SettingKey = setting.Value;
            }
            else
            {
                // Used as the fixed default key when the settings provide none.
                SettingKey = "5D23934F-E463-44A7-9EEA-4B10D58A368E";
            }

            if (settings.TryGetValue("TypeAttribute", out setting))
            {
                AttributeType = setting.Value;
            }
            else
            {
                AttributeType = "ATX_FEEDBACK_TYPE";
            }

            if (settings.TryGetValue("UrgencyAttribute", out setting))
            {
                AttributeUrgency = setting.Value;
            }
            else
            {
                AttributeUrgency = "ATX_FEEDBACK_URGENCY";
            }

            if (settings.TryGetValue("QualityManagerAttribute", out setting))
            {
                AttributeQualityManager = setting.Value;
            }
            else
            {
                AttributeQualityManager = "ATX_QUALITY_MANAGER";
            }

            if (settings.TryGetValue("ResponsiblePersonAttribute", out setting))
            {
                AttributeResponsiblePerson = setting.Value;
            }
            else
            {
                AttributeResponsiblePerson = "AT_PERS_RESP";
            }

            if (settings.TryGetValue("AssociateElementAttribute", out setting))
            {
                AttributeAssociateElement = setting.Value;
            }
            else
            {
                AttributeAssociateElement = "ATX_ASSOCIATE_TO_ELEMENT";
            }

            if (settings.TryGetValue("RelatedEntityAuthor", out setting))
            {
                AttributeRelatedEntityAuthor = setting.Value;
            }
            else
            {
                AttributeRelatedEntityAuthor = "ATX_ASSIGNED_TO";
            }

            if (settings.TryGetValue("FeedbackNoteAttribute", out setting))
            {
                AttributeFeedbackNote = setting.Value;
            }
            else
            {
                AttributeFeedbackNote = "ATX_FEEDBACK_NOTE";
            }

            if (settings.TryGetValue("ParticipantAttributesMapping", out setting))
            {
                // The setting text is parsed into (feedback attribute, source attribute) pairs.
                // Without the setting the set is empty, so ClearParticipants clears nothing from
                // it and SetParticipants never connects.
                ParticipantAttributesMapping = setting.SplitValueToHashSetOfTuple();
            }
            else
            {
                ParticipantAttributesMapping = new HashSet<Tuple<string, string>>();
            }

            if (settings.TryGetValue("OptionalParticipantAttributesMapping", out setting))
            {
                OptionalParticipantAttributesMapping = setting.SplitValueToHashSetOfTuple();
            }
            else
            {
                OptionalParticipantAttributesMapping = new HashSet<Tuple<string, string>>();
            }

            if (settings.TryGetValue("StateAssignedToQM", out setting))
            {
                StateAssignedToQM = setting.Value;
            }
            else
            {
                StateAssignedToQM = "AVTX_FEEDBACK_ASSIGNED_TO_QM";
            }

            if (settings.TryGetValue("StateAssignedToResp", out setting))
            {
                StateAssignedToResp = setting.Value;
            }
            else
            {
                StateAssignedToResp = "AVTX_FEEDBACK_ASSIGNED_TO_RESP";
            }

            if (settings.TryGetValue("StateApproved", out setting))
            {
                StateApproved = setting.Value;
            }
            else
            {
                StateApproved = "AVTX_FEEDBACK_APPROVED";
            }

            if (settings.TryGetValue("StateClosed", out setting))
            {
                StateClosed = setting.Value;
            }
            else
            {
                StateClosed = "AVTX_FEEDBACK_CLOSED";
            }

            if (settings.TryGetValue("StateDone", out setting))
            {
                StateDone = setting.Value;
            }
            else
            {
                StateDone = "AVTX_FEEDBACK_DONE";
            }

            if (settings.TryGetValue("StateDeclined", out setting))
            {
                StateDeclined = setting.Value;
            }
            else
            {
                StateDeclined = "AVTX_FEEDBACK_DECLINED";
            }
        }

        #endregion
    }
}
