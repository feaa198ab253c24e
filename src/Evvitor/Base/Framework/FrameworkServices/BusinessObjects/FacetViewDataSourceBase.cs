/*
 * Supplies the shared base for facet view data sources: filter predicates that test a proxy's
 * attribute against a filter setting, settings read at construction, and view and permission
 * defaults that derived types override. It also holds static helpers for merging entities. In the
 * merge path, ChangeReferencesOfUser consolidates subscriptions and rewrites references through
 * ChangeReferencesOfRelatedEntities. It then adds the master user to the slaves' groups and
 * finally removes each slave through the view's data source. Reference rewriting tries one stored
 * procedure call per slave key and otherwise edits "||key||"-delimited string attribute values
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public abstract partial class FacetViewDataSourceBase : IFacetViewDataSource
    {
        #region Private Fields (CleanedUp)

        private const string CREATED_BY_ATTRIBUTE_TYPE_NAME = "AT_CRT_BY";
        private const string ELEMENT_ORPHANED_SERVICE_HOOK_EVENT = "AVTX_EVENT_ELEMENT_ORPHANED";
        private const string PARENT_CHANGED_SERVICE_HOOK_EVENT = "AVTX_EVENT_ELEMENT_PARENT_CHANGED";

        /// <summary>
        /// Predicate taking the token, the proxy, the attribute key and the filter setting; it is
        /// assigned once in the static constructor.
        /// </summary>
        private static readonly Func<ContextToken, ProxyBase, string, KeyValueSetting, bool> _defaultFilter;
        /// <summary>
        /// Keyed by bracketed filter tokens with an invariant, case-insensitive comparer, so "[me]"
        /// finds the "[ME]" entry.
        /// </summary>
        private static readonly Dictionary<string, Func<ContextToken, ProxyBase, string, KeyValueSetting, bool>> _systemFilters;
        private readonly Regex _maskedTextRegex = new MaskedTextRegex();
        private readonly Random _random = new Random();

        private readonly bool _excludeInfoFromValues;

        private readonly string _viewDefinitionName;

        private bool _disableAccessCheck;

        private Facet _facet;

        private Func<ContextToken, ProxyBase, bool> _filter;

        private Dictionary<string, FacetViewGroup> _groups;
        private List<FacetViewGroup> _orderedGroups;

        private IComparer<ProxyBase>? _sortComparer;

        #endregion Private Fields (CleanedUp)

        #region Public Constructors (CleanedUp)

        static FacetViewDataSourceBase()
        {
            _systemFilters = new Dictionary<string, Func<ContextToken, ProxyBase, string, KeyValueSetting, bool>>(StringComparer.InvariantCultureIgnoreCase)
            {
                {
                    "[ME]",
                    (t, e, p, s) =>
                    {
                        // True when the origin key referenced by property p of the primary entity
                        // equals the current user's origin key, i.e. the entity points at the user
                        // running the query.
                        var user = e.Context.Storage.CurrentUserEntity;
                        var originKey = RelatedEntitiesContext.GetOriginKey(e.PrimaryEntity, p, null);
                        return user.OriginKey.Equals(originKey);
                    }
                },
                {
                    "[ISNEW]",
                    (t, e, p, s) =>
                    {
                        // Age is measured against now in the context's time zone; for example,
                        // with IsNewInDays set to 7, an entity created 3.5 days ago passes, while
                        // one created exactly 7 days ago does not.
                        var created = e.PrimaryEntity.GetAttributeValue<DateTime>(p, s.Culture);
                        var age = CommonUtility.TimeZoneNow(e.Context.TimeZone).Subtract(created);
                        return age.TotalDays < e.Context.Properties.GetValue<int>("Filter.Settings.IsNewInDays");
                    }
                }
            };
            _defaultFilter = (t, e, p, s) =>
            {
                // A fine-tune filter with the same name and culture, defined for the entity's
                // selectable type, replaces the incoming setting for the rest of this predicate.
                if (t.FacetView.SelectableTypes.TryGetValue(e.PrimaryEntityType.Key, out var fineTuneOption)
                    && fineTuneOption.TryGetFilter(s.Name, s.Culture, out var fineTuneSetting))
                {
                    s = fineTuneSetting;
                }
                var attributeValue = e.GetAttributeValue(p, s.Culture == CultureInfo.InvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture());
                if (attributeValue == null)
                {
                    attributeValue = e.GetAttributeValue(p, CultureInfo.InvariantCulture);
                }
                if (attributeValue == null)
                {
                    var entityType = e.PrimaryEntityType;
                    // A missing value passes only when the entity type does not define the
                    // attribute at all; a defined but empty attribute fails the filter.
                    return !entityType.AttributeTypes.ContainsKey(p); //The filter is fulfilled, if property doesn't exist
                }
                
                // Space-separated filter values are treated as alternatives only for
                // selection-value attributes with a string value; for example, filter "red blue"
                // matches an attribute holding "blue".
                if (attributeValue is string multipleValues
                    && s.Value != null && s.Value.Contains(" ") //Multiple filtering values, separated by space
                    && e.Context.Method.AttributeTypes.TryGetValue(p, out var attributeType)
                    && attributeType.DataType == AttributeDataType.SelectionValue)
                {
                    var filterValues = s.SplitValueToHashSet();
                    return filterValues.Contains(multipleValues); //Filter property has one the filtered values
                }
                // All other cases use an exact, case-sensitive comparison, and non-string values
                // are compared through their JSON form.
                return s.Value == (attributeValue as string ?? attributeValue.ToJson());
            };
        }

        /// <summary>
        /// Each absent setting leaves its field at null or false, and the boolean settings are
        /// converted only when present.
        /// </summary>
        protected FacetViewDataSourceBase(SettingsBase settings)
        {
            KeyValueSetting setting;
            _viewDefinitionName = settings.TryGetValue("ViewDefinition", out setting) ? setting.Value : null;
            AllowAllPropertiesOnEmptyPrimaryTypeFilters = settings.TryGetValue("AllowAllProperties", out setting) && setting.ValueToBool();
            _excludeInfoFromValues = settings.TryGetValue("ExcludeInfoFromValues", out setting) && setting.ValueToBool();
        }

        #endregion Public Constructors (CleanedUp)

        #region Properties (CleanedUp)

        public ContentDefinition ContentDefinition { get; private set; }

        public IContext Context { get; private set; }

        /// <summary>
        /// Sorting on select is disabled exactly when the view is not hierarchical.
        /// </summary>
        public virtual bool DisableSortingOnSelect
        {
            get
            {
                return !IsHierarchical;
            }
        }

        public IEventLog EventLog { get; private set; }

        public virtual bool IsHierarchical
        {
            get
            {
                // Non-combined views test the Hierarchical flag bit directly, while combined views
                // take the answer from their default atomic facet view.
                if ((FacetView.Type & FacetViewType.CombinedView) != FacetViewType.CombinedView)
                {
                    return (FacetView.Type & FacetViewType.Hierarchical) == FacetViewType.Hierarchical;
                }
                return FacetView.DefaultAtomicFacetView.IsHierarchical;
            }
        }

        /// <summary>
        /// Defaults to false; derived sources override this and the sorting flag below when their
        /// storage can filter or sort.
        /// </summary>
        public virtual bool IsServerSideFilteringSupported
        {
            get
            {
                return false;
            }
        }

        public virtual bool IsServerSideSortingSupported
        {
            get
            {
                return false;
            }
        }

        public int Limit
        {
            get
            {
                return ContentDefinition.Limit;
            }
        }

        public virtual bool MapToEditorMode
        {
            get
            {
                return false;
            }
        }

        public string ViewDefinitionName
        {
            get
            {
                return _viewDefinitionName;
            }
        }

        /// <summary>
        /// Empty by default; derived sources add the feature names they depend on.
        /// </summary>
        protected internal virtual HashSet<string> RequiredFeatures { get; } = new HashSet<string>();

        protected bool AllowAllPropertiesOnEmptyPrimaryTypeFilters { get; set; }

        protected string DebuggerDisplay
        {
            get
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// This and the Required*Permission properties below are defaults meant to be overridden
        /// per data source.
        /// </summary>
        protected virtual bool DoNotCalculatePermissionsDuringInsert
        {
            get
            {
                return false;
            }
        }

        protected Facet Facet
        {
            get
            {
                return _facet;
            }
        }

        protected FacetView FacetView { get; private set; }

        protected virtual PermissionType RequiredGetRootEntitiesPermission
        {
            get
            {
                return PermissionType.OpenElement;
            }
        }

        protected virtual PermissionType RequiredInsertPermission
        {
            get
            {
                return PermissionType.NewElement;
            }
        }

        protected virtual PermissionType RequiredRemovePermission
        {
            get
            {
                return PermissionType.DeleteElement;
            }
        }

        protected virtual IComparer<ProxyBase> SortComparer { get; }

        #endregion Properties (CleanedUp)

        #region Protected Methods (CleanedUp)

        /// <summary>
        /// Returns without doing anything for a null token, master or slave list, or for an empty
        /// slave list, so callers need not guard these cases.
        /// </summary>
        protected static void ChangeReferencesOfRelatedEntities(ContextToken token, ProxyBase masterProxy, IEnumerable<ProxyBase> slaveProxies, IEnumerable<IEntity>? referencedEntities = null)
        {
            if (token == null || masterProxy == null || slaveProxies == null || slaveProxies.IsEmpty())
            {
                return;
            }
            var context = token.Context;
            var storage = context.Storage;
           
            var masterKey = masterProxy.OriginKey;
            // Slave origin keys are deduplicated, so each key is processed once by either path.
            var slaveKeys = new HashSet<string>(slaveProxies.Select(p => p.PrimaryEntity.OriginKey));
            //Optimization via stored procedure
            try
            {
                // The storage is first asked which commands it supports; with stored procedure
                // support, each slave key is replaced server-side and the method returns without
                // running the fallback below.
                var command = new EntityQuerySupport();
                if (storage.Execute(command)
                    && command.SupportedCommandTypes.Contains(typeof(IExecuteStoredProcedureCommand)))
                {
                    foreach (var slaveKey in slaveKeys)
                    {
                        var cmd = new ExecuteStoredProcedureCommand("evvitor.[ReplaceOriginKeyInReferences]");
                        cmd.Parameters.Add("@oldOriginKey", slaveKey);
                        cmd.Parameters.Add("@newOriginKey", masterKey);
                        storage.Execute(cmd);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and execution continues into the fallback, which also
                // covers keys the stored procedure may already have replaced.
                LoggingUtility.LogException(ex);
                //Implicit fallback to default mode
            }

            // The search builds one Contains filter per pair of linked-entity or related attribute
            // type and slave key, ORs them together, and runs with PermissionType.None.
            var referencesToSlaveEntities = StorageFindEntitiesUtility.FindEntities(
                storage,
                Enumerable.Empty<OrderByAttribute>(),
                -1,
                null,
                null,
                new Or(token.Context.Method.AttributeTypes.Values.Where(a => a.DataType == AttributeDataType.LinkedEntity || a.DataType == AttributeDataType.Related)
                    .SelectMany(a => slaveKeys.Select(k => new ViewAttributeFilter(a.Key, "||" + k + "||", ViewAttributeFilter.ViewAttributeFilterOperator.Contains)))),
                CultureInfo.InvariantCulture,
                null,
                null,
                null,
                LastVersionStrategy.DetectFromRole,
                PermissionType.None);

            // Caller-supplied entities are merged with the search results, and only
            // invariant-culture attributes whose string value contains a delimited slave key are
            // kept.
            var referencedAttributes = (referencedEntities?? Enumerable.Empty<IEntity>())
                .Union(referencesToSlaveEntities) //Overkill but we must be sure
                .SelectMany(e => e.GetAttributes(null, new[] { CultureInfo.InvariantCulture })
                .Where(a =>
                {
                    var v = a.Value;
                    return v is string s
                        && slaveKeys.Any(k => s.Contains("||" + k + "||"));
                }));

            // Matches any slave key preceded and followed by "||"; only the key and the trailing
            // "||" are consumed, and the keys are escaped so they match literally.
            var lookOutRegex = new Regex(@"(?<=\|\|)(?:" + string.Join("|", slaveKeys.Select(Regex.Escape)) + @")\|\|");
            foreach (var m in referencedAttributes)
            {
                var value = m.Value as string;
                // Worked example with master M: "||A||S1||S2||" first becomes "||A||M||S2||", then
                // "||A||M||"; if M is already present, "||M||S1||" simply becomes "||M||".
                if (!value.Contains("||" + masterKey + "||")) //Master was not involved before
                {
                    // The count of 1 makes only the first slave occurrence take the master's
                    // place, preserving its position in the list.
                    value = lookOutRegex.Replace(m.Value as string, masterKey + "||", 1); //Replace first slave occurence by master
                }
                m.Value = lookOutRegex.Replace(value, string.Empty); //Remove all remaining slaves
            }
        }


        /// <summary>
        /// Changes groups references from slave proxies to master proxy.
        /// Deletes slave proxies.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="masterProxy"></param>
        /// <param name="slaveToken"></param>
        /// <param name="slaveProxies"></param>
        protected static void ChangeReferencesOfUser(ContextToken token, ProxyBase masterProxy, ContextToken slaveToken, IEnumerable<ProxyBase> slaveProxies)
        {
            #region Parameter check

            // Null arguments throw, and any slave whose primary entity is not an IUser throws
            // before the empty check; an empty slave list returns without changes.
            if (token == null)
            {
                throw new ParameterException(nameof(token));
            }
            if (masterProxy == null)
            {
                throw new ParameterException(nameof(masterProxy));
            }
            if (slaveToken == null)
            {
                throw new ParameterException(nameof(slaveToken));
            }
            if (slaveProxies == null)
            {
                throw new ParameterException(nameof(slaveProxies));
            }
            if (slaveProxies.Any(p => !(p.PrimaryEntity is IUser)))
            {
                throw new InvalidOperationException("At least one slave user was null.");
            }
            if (slaveProxies.IsEmpty())
            {
                return;
            }

            #endregion Parameter check

            // Replace references of users in Filter PermaLink settings
            // and delete users.
            // Registered watch lists and filters are not changed or deleted.
            PermaLinkUtility.ConsolidateSubscriptions(token, masterProxy, slaveProxies);
            // No referenced entities are passed, so only the stored procedure or the attribute
            // search locates the references to rewrite.
            ChangeReferencesOfRelatedEntities(token, masterProxy, slaveProxies);
            var masterUser = masterProxy.PrimaryEntity as IUser;
            // Distinct visits each group once, and the ContainsUser check keeps the master from
            // being added twice.
            foreach (var userGroup in slaveProxies.SelectMany(p => (p.PrimaryEntity as IUser).GetUserGroups()).Distinct())
            {
                if (!userGroup.ContainsUser(masterUser))
                {
                    userGroup.AddUser(masterUser);
                }
            }
            // Slaves are removed last, after subscriptions, references and group memberships have
            // been moved to the master.
            foreach (var slaveProxy in slaveProxies)
            {
                token.FacetView.DataSource.Remove(token, slaveProxy);
            }
        }

        /// <summary>
        /// Defaults to true; only a setting named exactly "EditPermissionsRequired"
        /// (case-sensitive) whose value parses as a bool changes it, so "false" yields false while
        /// "no" keeps true.
        /// </summary>
        protected static bool EditPermissionsRequired(ContextToken token)
        {
            var result = true;
            var editPermissionsRequiredSetting = token.FacetView.Settings.FirstOrDefault(s => s.Name.Equals("EditPermissionsRequired"));
            if (editPermissionsRequiredSetting != null && bool.TryParse(editPermissionsRequiredSetting.Value, out var editPermissionsRequired))
            {
                result = editPermissionsRequired;
            }
            return result;
        }

        /// <summary>
        /// Returns null when the token, the proxy or the context's release behaviour is missing;
        /// otherwise the release behaviour decides.
        /// </summary>
        protected static ProxyBase InferElementContainerFromProxy(ContextToken token, ProxyBase proxy)
        {
            if (token == null)
            {
                return null;
            }
            if (proxy == null)
            {
                return null;
            }
            var releaseBehaviour = token.Context.Behaviours?.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return null;
            }
            return releaseBehaviour.InferElementContainerFromProxy(token, proxy);
        }

        /// <summary>
        /// Has the same null rules as InferElementContainerFromProxy, but delegates to the release
        /// behaviour's version inference.
        /// </summary>
        protected static ProxyBase InferVersionFromProxy(ContextToken token, ProxyBase proxy)
        {
            if (token == null)
            {
                return null;
            }
            if (proxy == null)
            {
                return null;
            }
            var releaseBehaviour = token.Context.Behaviours?.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return null;
            }
            return releaseBehaviour.InferVersionFromProxy(token, proxy);
        }

        /// <summary>
        /// Checks if parent and child type are possible to be in a hierarchical relationship from selected element type and the facet view settings.
        /// </summary>
        /// <param name="token">the token</param>
        /// <param name="elementType">the selected element type</param>
        /// <param name="relationType">the definition of the relation type</param>
        /// <returns>True, if parent, child and element type are "valid" in a hierarchical relation.</returns>
        protected static bool IsPossibleHierarchicalRelation(ContextToken token, ElementType elementType, HierarchicalElementRelationType relationType)
        {
            // True only when the element type's mapped primary type is the relation's parent type
            // and AutoCreated is 0; the child type is not examined.
            var mappedPrimary = elementType.GetPrimaryMappedEntityType(token.Context).Name;
            if (relationType.ParentPrimaryType == mappedPrimary //element type is parent
                && relationType.AutoCreated == 0
                )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null view throws, while a null parent or child, or one from a different facet type,
        /// yields false instead.
        /// </summary>
        protected static bool IsValidHierarchicalRelation(FacetView facetView, ProxyBase parent, ProxyBase child)
        {
            if (facetView == null)
            {
                throw new ParameterException(nameof(facetView));
            }
            if (parent == null)
            {
                return false;
            }
            if (child == null)
            {
                return false;
            }
            if (parent.FacetType != child.FacetType)
            {
                return false;
            }
            // The lookup maps parent type names to child type names; with relations A→B and A→C,
            // parent A with child C is valid, while parent B with child A is not.
            var e = facetView.FacetType.OrderedHierarchicalElementRelationTypes
                .ToLookup(r => r.ParentPrimaryType, r => r.ChildPrimaryType);
            return e[parent.PrimaryEntityType.Name].Contains(child.PrimaryEntityType.Name);
        }

        #endregion Protected Methods (CleanedUp)

        #region Private Methods (CleanedUp)

        /// <summary>
        /// Replaces the relation item linking parent and child with a new one from newParent,
        /// keeping the orientation set by CxnDirection; it returns false when no existing relation
        /// is found.
        /// </summary>
        private static bool ChangeParentForItemMappedRelation(IItem? parent, IItem? child, IItem newParent, HierarchicalElementRelationType relationType)
        {
            switch (relationType.CxnDirection)
            {
                case CxnDirection.FromParentToChild:
                    // Among the parent's relation items of the mapped type, the match is the one
                    // whose first target has the child's origin key.
                    var itemRelation = parent
                        ?.GetTargetItems(relationType.PrimaryMapping.EntityTypeString)
                        .FirstOrDefault(c => c.GetTargetItems().First().OriginKey == child?.OriginKey);
                    if (itemRelation == null)
                    {
                        return false;
                    }
                    // The old relation is deleted before the new one is connected, so the child
                    // never has both parents at once.
                    itemRelation.Storage.Delete(itemRelation.PrimaryKey);
                    StorageUtility.Connect(newParent, child, out _, out _, out _, out _, it => it.Name == relationType.PrimaryMapping.EntityTypeString, Direction.Both, false);
                    break;

                case CxnDirection.FromChildToParent:
                    var itemRelation2 = child
                        ?.GetTargetItems(relationType.PrimaryMapping.EntityTypeString)
                        .FirstOrDefault(c => c.GetTargetItems().First().OriginKey == parent?.OriginKey);
                    if (itemRelation2 == null)
                    {
                        return false;
                    }
                    itemRelation2.Storage.Delete(itemRelation2.PrimaryKey);
                    // In the reverse direction the connection runs from the child to the new
                    // parent, matching how the deleted relation was stored.
                    StorageUtility.Connect(child, newParent, out _, out _, out _, out _, it => it.Name == relationType.PrimaryMapping.EntityTypeString, Direction.Both, false);
                    break;
            }
            // Any CxnDirection other than the two handled cases skips the switch and reports true
            // without changing anything.
            return true;
        }

        #endregion Private Methods (CleanedUp)
    }
}
