/*
 * Defines the configurable base of a related context: an XML-serialized node that holds filters,
 * dialog views, link attributes, event handlers and nested items, and at run time reads, checks
 * and changes the items related to a context proxy. Reads go through Get, which takes the
 * subclass's GetInternal result, passes it through the data source of the token from
 * CreateRelatedContextToken, and keeps only proxies the user may show. Add and Remove open a
 * transaction on the context storage, delegate to the overridable OnAdd or OnRemove, notify the
 * configured event handlers in list order and commit. AddNew finds or creates an item by title and
 * then links it through Add. CanAdd, CanRemove and IsReadOnly combine configuration flags, the
 * data source's read-only state, privileges and MaxOccurrence, while subclasses supply
 * GetInternal, IsReadOnlyInternal, IsEmpty and CanAddNew.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Evvitor.Base;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Base class for any related context (e.g. a <see cref="Evvitor.Base.Framework.FrameworkServices.Configuration.RelatedContext"/>,
    /// or a <see cref="Evvitor.Base.Framework.FrameworkServices.Configuration.StaticText"/>). This class is used in
    /// the configuration files that configure the user interface and provides the configured and calculated related
    /// objects.
    ///
    /// Although one may directly inherit from this class, this is uncommon. Rather one should inherit
    /// from <see cref="Evvitor.Base.Framework.FrameworkServices.Configuration.RelationBasedRelatedContextBase"/> or
    /// <see cref="Evvitor.Base.Framework.FrameworkServices.Configuration.DynamicRelationRelatedContextBase"/>.
    /// </summary>
    public abstract class RelatedContextBase : GroupItem, IEditorCanBeAlwaysEditable, ICloneable
    {
        /// <summary>
        /// Handlers called by Add and Remove, in list order, after OnAdd or OnRemove, unless
        /// IgnoreEventHandlers is set. It is exposed through the get-only OrderedEventHandlers, so
        /// the XML serializer adds to this same list instance.
        /// </summary>
        readonly SyncableLinkedList<ProviderSetting<IRelatedContextEventHandler>> _orderedEventHandlers;

        /// <summary>
        /// If <c>true</c>, the configured event handlers are not called when related items are added or removed.
        /// </summary>
        [XmlIgnore]
        public bool IgnoreEventHandlers { get; set; }

        /// <summary>
        /// If <c>true</c>, the <see cref="Evvitor.Base.Framework.FrameworkServices.Configuration.RelatedContextBase"/> can be
        /// edited even if the data source marks it as read only.
        /// Note that there might be other reasons why a <see cref="Evvitor.Base.Framework.FrameworkServices.Configuration.RelatedContextBase"/>
        /// is marked as read only, such as version management. This setting does not overwrite these cases.
        /// </summary>
        [XmlAttribute("IsAlwaysEditable")]
        [DefaultValue(false)]
        public bool IsAlwaysEditable { get; set; }

        /// <summary>
        /// If <c>true</c>, the <see cref="Evvitor.Base.Framework.FrameworkServices.Configuration.RelatedContextBase"/> can never
        /// be edited because of configuration. Regardless if the data source is read write.
        /// </summary>
        [XmlAttribute("ReadOnly")]
        [DefaultValue(false)]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// If <c>true</c>, existing links can not be removed. The overall editing behavior is not affected.
        /// </summary>
        [XmlAttribute("DisableRemove")]
        [DefaultValue(false)]
        public bool DisableRemove { get; set; }

        /// <summary>
        /// Entity types this context accepts, keyed by type name. An empty list lets every type
        /// pass CheckFilterAccessMode and ContainsRelatedFilter, and OnAddNew takes the first entry
        /// with the Write access flag as the type to create.
        /// </summary>
        [XmlArray("RelatedFilters", Order = 10)]
        [XmlArrayItem("Filter")]
        public SyncableLinkedList<RelatedFilter> OrderedRelatedFilters { get; } = new SyncableLinkedList<RelatedFilter>();
        /// <summary>
        /// Built in the constructor over OrderedRelatedFilters with the invariant-culture
        /// case-insensitive comparer, so keys differing only in letter case find the same filter.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, RelatedFilter> RelatedFilters { get; private set; }

        /// <summary>
        /// Readonly, so the list the constructor wraps in RelationFilters is the one the serializer
        /// fills through OrderedRelationFilters.
        /// </summary>
        readonly SyncableLinkedList<TypeRef> _orderedRelationFilters = new SyncableLinkedList<TypeRef>();

        [XmlArray("RelationFilters", Order = 11)]
        [XmlArrayItem("Filter")]
        public SyncableLinkedList<TypeRef> OrderedRelationFilters { get { return _orderedRelationFilters; } }
        /// <summary>
        /// Case-insensitive lookup used by ContainsRelationFilter; an empty list allows every
        /// relation type.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, TypeRef> RelationFilters { get; private set; }

        [XmlArray("EventHandlers", Order = 12)]
        [XmlArrayItem("EventHandler")]
        public SyncableLinkedList<ProviderSetting<IRelatedContextEventHandler>> OrderedEventHandlers { get { return _orderedEventHandlers; } }

        /// <summary>
        /// Views offered in selection dialogs; GetDialogFacetViewsInternal returns the keyed
        /// DialogFacetViews by default, and GetDialogFacetViews may narrow them further.
        /// </summary>
        [XmlArray("DialogFacetViews", Order = 14)]
        [XmlArrayItem("FacetView")]
        public SyncableLinkedList<DialogFacetViewRef> OrderedDialogFacetViews { get; } = new SyncableLinkedList<DialogFacetViewRef>();
        [XmlIgnore]
        public ReadOnlyDictionary<string, DialogFacetViewRef> DialogFacetViews { get; private set; }

        /// <summary>
        /// Keyed into LinkAttributes by the same case-insensitive rule as the other lists.
        /// </summary>
        [XmlArray("LinkAttributes", Order = 15)]
        [XmlArrayItem("LinkAttribute")]
        public SyncableLinkedList<LinkAttribute> OrderedLinkAttributes { get; } = new SyncableLinkedList<LinkAttribute>();
        [XmlIgnore]
        public ReadOnlyDictionary<string, LinkAttribute> LinkAttributes { get; private set; }

        /// <summary>
        /// Nested items read from the XML; each XmlElement name below picks the concrete type to
        /// create, and GetRelatedTitle walks this list in order to build a title.
        /// </summary>
        readonly LicenseCheckedSyncableLinkedList<GroupItem> _orderedItems = new LicenseCheckedSyncableLinkedList<GroupItem>();
        [XmlElement("Attribute", Order = 13, IsNullable = false, Type = typeof(Attribute))]
        [XmlElement("ApplicationAttribute", Order = 13, IsNullable = false, Type = typeof(ApplicationAttribute))]
        [XmlElement("Text", Order = 13, IsNullable = false, Type = typeof(StaticText))]
        [XmlElement("ConnectedItems", Order = 13, IsNullable = false, Type = typeof(ConnectedItemsContext))]
        [XmlElement("InvitedOAuthUsers", Order = 13, IsNullable = false, Type = typeof(InvitedOAuthUsersContext))]
        [XmlElement("ExistingOAuthUsers", Order = 13, IsNullable = false, Type = typeof(ExistingOAuthUsersContext))]
        [XmlElement("DisplayingDiagrams", Order = 13, IsNullable = false, Type = typeof(DisplayingDiagramsContext))]
        [XmlElement("DisplayedItems", Order = 13, IsNullable = false, Type = typeof(DisplayedItemsContext))]
        [XmlElement("DisplayedInterfaces", Order = 13, IsNullable = false, Type = typeof(DisplayedInterfacesContext))]
        [XmlElement("StartInterfaces", Order = 13, IsNullable = false, Type = typeof(StartInterfacesContext))]
        [XmlElement("EndInterfaces", Order = 13, IsNullable = false, Type = typeof(EndInterfacesContext))]
        [XmlElement("DisplayedChildren", Order = 13, IsNullable = false, Type = typeof(DisplayedChildrenContext))]
        [XmlElement("LinkedDiagrams", Order = 13, IsNullable = false, Type = typeof(LinkedDiagramsContext))]
        [XmlElement("RelatedEntities", Order = 13, IsNullable = false, Type = typeof(RelatedEntitiesContext))]
        [XmlElement("OrderedRelatedEntities", Order = 13, IsNullable = false, Type = typeof(OrderedRelatedEntitiesContext))]
        [XmlElement("DiagramOfShapeRelatedEntities", Order = 13, IsNullable = false, Type = typeof(DiagramOfShapeRelatedEntitiesContext))]
        [XmlElement("Members", Order = 13, IsNullable = false, Type = typeof(UsersContext))]
        [XmlElement("MemberOf", Order = 13, IsNullable = false, Type = typeof(UserGroupsContext))]
        [XmlElement("Participants", Order = 13, IsNullable = false, Type = typeof(ParticipantsContext))]
        [XmlElement("ReleaseHistory", Order = 13, IsNullable = false, Type = typeof(ReleaseHistoryContext))]
        [XmlElement("NotReleased", Order = 13, IsNullable = false, Type = typeof(NotReleasedContext))]
        [XmlElement("ObsoleteItems", Order = 13, IsNullable = false, Type = typeof(ObsoleteItemsContext))]
        [XmlElement("DynamicFacetRelatedEntities", Order = 13, IsNullable = false, Type = typeof(DynamicFacetRelatedContext))]
        public SyncableLinkedList<GroupItem> OrderedItems { get { return _orderedItems; } }
        /// <summary>
        /// Case-insensitive lookup of OrderedItems by key.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, GroupItem> Items { get; private set; }
        /// <summary>
        /// Each lookup dictionary is created once here, over the list object its matching property
        /// exposes; as every list is readonly or get-only, later deserialization adds to these same
        /// list instances.
        /// </summary>
        protected RelatedContextBase()
        {
            RelatedFilters = OrderedRelatedFilters.CreateDictionary(f => f.Key, StringComparer.InvariantCultureIgnoreCase);
            RelationFilters = _orderedRelationFilters.CreateDictionary(f => f.Key, StringComparer.InvariantCultureIgnoreCase);
            DialogFacetViews = OrderedDialogFacetViews.CreateDictionary(f => f.Key, StringComparer.InvariantCultureIgnoreCase);
            Items = _orderedItems.CreateDictionary(i => i.Key, StringComparer.InvariantCultureIgnoreCase);
            LinkAttributes = OrderedLinkAttributes.CreateDictionary(la => la.Key, StringComparer.InvariantCultureIgnoreCase);

            _orderedEventHandlers = new SyncableLinkedList<ProviderSetting<IRelatedContextEventHandler>>();
        }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool IsGlobal { get; set; }

        /// <summary>
        /// Changes the <see cref="UpdateContextOnChanges"/> behavior. Causes the
        /// <see cref="CanAdd(ContextToken, ProxyBase)"/>
        /// or <see cref="CanAddNew"/> members to reevaluate after Add()/AddNew() by causing those
        /// to return an <see cref="OperationDataResult{T}"/> of <see cref="ViewContentActionResult"/> what
        /// forces a reload of all facet views.
        /// </summary>
        [XmlAttribute("UpdateContextOnChanges")]
        [DefaultValue(false)]
        public bool UpdateContextOnChanges { get; set; }

        [XmlAttribute("ForceRefresh")]
        [DefaultValue(false)]
        public bool ForceRefresh { get; set; }

        [XmlAttribute("HideLinks")]
        [DefaultValue(false)]
        public bool HideLinks { get; set; }

        /// <summary>
        /// If set, it affects how the related items are displayed or available options
        /// and if for example inputs can be done directly (<see cref="RelatedContextBase.Mode.InputBox"/>),
        /// or if using dialog (<see cref="RelatedContextBase.Mode.InputBoxWithHamburger"/>) or if it is dropdown
        /// select (<see cref="RelatedContextBase.Mode.DropDown"/>).
        /// </summary>
        [XmlAttribute("InputMode")]
        [DefaultValue(Mode.InputBox)]
        public Mode InputMode { get; set; } = Mode.InputBox;

        /// <summary>
        /// There is no initializer, so the property starts at the enum's zero value,
        /// ByShapeLocation, which matches the declared DefaultValue and is therefore left out when
        /// serialized.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(NavigationType.ByShapeLocation)]
        public NavigationType Navigation { get; set; }

        [XmlAttribute("NavigationFacetView")]
        [DefaultValue(null)]
        public string NavigationFacetView { get; set; }

        /// <summary>
        /// Read by CanAdd: zero lifts the limit; any other value allows a new link only while Get
        /// returns fewer proxies than this number.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(int.MaxValue)]
        public int MaxOccurrence { get; set; }

        [XmlAttribute]
        [DefaultValue(null)]
        public string ShortKey { get; set; }

        /// <summary>
        /// Name of the facet whose data source filters related proxies, read by
        /// CreateRelatedContextToken and GetDialogFacetViews; an unset or unknown name leaves the
        /// caller's token in use.
        /// </summary>
        [XmlAttribute("Facet")]
        [DefaultValue(null)]
        public string Facet { get; set; }

        /// <summary>
        /// Preferred view inside Facet; CreateRelatedContextToken falls back to the facet's default
        /// view when this is unset or not found, and OnAddNew retries an insertion through this
        /// view.
        /// </summary>
        [XmlAttribute("FacetView")]
        [DefaultValue(null)]
        public string FacetView { get; set; }

        /// <summary>
        /// When set, every IsValidByPersonalized overload lets all input through without applying
        /// the personalized filter.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool IgnoreScopeFilter { get; set; }

        /// <summary>
        /// Returned by GetKind and tested by IsOfKindType; Optional unless configured.
        /// </summary>
        [XmlAttribute("Kind")]
        [DefaultValue(KindType.Optional)]
        public KindType Kind { get; set; } = KindType.Optional;

        /// <summary>
        /// Direction used while none was set; subclasses override it to change that fallback.
        /// </summary>
        protected virtual Direction DefaultDirection { get { return Direction.Target; } }
        /// <summary>
        /// Holds the explicitly set direction; null means none was given.
        /// </summary>
        Direction? DirectionN;

        [XmlAttribute]
        public Direction Direction
        {
            // Falls back to DefaultDirection while unset, so overriding DefaultDirection changes
            // the result for every instance whose configuration gives no direction.
            get { return DirectionN ?? DefaultDirection; }
            set { DirectionN = value; }
        }

        /// <summary>
        /// XmlSerializer writes the Direction attribute only when this is true, so a context that
        /// never set a direction keeps following DefaultDirection after a round trip.
        /// </summary>
        public bool DirectionSpecified { get { return DirectionN != null; } }

        /// <summary>
        /// Builds a text resource key from the configured key; a context with Key "Owners" gets
        /// "Views.Related.Owners".
        /// </summary>
        public override string DefaultTextKey
        {
            get { return "Views.Related." + Key; }
        }

        /// <summary>
        /// True only when every bit of mode is present in the filter's AccessMode; a null filter
        /// throws ParameterException.
        /// </summary>
        public static bool CheckFilterAccessMode(RelatedFilter relatedFilter, FilterAccessMode mode)
        {
            if (relatedFilter == null)
            {
                throw new ParameterException(nameof(relatedFilter), nameof(CheckFilterAccessMode));
            }
            return relatedFilter.AccessMode.HasFlag(mode);
        }

        /// <summary>
        /// Decides whether an entity type may be used with the requested access mode under this
        /// context's related filters.
        /// </summary>
        public bool CheckFilterAccessMode(string entityType, FilterAccessMode mode, IUser user = null)
        {
            // Blank type names are refused before any lookup.
            if (string.IsNullOrWhiteSpace(entityType))
            {
                return false;
            }

            // No configured filters means every type is allowed in every mode.
            if (RelatedFilters.Count == 0)
            {
                return true;
            }

            // A type missing from a non-empty filter list is refused; a type that is present must
            // carry all bits of mode.
            return RelatedFilters.TryGetValue(entityType, out RelatedFilter relatedFilter) && CheckFilterAccessMode(relatedFilter, mode);
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy: the clone shares the filter, item and handler
        /// lists and their dictionaries with the original, so adding to one shows in both.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Maps the related proxy's primary entity to the proxy this context would show, through
        /// GetProxy, which may pick a version, and looks for an equal proxy among Get's results, so
        /// Get's data-source and permission filters apply.
        /// </summary>
        public bool Contains(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            ProxyBase relatedResultProxy = GetProxy(token, relatedProxy.PrimaryEntity);
            return Get(token, contextProxy).Any(p => p.Equals(relatedResultProxy));
        }

        /// <summary>
        /// Privileged users pass before any other check, so ReadOnly, IsReadOnly and MaxOccurrence
        /// do not restrict them.
        /// </summary>
        public virtual bool CanAdd(ContextToken token, ProxyBase contextProxy)
        {
            if (token.User.IsPrivileged)
            {
                return true;
            }

            if (ReadOnly)
            {
                return false;
            }

            if (IsReadOnly(token, contextProxy))
            {
                return false;
            }

            // Zero is the no-limit case.
            if (MaxOccurrence == 0)
            {
                return true;
            }

            // Counts the visible related proxies; with MaxOccurrence 1 and one existing link, 1 <
            // 1 is false and adding is refused.
            return Get(token, contextProxy).Count() < MaxOccurrence;
        }

        /// <summary>
        /// The base class has no message; overrides can explain a false CanAdd.
        /// </summary>
        public virtual string GetCanAddErrorMessage(ContextToken token, ProxyBase contextProxy)
        {
            return string.Empty;
        }

        /// <summary>
        /// No candidates in the base class; filterText and limit serve overrides.
        /// </summary>
        public virtual IEnumerable<ProxyBase> GetCandidates(ContextToken token, ProxyBase contextProxy, string filterText = null, int limit = 0)
        {
            return Enumerable.Empty<ProxyBase>();
        }

        /// <summary>
        /// Same order as CanAdd with DisableRemove checked before ReadOnly; removal has no
        /// occurrence limit.
        /// </summary>
        public virtual bool CanRemove(ContextToken token, ProxyBase contextProxy)
        {
            if (token.User.IsPrivileged)
            {
                return true;
            }

            if (DisableRemove)
            {
                return false;
            }

            if (ReadOnly)
            {
                return false;
            }

            if (IsReadOnly(token, contextProxy))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs OnAdd, the event handlers and the reset of the unmodified-copy attribute inside one
        /// storage transaction scope, so they commit together. The handlers run and the scope
        /// commits whatever result type OnAdd returns; an exception leaves the scope before Commit.
        /// </summary>
        public OperationResult Add(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            // Null arguments give an error result without opening a transaction.
            if (token == null || contextProxy == null || relatedProxy == null) return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            using (var ts = new TransactionScope(token.Context.Storage))
            {
                OperationResult result = OnAdd(token, contextProxy, relatedProxy);
                if (!IgnoreEventHandlers)
                {
                    foreach (ProviderSetting<IRelatedContextEventHandler> setting in _orderedEventHandlers)
                    {
                        setting.GetInstance(null).OnAdded(this, token, contextProxy, relatedProxy);
                    }
                }
                // To prevent that we have created a retroactive modification, we reset this hint.
                StorageUtility.SetAttributeValue(contextProxy.PrimaryEntity, "application/x-attribute.is-unmodified-copy", false);
                ts.Commit();
                // With UpdateContextOnChanges the result becomes a view-content result that
                // selects the context proxy's id while keeping OnAdd's type and message.
                return UpdateContextOnChanges ? new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, new FacetViewSelection(token, contextProxy.Id).YieldThis(), null, null, false), result.Type, result.Message) : result;
            }
        }

        /// <summary>
        /// Token must not be null, since its storage is read here before OnAddNew's own null check.
        /// No handlers run directly: OnAddNew ends by calling Add, which opens a nested transaction
        /// scope and runs them.
        /// </summary>
        public OperationResult AddNew(ContextToken token, ProxyBase proxy, string trimmedTitle, string relationName)
        {
            using (var ts = new TransactionScope(token.Context.Storage))
            {
                // The found or created proxy comes back through the out parameter and is discarded
                // here.
                OperationResult result = OnAddNew(token, proxy, trimmedTitle, relationName, out _);
                ts.Commit();
                // With UpdateContextOnChanges, Add inside OnAddNew has already wrapped its result,
                // and this wraps it again around the same type and message.
                return UpdateContextOnChanges ? new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, new FacetViewSelection(token, proxy.Id).YieldThis(), null, null, false), result.Type, result.Message) : result;
            }
        }

        /// <summary>
        /// Decides whether two proxies stand for the same logical item: both must have the same
        /// release cycle element type instance, or both none. Without versions the proxies' origin
        /// keys are compared; with versions the origin keys of their element containers are
        /// compared.
        /// </summary>
        public bool AreSemanticallyEquivalent(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            ReleaseCycleBehaviourBase releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            ReleaseCycleElementType contextType = releaseCycleBehaviour.GetReleaseCycleElementType(contextProxy.PrimaryEntity);
            ReleaseCycleElementType relatedType = releaseCycleBehaviour.GetReleaseCycleElementType(relatedProxy.PrimaryEntity);
            if (contextType != null && relatedType != null)
            {
                // Types are compared by reference, so two distinct type objects count as
                // different.
                if (!ReferenceEquals(contextType, relatedType))
                {
                    return false;
                }

                if (!contextType.SupportsVersions)
                {
                    return contextProxy.OriginKey == relatedProxy.OriginKey;
                }

                // For example, two versions of one element share one container, so the container
                // origin keys match and the result is true even when the versions' own origin keys
                // differ.
                IItem contextContainer = releaseCycleBehaviour.GetElementContainer(contextProxy.PrimaryEntity);
                IItem relatedContainer = releaseCycleBehaviour.GetElementContainer(relatedProxy.PrimaryEntity);
                return contextContainer?.OriginKey == relatedContainer?.OriginKey;
            }

            // When only one proxy has a release cycle type the result is false.
            return contextType == null && relatedType == null && contextProxy.OriginKey == relatedProxy.OriginKey;
        }

        /// <summary>
        /// Gates OnAddNew: when false, AddNew returns a warning that only existing items can be
        /// connected.
        /// </summary>
        public abstract bool CanAddNew { get; }

        public abstract bool IsEmpty(ContextToken token, ProxyBase contextProxy);

        /// <summary>
        /// The base ignores method and entity and returns the configured Kind; overrides can vary
        /// it per entity.
        /// </summary>
        public virtual KindType GetKind(IMethod method, IEntity entity)
        {
            return Kind;
        }

        public virtual bool IsOfKindType(IMethod method, IEntity entity, KindType kindType)
        {
            // The base class ignores method and entity. It is true only when every flag of
            // kindType is set in the configured Kind.
            return Kind.HasFlag(kindType);
        }

        /// <summary>
        /// No link in the base class.
        /// </summary>
        public virtual string GetLink(ContextToken token, ProxyBase proxy)
        {
            return null;
        }

        /// <summary>
        /// Returns GetDialogFacetViewsInternal's views unchanged unless Facet names a facet whose
        /// type has a hierarchical feature id while its default view's data source is not
        /// hierarchical. In that case only dialog views whose key names a facet view of that type
        /// with a non-hierarchical data source remain.
        /// </summary>
        public ReadOnlyDictionary<string, DialogFacetViewRef> GetDialogFacetViews(IContext context, ProxyBase contextProxy = null)
        {
            IDictionary<string, DialogFacetViewRef> dialogFacetViews = GetDialogFacetViewsInternal(context, contextProxy);
            if (string.IsNullOrEmpty(Facet) || !context.Facets.TryGetValue(Facet, out Facet facet))
            {
                return dialogFacetViews.AsReadOnly();
            }
            if (string.IsNullOrWhiteSpace(facet.Type.HierarchicalFeatureId))
            {
                return dialogFacetViews.AsReadOnly();
            }
            if (facet.DefaultFacetView.DataSource.IsHierarchical)
            {
                return dialogFacetViews.AsReadOnly();
            }
            // The narrowed dictionary is built with ToDictionary's default comparer, so its keys
            // compare case-sensitively, unlike DialogFacetViews.
            return dialogFacetViews.Values.Where(x => facet.Type.FacetViews.TryGetValue(x.Key, out FacetView facetView) && !facetView.DataSource.IsHierarchical).ToDictionary(x => x.Key).AsReadOnly();
        }

        /// <summary>
        /// The base add refuses with an invalid-operation error; subclasses create the actual link.
        /// </summary>
        protected virtual OperationResult OnAdd(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
        }

        /// <summary>
        /// Finds an item of the writable type whose name equals trimmedTitle, or creates one, then
        /// links it through Add and returns Add's result. relatedProxy holds the linked proxy, or
        /// null on every early return.
        /// </summary>
        protected virtual OperationResult OnAddNew(ContextToken token, ProxyBase proxy, string trimmedTitle, string relationName, out ProxyBase relatedProxy)
        {
            relatedProxy = null;
            // A null token or proxy returns a relation-not-found error formatted with
            // relationName.
            if (token == null || proxy == null) return OperationResultUtility.AppendFormat(new OperationResult(OperationResultType.Error), Resources.OpResult_RelationNotFound, relationName);
            var result = new OperationResult();
            ApplicationLayerStorage storage = token.Context.Storage;
            if (!CanAddNew)
            {
                return new OperationResult(OperationResultType.Warning, Resources.OpResult_YouCanOnlyConnectExistingItems);
            }

            IMethod method = token.Context.Method;

            // The first filter in configured order whose access mode includes Write decides the
            // type to search and create; without one, the method stops with an error below.
            RelatedFilter filter = OrderedRelatedFilters.FirstOrDefault(f => CheckFilterAccessMode(f, FilterAccessMode.Write));
            string requestedEntityType = filter?.Key;

            ReleaseCycleBehaviourBase releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;

            bool returnVersion = false;

            // For versioned release cycle types the search and creation target the element
            // container type, and returnVersion makes later steps replace created items by their
            // containers.
            var releaseCycleType = filter != null ? releaseCycleBehaviour.GetReleaseCycleElementType(filter.Key) : null;
            if (releaseCycleType != null && releaseCycleType.SupportsVersions)
            {
                requestedEntityType = releaseCycleType.ElementContainerType;
                returnVersion = true;
            }

            // Also fails when the method has no entity type with the requested name; the error
            // names requestedEntityType, which is null when no filter matched.
            if (filter == null || string.IsNullOrWhiteSpace(requestedEntityType) || !MethodHelper.TryFindEntityType(method, requestedEntityType, out IEntityType mType))
            {
                return OperationResultUtility.AppendFormat(OperationResultUtility.SetType(result, OperationResultType.Error), Resources.OpResult_NoAttributeForItemTypeFound, requestedEntityType);
            }

            // The name attribute is the first attribute of the type whose Kind has the Name flag
            // and whose attribute type holds single-line or multi-line text; the title is matched
            // against it.
            AttributeTypeRef nameAttributeTypeRef = mType.OrderedAttributeTypes.FirstOrDefault(a =>
                a.Kind.HasFlag(KindType.Name) && MethodHelper.GetAttributeTypeFromRef(method, a) is IAttributeType at && (at.DataType == AttributeDataType.SingleLineText || at.DataType == AttributeDataType.MultiLineText));
            if (nameAttributeTypeRef == null)
            {
                return OperationResultUtility.AppendFormat(OperationResultUtility.SetType(result, OperationResultType.Error), Resources.OpResult_NoAttributeForItemTypeFound, mType.Name);
            }

            IAttributeType nameAttributeType = MethodHelper.GetAttributeTypeFromRef(method, nameAttributeTypeRef);

            // Looks for an existing entity of that type whose name attribute equals the title,
            // ordered by name, restricted to element containers when returnVersion is set, with
            // the released-or-last-in-process strategy and ShowElement permission; the first hit
            // is reused instead of creating a second item.
            IEntity entity = StorageFindEntitiesUtility.FindEntities(
                    (IStorage)storage,
                    new[] { new OrderByAttribute(nameAttributeTypeRef.Key, true, nameAttributeType?.DataType ?? default(AttributeDataType), nameAttributeType?.IsInvariantCulture ?? false) },
                    -1,
                    (IEnumerable<Type>)null,
                    new[] { mType.Name },
                    new ViewAttributeFilter(nameAttributeTypeRef.Key, trimmedTitle, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                    ExternalServices.GetDataCulture(),
                    (Paging)null,
                    (returnVersion) ? new[] { ItemKind.ElementContainer } : null,
                    token,
                    LastVersionStrategy.ReleasedOrLastInProcess,
                    PermissionType.ShowElement)
                .FirstOrDefault();

            var createdProxy = default(ProxyBase);
            // A new item is created only when no matching item exists.
            if (entity == null)
            {
                // The facet for creation is found by the entity type name, then by the release
                // cycle's version type; without either, the action fails.
                if (!token.Context.Rules.TryDetermineFacetByEntityType(mType.Name, out _, out Facet selectedFacet))
                {
                    if (releaseCycleType == null || !token.Context.Rules.TryDetermineFacetByEntityType(releaseCycleType.VersionType, out _, out selectedFacet))
                    {
                        return new OperationResult(OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);
                    }
                }

                // Creation prefers the default atomic view of the facet's orphans view, then the
                // facet type's default atomic view.
                FacetView selectedFacetView = selectedFacet.Type.OrphansView.DefaultAtomicFacetView ?? selectedFacet.Type.DefaultAtomicFacetView;
                // If the view's facet type has a hierarchical relation with AutoCreated == 1 whose
                // child is this type, and the facet knows that relation's parent type P, P is
                // created instead; otherwise createType stays mType.Name.
                var parentRelation = selectedFacetView.FacetType.OrderedHierarchicalElementRelationTypes.FirstOrDefault(m => m.AutoCreated == 1 && m.ChildPrimaryType.Equals(mType.Name));
                var parentTypeName = selectedFacet.Type.ElementTypesByTypeString.TryGetValue(parentRelation?.ParentPrimaryType ?? string.Empty, out var eType) ? eType.Name : null;
                var createType = !string.IsNullOrWhiteSpace(parentTypeName) ? parentTypeName : mType.Name;

                // The insert runs under a token bound to the chosen facet and view, keeping the
                // caller's role, user and cancellation token.
                var dsContext = new ContextToken(token.Context, token.Role, token.User, selectedFacet, selectedFacetView, token.CancellationToken);

                // DetermineTypeFromFacetView adjusts the type name to one the view's type filters
                // accept; a null result retries through the configured FacetView of the same facet
                // type, if it exists.
                createdProxy = selectedFacetView.DataSource.Insert(dsContext, null, DetermineTypeFromFacetView(createType, selectedFacetView, releaseCycleType), trimmedTitle);
                if (createdProxy == null && !string.IsNullOrWhiteSpace(FacetView) && selectedFacet.Type.FacetViews.TryGetValue(FacetView, out selectedFacetView))
                {
                    createdProxy = selectedFacetView.DataSource.Insert(dsContext, null, DetermineTypeFromFacetView(createType, selectedFacetView, releaseCycleType), trimmedTitle);
                }

                // For versioned types the created entity is replaced by its element container's
                // proxy, matching what the search above returns.
                if (createdProxy != null && returnVersion)
                {
                    createdProxy = ProxyBase.Get(token.Context, releaseCycleBehaviour.GetElementContainer(createdProxy.PrimaryEntity));
                }

                // Last route: insert through the orphans view, resolve the inserted proxy with the
                // data source's GetVersion, then map to the container when versions are in use.
                FacetView orphansView = selectedFacet.Type.OrphansView.DefaultAtomicFacetView;
                if (createdProxy == null && orphansView != null)
                {
                    var tmpToken = new ContextToken(token.Context, token.Role, token.User, selectedFacet, orphansView, token.CancellationToken);

                    createdProxy = orphansView.DataSource.GetVersion(tmpToken, orphansView.DataSource.Insert(tmpToken, null, DetermineTypeFromFacetView(createType, orphansView, releaseCycleType), trimmedTitle));

                    if (createdProxy != null && returnVersion)
                    {
                        createdProxy = ProxyBase.Get(dsContext.Context, releaseCycleBehaviour.GetElementContainer(createdProxy.PrimaryEntity));
                    }
                }

                // No creation route produced a proxy.
                if (createdProxy == null)
                {
                    return new OperationResult(OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);
                }
            }

            // Either the new proxy or the found entity's proxy is linked through Add, so event
            // handlers and UpdateContextOnChanges apply here too.
            relatedProxy = createdProxy ?? ProxyBase.Get(token.Context, entity);
            return Add(token, proxy, relatedProxy);
        }

        /// <summary>
        /// Returns the first name the view's type filters contain, in this order: typeName, element
        /// container type, version container type, version type. Without a release cycle type or
        /// without any match typeName is returned; if the filters list only the version type, that
        /// version type is returned.
        /// </summary>
        private string DetermineTypeFromFacetView(string typeName, FacetView facetView, ReleaseCycleElementType type)
        {
            var typeFilters = facetView.AllTypeFilters;
            if (typeFilters.Contains(typeName) || type == null)
            {
                return typeName;
            }

            if (typeFilters.Contains(type.ElementContainerType))
            {
                return type.ElementContainerType;
            }

            if (typeFilters.Contains(type.VersionContainerType))
            {
                return type.VersionContainerType;
            }

            if (typeFilters.Contains(type.VersionType))
            {
                return type.VersionType;
            }

            return typeName;
        }

        /// <summary>
        /// The base remove refuses with an invalid-operation error.
        /// </summary>
        protected virtual OperationResult OnRemove(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
        }

        /// <summary>
        /// Builds a display title from the items in OrderedItems that are valid for the token's tag
        /// filters; with none, the proxy's own name is used. Plain items add their title for the
        /// proxy, and nested related contexts add the titles of their own related proxies, found
        /// recursively and joined with ", ".
        /// </summary>
        public virtual string GetRelatedTitle(ContextToken token, ProxyBase proxy)
        {
            if (proxy == null) return string.Empty;

            // The filtered sequence is lazy and is enumerated twice, by IsEmpty and by the loop.
            IEnumerable<GroupItem> orderedItems = OrderedItems.Where(o => o.IsValidByTags(token.Filters));
            if (orderedItems.IsEmpty())
            {
                return proxy.GetName(null, false, contextToken: token);
            }

            // Parts are appended without a separator between items and the result is trimmed; an
            // item giving "Task " followed by a nested context with titles "Ann" and "Bob" gives
            // "Task Ann, Bob".
            var titleBuilder = new StringBuilder();
            foreach (GroupItem o in orderedItems)
            {
                if (!(o is RelatedContextBase relatedContext))
                {
                    titleBuilder.Append(o.GetTitle(proxy));
                    continue;
                }

                IEnumerable<ProxyBase> relatedProxies = relatedContext.Get(token, proxy);
                IEnumerable<string> titles = relatedProxies.Select(p => relatedContext.GetRelatedTitle(token, p));

                // For a release history whose nested users context yields no titles or only blank
                // ones, the text UNKNOWN takes the place of an empty part.
                if ((this is ReleaseHistoryContext) && (relatedContext is UsersContext))
                {
                    if (titles.IsEmpty() || titles.All(n => string.IsNullOrWhiteSpace(n)))
                    {
                        titles = new List<string> { "UNKNOWN" };
                    }
                }

                titleBuilder.Append(string.Join(", ", titles));
            }
            var title = titleBuilder.ToString();
            return title.Trim();
        }

        /// <summary>
        /// Fixed icon class string in the base class.
        /// </summary>
        public virtual string GetRelatedIcon(ContextToken token, ProxyBase proxy)
        {
            return "fa fa-arrow-right";
        }

        /// <summary>
        /// No grouping in the base class; overrides return groups of related proxies.
        /// </summary>
        public virtual IEnumerable<IRelatedContextGroup> GetRelatedGroups(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            return Enumerable.Empty<IRelatedContextGroup>();
        }

        /// <summary>
        /// <para>
        /// Returns an <see cref="IComparer{IRelatedContextGroup}"/> that compares a <see cref="IRelatedContextGroup"/> object instance with another <see cref="IRelatedContextGroup"/> object instance based on an <see cref="ContextToken"/> and a <see cref="ProxyBase"/> instance.
        /// </para>
        /// <para>
        /// Note that <see cref="IRelatedContextGroup"/> decribes a group of related proxy related by a grouping attribute.
        /// </para>
        /// </summary>
        /// <param name="token">The <see cref="ContextToken"/> of the form to create the <see cref="IComparer{IRelatedContextGroup}"/> for.</param>
        /// <param name="contextProxy">The <see cref="ProxyBase"/> that serves as input for the context that returns the related proxy.</param>
        /// <returns>An instance of <see cref="IComparer{IRelatedContextGroup}"/></returns>
        public virtual IComparer<IRelatedContextGroup> CreateRelatedContextGroupComparer(ContextToken token, ProxyBase contextProxy)
        {
            // Null means no custom group ordering.
            return null;
        }

        /// <summary>
        /// <para>
        /// Returns an <see cref="IComparer{ProxyBase}"/> that compares a <see cref="ProxyBase"/> object instance with another <see cref="ProxyBase"/> object instance based on an <see cref="ContextToken"/> and a <see cref="ProxyBase"/> instance.
        /// </para>
        /// <para>
        /// Note that the proxy passed by the first parameter's <see cref="IComparer{ProxyBase}.Compare"/> method is the related proxy whilst the second argument <see cref="IComparer{ProxyBase}.Compare"/> is the context proxy.
        /// </para>
        /// </summary>
        /// <param name="token">The <see cref="ContextToken"/> of the form to create the <see cref="IComparer{ProxyBase}"/> for.</param>
        /// <param name="contextProxy">The <see cref="ProxyBase"/> that serves as input for the context that returns the related proxy.</param>
        /// <returns>An instance of <see cref="IComparer{ProxyBase}"/></returns>
        public virtual IComparer<ProxyBase> CreateRelatedProxyComparer(ContextToken token, ProxyBase contextProxy)
        {
            // Null means no custom ordering of related proxies.
            return null;
        }

        /// <summary>
        /// Returns exactly what Get returns.
        /// </summary>
        public IEnumerable<ProxyBase> GetInitial(ContextToken token, ProxyBase contextProxy)
        {
            return Get(token, contextProxy);
        }

        /// <summary>
        /// Returns related entities filtered by the associated <see cref="DataSource.Filter"/>
        /// defined on the <see cref="FacetView"/> of the <see cref="TypeRef"/>.
        /// </summary>
        /// <param name="token">The <see cref="ContextToken"/> issueing the request.</param>
        /// <param name="contextProxy">The <see cref="ProxyBase"/> acting as anchor of the related entities.</param>
        /// <returns>Related entities filtered by the <see cref="DataSource.Filter"/> defined on the <see cref="FacetView"/> of its <see cref="TypeRef"/>.</returns>
        public IEnumerable<ProxyBase> Get(ContextToken token, ProxyBase contextProxy)
        {
            // Three stages: the subclass's raw related proxies, the related facet view's
            // data-source filter, then the ShowElement permission check. The result is copied into
            // a list, so callers can enumerate it repeatedly without recomputing.
            List<ProxyBase> proxies = new List<ProxyBase>();

            IEnumerable<ProxyBase> relatedProxies = GetInternal(token, contextProxy);

            // CreateRelatedContextToken returns the caller's own token when Facet is unset or
            // unknown, so the caller's facet view filter applies then.
            ContextToken relatedToken = CreateRelatedContextToken(token);
            if (relatedToken != null)
            {
                relatedProxies = relatedToken.FacetView.DataSource.Filter(relatedProxies, relatedToken);
            }

            proxies.AddRange(relatedProxies.Where(proxyBase => PermissionHelper.IsPermitted(token, proxyBase.PrimaryEntity, PermissionType.ShowElement)));
            return proxies;
        }

        /// <summary>
        /// Returns related entities filtered by the associated <see cref="DataSource.Filter"/>
        /// defined on the <see cref="FacetView"/> of the <see cref="TypeRef"/>
        /// and returns the amount of proxies set by the <see cref="limit"/> param.
        /// </summary>
        /// <param name="token">The <see cref="ContextToken"/> issueing the request.</param>
        /// <param name="contextProxy">The <see cref="ProxyBase"/> acting as anchor of the related entities.</param>
        /// <param name="limit">Limit the maximum amount of proxies.</param>
        /// <param name="hasMoreProxies">Represents if after the a list of related proxies got limited by the <see cref="limit"/> field is still have more proxies after the limitation</param>
        /// <returns>Related entities filtered by the <see cref="DataSource.Filter"/>
        /// defined on the <see cref="FacetView"/> of its <see cref="TypeRef"/> with a <see cref="Take"/>
        /// method applied with the <see cref="limit"/> param as value.</returns>
        public IEnumerable<ProxyBase> Get(ContextToken token, ProxyBase contextProxy, int limit, out bool hasMoreProxies)
        {
            // Leaves limiting and hasMoreProxies to the limited GetInternal overload, then applies
            // the related data-source filter; the permission check comes only from that overload,
            // which in the base class goes through Get.
            IEnumerable<ProxyBase> proxies = GetInternal(token, contextProxy, limit, out hasMoreProxies);
            ContextToken relatedToken = CreateRelatedContextToken(token);

            if (relatedToken != null)
            {
                proxies = relatedToken.FacetView.DataSource.Filter(proxies, relatedToken);
            }

            return proxies;
        }

        /// <summary>
        /// The default selection is the related proxy's id under the caller's token.
        /// </summary>
        public virtual FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy, EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter)
        {
            return new FacetViewSelection(token, proxy.Id);
        }

        /// <summary>
        /// Picks a property-grid view for the adapter: the parent adapter is preferred, its facet
        /// name selects the facet, and the first PropertyGrid view of that facet type is used. A
        /// container adapter targets the related proxy's id without a shape; otherwise the
        /// adapter's entity origin key and the related proxy's hierarchical shape origin key are
        /// used.
        /// </summary>
        protected FacetViewSelection GetPropertyGridSelection(ContextToken token, ProxyBase proxy, EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter)
        {
            EntityAdapter research = parentEntityAdapter ?? entityAdapter;
            // An empty facet name leaves facet and view null, so the selection token carries no
            // facet.
            Facet f = !string.IsNullOrWhiteSpace(research.FacetName) ? token.Context.Rules.Facets[research.FacetName] : null;
            FacetView fv = f?.Type?.OrderedFacetViews?.FirstOrDefault(v => v.Type == FacetViewType.PropertyGrid);
            var behavior = token.Context.Behaviours.ReleaseBehaviour;
            // Without a release behaviour the adapter is treated as not a container.
            var isContainer = behavior?.IsElementContainer(research.Proxy?.PrimaryEntity) ?? false;
            return new FacetViewSelection(new ContextToken(proxy.Context, token.Role, token.User, f, fv, token.CancellationToken), isContainer ? proxy.Id : research?.EntityOriginKey, isContainer ? null : proxy.HierarchicalShape?.OriginKey, null);
        }

        /// <summary>
        /// Checks run in order: data-source read-only state, privilege, facet permissions, then the
        /// subclass rule. Privileged users are exempt only from the later checks, not from a
        /// read-only data source.
        /// </summary>
        public virtual bool IsReadOnly(ContextToken token, ProxyBase contextProxy)
        {
            if (token.FacetView.DataSource.IsReadOnly(token, contextProxy))
            {
                // IsAlwaysEditable asks the data source again through the overload that takes this
                // context, so a data source can lift read-only state for this context alone;
                // without it the answer is read-only.
                return IsAlwaysEditable ? token.FacetView.DataSource.IsReadOnly(token, contextProxy, this) : true;
            }

            if (token.User.IsPrivileged)
            {
                return false;
            }

            // With the facet permissions feature active, a user who may not show elements in the
            // related facet view cannot edit; the check passes a null entity.
            if (token.Context.ActivatedFeatures.Contains("FacetPermissionsFeature"))
            {
                ContextToken relatedToken = CreateRelatedContextToken(token);
                if (relatedToken != null && !PermissionHelper.IsPermitted(relatedToken, null, PermissionType.ShowElement))
                {
                    return true;
                }
            }

            // Falls through to the subclass's own read-only rule.
            return IsReadOnlyInternal(token, contextProxy);
        }

        protected abstract bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy);

        /// <summary>
        /// Mirrors Add: OnRemove, then each handler's OnRemoved unless IgnoreEventHandlers, then
        /// the attribute reset and commit in one transaction scope, with the same
        /// UpdateContextOnChanges wrapping.
        /// </summary>
        public OperationResult Remove(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            if (token == null || contextProxy == null || relatedProxy == null) return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            using (var ts = new TransactionScope(token.Context.Storage))
            {
                OperationResult result = OnRemove(token, contextProxy, relatedProxy);
                if (!IgnoreEventHandlers)
                {
                    foreach (ProviderSetting<IRelatedContextEventHandler> setting in _orderedEventHandlers)
                    {
                        setting.GetInstance(null).OnRemoved(this, token, contextProxy, relatedProxy);
                    }
                }
                // To prevent that we have created a retroactive modification, we reset this hint.
                StorageUtility.SetAttributeValue(contextProxy.PrimaryEntity, "application/x-attribute.is-unmodified-copy", false);
                ts.Commit();
                return UpdateContextOnChanges ? new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, new FacetViewSelection(token, contextProxy.Id).YieldThis(), null, null, false), result.Type, result.Message) : result;
            }
        }

        /// <summary>
        /// Yields nothing in the base class; internal overrides can supply entities.
        /// </summary>
        internal virtual IEnumerable<IEntity> GetAdditionalExtendedInfoEntities(ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            yield break;
        }

        /// <summary>
        /// Inspects given input and returns possible views based on the input
        /// </summary>
        /// <param name="context">Holds information on current facet and facet view being requested.</param>
        /// <param name="contextProxy">Proxy to be used as anchor, if any.</param>
        /// <returns>Possible views.</returns>
        protected virtual IDictionary<string, DialogFacetViewRef> GetDialogFacetViewsInternal(IContext context, ProxyBase contextProxy = null)
        {
            // The base ignores context and proxy and returns all configured dialog views.
            return DialogFacetViews;
        }

        /// <summary>
        /// Raw related proxies before data-source and permission filtering; Get and the base
        /// limited overload build on it.
        /// </summary>
        protected abstract IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy);

        /// <summary>
        /// A non-positive limit returns the full Get result with hasMoreProxies false. Otherwise
        /// one extra proxy is taken to learn whether more exist: with limit 3 and five related
        /// proxies, four are taken, 4 &gt; 3 sets hasMoreProxies, and three are returned.
        /// </summary>
        protected virtual IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy, int limit, out bool hasMoreProxies)
        {
            hasMoreProxies = false;

            if (limit <= 0)
            {
                return Get(token, contextProxy);
            }

            // Get returns a list, so Count and the second Take re-enumerate it without querying
            // storage again.
            var proxies = Get(token, contextProxy).Take(limit + 1);
            hasMoreProxies = proxies.Count() > limit;
            return proxies.Take(limit);
        }

        /// <summary>
        /// Turns an entity into the proxy this context shows for it; a null token or entity throws
        /// ParameterException. A shape is unwrapped to its item and kept for the proxy, non-version
        /// entities are resolved to a version chosen by role, and for Access and Viewer roles a
        /// proxy not visible in viewer mode becomes null.
        /// </summary>
        protected ProxyBase GetProxy(ContextToken token, IEntity entity)
        {
            if (token == null)
            {
                throw new ParameterException(nameof(token), nameof(GetProxy));
            }
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), nameof(GetProxy));
            }

            var shape = entity as IShape;
            entity = shape?.Item ?? entity;

            ProxyBase proxy = null;
            ReleaseCycleBehaviourBase releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;

            var releaseCycleTypeRef = releaseCycleBehaviour?.GetReleaseCycleElementType(entity);
            // A null release behaviour or type makes this test true, so the entity is used as is;
            // version entities also map directly.
            if ((releaseCycleTypeRef?.IsVersionEntity(entity)) ?? true)
            {
                proxy = ProxyBase.Get(token.Context, entity, shape);
            }
            else if (!token.Facet.Type.Equals(token.Context.Rules.DetermineFacetByEntityType(releaseCycleTypeRef.VersionType)))
            {
                // When the caller's facet type is not the facet for this version type, the last
                // version for the token's role and user is taken; no version leaves proxy null.
                var version = releaseCycleBehaviour.GetLastVersionEntity(entity, token.Role, token.User, LastVersionStrategy.DetectFromRole);
                if (version != null) proxy = ProxyBase.Get(token.Context, version, shape);
            }
            else
            {
                // Inside the version type's own facet, None and Access roles get the released
                // version or a default, and every other role gets the last version detected from
                // the role.
                switch (token.Role)
                {
                    case Role.None:
                    case Role.Access:
                        {
                            var version = releaseCycleBehaviour.GetReleasedOrDefault(token, entity);
                            if (version != null) proxy = ProxyBase.Get(token.Context, version, shape);
                        }
                        break;

                    default:
                        {
                            var version = releaseCycleBehaviour.GetLastVersionEntity(entity, token.Role, token.User, LastVersionStrategy.DetectFromRole);
                            if (version != null) proxy = ProxyBase.Get(token.Context, version, shape);
                        }
                        break;
                }
            }

            // A null proxy skips this check and is returned as null below.
            if (token.Role.In(Role.Access, Role.Viewer) && proxy != null)
            {
                // In those cases the related item should not become visible until it is allowed in viewer mode.
                return ((releaseCycleBehaviour?.IsVisibleInViewerMode(proxy, token)) ?? true) ? proxy : null;
            }

            return proxy;
        }

        /// <summary>
        /// Replaces a non-version entity with its last version by the given strategy, keeping the
        /// defining shape, and returns null when the user may not show the result. Without a
        /// release behaviour the comparison with false fails and the proxy stays as given.
        /// </summary>
        protected ProxyBase GetVersionProxyOrSelf(ProxyBase proxy, ContextToken token, LastVersionStrategy strategy = LastVersionStrategy.RelatedDetectFromRole)
        {
            if (proxy == null) return null;

            var retProxy = proxy;
            ReleaseCycleBehaviourBase releaseCycleBehaviour = proxy?.Context?.Behaviours?.ReleaseBehaviour;
            if (releaseCycleBehaviour?.IsVersionEntity(proxy.PrimaryEntity) == false)
            {
                var version = releaseCycleBehaviour.GetLastVersionEntity(proxy.PrimaryEntity, token, strategy);
                if (version != null) retProxy = ProxyBase.Get(token.Context, version, proxy.DefiningShape);
            }

            if (!PermissionHelper.IsPermitted(token, retProxy.PrimaryEntity, PermissionType.ShowElement))
            {
                return null;
            }

            return retProxy;
        }

        /// <summary>
        /// True when the entity passes the token's personalized filter, or when there is no such
        /// filter or IgnoreScopeFilter is set.
        /// </summary>
        protected bool IsValidByPersonalized(ContextToken token, IEntity entity)
        {
            if (IgnoreScopeFilter)
            {
                return true;
            }

            ViewFilter personalizedViewFilter = token.GetPersonalizedFilter();
            if (personalizedViewFilter == null)
            {
                return true;
            }

            // The resolver handed to the evaluator returns the same entity for any input, and the
            // current UI culture is passed as the culture.
            return StorageFindEntitiesUtility.EvaluateViewFilter(entity, CultureInfo.CurrentUICulture, e => entity, personalizedViewFilter);
        }

        protected bool IsValidByPersonalized(ContextToken token, ProxyBase proxy)
        {
            return IsValidByPersonalized(token, proxy.PrimaryEntity);
        }

        /// <summary>
        /// Sequence form: runs the personalized filter as a query over the given entities, passing
        /// the token's facet view OrderBy, a kind filter of element containers, version containers
        /// and ItemKind.OBJ, and OpenElement as permission type.
        /// </summary>
        protected IEnumerable<IEntity> IsValidByPersonalized(IEnumerable<IEntity> entities, ContextToken token)
        {
            if (IgnoreScopeFilter)
            {
                return entities;
            }

            ViewFilter personalizedViewFilter = token.GetPersonalizedFilter();
            if (personalizedViewFilter == null)
            {
                return entities;
            }

            return StorageFindEntitiesUtility.FindEntities(
                entities,
                new EntityViewQuery(
                    orderByTypes: token.FacetView.OrderBy,
                    attributeFilter: personalizedViewFilter,
                    itemKindFilter: new[] { ItemKind.ElementContainer, ItemKind.VersionContainer, ItemKind.OBJ },
                    contextToken: token, lastVersionStrategy: LastVersionStrategy.DetectFromRole,
                    permissionType: PermissionType.OpenElement
                ));
        }

        /// <summary>
        /// Connection form: queries each connection together with its connected item, adding
        /// ItemKind.CXN to the allowed kinds, and keeps a connected item only when both it and its
        /// connection are found; if the filter drops a connection but keeps its item, that item is
        /// left out for this connection.
        /// </summary>
        protected IEnumerable<IEntity> IsValidByPersonalized(IEnumerable<ConnectionAndConnected<IItem>> connectionsAndTheirConnectedItems, ContextToken token)
        {
            if (IgnoreScopeFilter)
            {
                return connectionsAndTheirConnectedItems.Select(x => x.Connected);
            }

            var personalizedViewFilter = token.GetPersonalizedFilter();
            if (personalizedViewFilter == null)
            {
                return connectionsAndTheirConnectedItems.Select(x => x.Connected);
            }

            var entities = StorageFindEntitiesUtility.FindEntities(
                entities: connectionsAndTheirConnectedItems.SelectMany(x => StorageUtility.Yield<IItem>(x.Connection, x.Connected)),
                args: new EntityViewQuery(
                    orderByTypes: token.FacetView.OrderBy,
                    attributeFilter: personalizedViewFilter,
                    itemKindFilter: new[] { ItemKind.ElementContainer, ItemKind.VersionContainer, ItemKind.OBJ, ItemKind.CXN },
                    contextToken: token, lastVersionStrategy: LastVersionStrategy.DetectFromRole,
                    permissionType: PermissionType.OpenElement
                ));

            // Surviving primary keys go into a hash set for membership tests; the result keeps the
            // input order of connectionsAndTheirConnectedItems, not the query's order.
            var foundEntities = entities.Select(x => x.PrimaryKey).ToHashSet();
            return connectionsAndTheirConnectedItems
                .Where(x => foundEntities.Contains(x.Connection.PrimaryKey) && foundEntities.Contains(x.Connected.PrimaryKey))
                .Select(x => x.Connected);
        }

        /// <summary>
        /// Prefers the proxy's defining shape, then its relation entity when that is a shape, then
        /// its hierarchical shape.
        /// </summary>
        protected IShape GetShape(ContextToken token, ProxyBase contextProxy)
        {
            IEntity relEntity = contextProxy.RelationEntity;
            return (contextProxy?.DefiningShape) ?? ((relEntity as IShape) ?? (contextProxy == null ? null : contextProxy.HierarchicalShape));
        }

        /// <summary>
        /// An empty filter list accepts any type; lookup is case-insensitive.
        /// </summary>
        protected internal bool ContainsRelatedFilter(string type)
        {
            return RelatedFilters.Count == 0 || RelatedFilters.ContainsKey(type);
        }

        protected internal bool ContainsRelationFilter(string type)
        {
            return RelationFilters.Count == 0 || RelationFilters.ContainsKey(type);
        }

        /// <summary>
        /// Creates a <see cref="ContextToken"/> based on the <see cref="ContextToken"/> of the form for which this related context is created.
        /// </summary>
        /// <param name="baseToken">A <see cref="ContextToken"/> of the form for which this related context is created.</param>
        /// <returns>The created <see cref="ContextToken"/>.</returns>
        public ContextToken CreateRelatedContextToken(ContextToken baseToken)
        {
            // An unset or unknown Facet returns baseToken itself, not a copy, so the caller's
            // facet and view stay in effect.
            if (Facet == null || !baseToken.Context.Rules.Facets.TryGetValue(Facet, out Facet relatedFacet))
                return baseToken;
            // An unset or unknown FacetView falls back to the facet's default view.
            if (FacetView == null || !relatedFacet.Type.FacetViews.TryGetValue(FacetView, out FacetView relatedFacetView))
                relatedFacetView = relatedFacet.DefaultFacetView;
            return new ContextToken(baseToken.Context, baseToken.Role, baseToken.User, relatedFacet, relatedFacetView, baseToken.CancellationToken);
        }

        /// <summary>
        /// Represents an <see cref="KeyValuePair{TKey,TValue}"/> to an type as the key and a proeprty like <see cref="MultiSelection"/> as the value.
        /// </summary>
        public class DialogFacetViewRef : TypeRef
        {
            /// <summary>
            /// Represents the type of multi selection that can be applied to the dialog.
            /// </summary>
            [XmlAttribute("MultiSelection")]
            [DefaultValue(MultiSelection.None)]
            public MultiSelection MultiSelection { get; set; }

            /// <summary>
            /// The facet name of the element type.
            /// </summary>
            [XmlAttribute("Facet")]
            [DefaultValue(null)]
            public string Facet { get; set; }
        }

        /// <summary>
        /// Describes what multi-selection behaviors a specific type will have with facets.
        /// </summary>
        public enum MultiSelection
        {
            /// <summary>
            /// Defines that no type of selection can be made.
            /// </summary>
            None,
            /// <summary>
            /// Defines that all options can be selected
            /// </summary>
            All,
            /// <summary>
            /// Defines that only the parent element can be selected
            /// </summary>
            ParentOnly,
            /// <summary>
            /// Defines that only simple multi selection is allowed
            /// </summary>
            Simple
        }

        /// <summary>
        /// InputBoxWithHamburger is the zero value, so the initializer on InputMode is what makes
        /// InputBox the default.
        /// </summary>
        public enum Mode
        {
            InputBoxWithHamburger,
            InputBox,
            DropDown
        }

        public enum NavigationType
        {
            ByShapeLocation,
            Full, Main, Detail, NewTab, Disabled, Widget
        }
    }
}
