/*
 * Turns a view request (filters, ordering, paging, permission type, hierarchy, culture) into one
 * T-SQL command string over the evvitor Entity, Attribute, SearchData, Hierarchy and Permission
 * tables. The public entry point works out the current user, whether permission filtering applies
 * and the user's default permission, then hands off to the second overload. That overload
 * evaluates the filters, the search table, the attribute type lists, paging and ordering, and
 * nests the SQL in layers. An inner search reads entities and optionally integrated container
 * elements and pivots attribute values; a permission subquery may wrap it; an outer select adds
 * totals and optional page numbering. A single OrderByDefinitions instance feeds every layer, so
 * the ordering columns are carried through each wrap. When a hierarchy is requested, the text
 * refers to @tenant, @hierarchyName and @depth, which the executing code has to bind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Plugin.DatabaseStorage;
using Evvitor.Plugin.DatabaseStorage.SqlServer;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlQueryGenerators
{
    /// <summary>
    /// Holds no state: each helper returns its SQL fragments through return values or out
    /// parameters, and the second GetViewArgsSearchCommand stitches them together.
    /// </summary>
    public static class ViewArgsCommandBuilder
    {
        /// <summary>
        /// An aggregation with no child filters renders as "()" in CreateAggregationConditions, so
        /// this value marks an attribute condition that must be dropped rather than appended.
        /// </summary>
        private const string EMPTY_BRACES = @"()";

        /// <summary>
        /// Converts a <see cref="IViewArgs" /> into an <see cref="ISqlQueryGenerator"/>
        /// </summary>
        /// <param name="storage">The Storage where this request is sent against.</param>
        /// <param name="tenant">The selected installation.</param>
        /// <param name="viewArgs">The <see cref="IViewArgs"/>.</param>
        /// <param name="searchableAttributes">The attribute types that are searchable.</param>
        /// <param name="selectedEntity">The selected <see cref="DbEntity"/></param>
        /// <param name="searchNonContainer">Whether to search in integrated documents</param>
        /// <param name="searchContainer">Whether to search for container documents</param>
        /// <param name="commandText">the commandText to return.</param>
        /// <returns>returns command that is able to query for <see cref="EntityViewQuery"/></returns>
        public static void GetViewArgsSearchCommand(DbStorage storage, string tenant, IViewArgs viewArgs, HashSet<string> searchableAttributes, out DbEntity selectedEntity, out bool searchNonContainer, out bool searchContainer, out string commandText)
        {
            // Stays null when there is no context token, which later makes the filter helpers fall
            // back to the user service for the [ME] placeholder.
            string currentUserOriginKey = viewArgs.ContextToken?.User.OriginKey;
            // Only a DbEntity parent yields a key; any other parent, or no hierarchy, gives
            // Guid.Empty, which is still embedded in the hierarchy join if a hierarchy object
            // exists.
            Guid currentHierarchicalParent = viewArgs.Hierarchy?.Parent is DbEntity hierarchicalEntity ? hierarchicalEntity.EntityKey : Guid.Empty;
            // The loaded user may be null; everything below checks for that before using it.
            var dbCurrentUserEntity = StorageUtility.LoadByOriginKey<DbUser>(storage, currentUserOriginKey);
            Guid currentUserEntityKey = dbCurrentUserEntity?.EntityKey ?? Guid.Empty;
            // Permission filtering needs a stored user row to match Permission.UserKey, so without
            // one the request is treated as unrestricted.
            var permissionType = dbCurrentUserEntity is not null ? viewArgs.PermissionType : PermissionType.None;

            if (permissionType != PermissionType.None)
            {
                // Callers with no token, or users permitted everywhere or privileged, skip the
                // permission join entirely.
                if (viewArgs.ContextToken is null || UserUtility.IsPermittedEverywhereOrPrivileged(viewArgs.ContextToken.User))
                {
                    permissionType = PermissionType.None;
                }
            }

            // Null when no filtering happens; otherwise the stored user's default permission for
            // the requested type, which later decides whether a missing Permission row means allow
            // or deny.
            bool? currentUserIsDefaultPermitted =
                permissionType == PermissionType.None ? null
                : dbCurrentUserEntity is null ? null
                : dbCurrentUserEntity
                    .GetDefaultPermissions()
                    .IsPermitted(viewArgs.PermissionType);

            if (permissionType != PermissionType.None)
            {
                currentUserIsDefaultPermitted = dbCurrentUserEntity?.GetDefaultPermissions().IsPermitted(viewArgs.PermissionType);
            }

            // The inner overload reads viewArgs.PermissionType to decide on the permission wrap,
            // so when filtering was switched off above, the request is rebuilt with
            // PermissionType.None; otherwise the permission join would still be emitted.
            if (permissionType == PermissionType.None && viewArgs.PermissionType != Base.Framework.PermissionType.None)
            {
                viewArgs = new EntityViewQuery(
                    viewArgs.OrderByTypes,
                    viewArgs.Paging,
                    viewArgs.EntityTypeFilter,
                    viewArgs.TypeStringFilter,
                    viewArgs.AttributeFilter,
                    viewArgs.Culture,
                    viewArgs.ItemKindFilter,
                    viewArgs.ContextToken,
                    viewArgs.LastVersionStrategy,
                    Evvitor.Base.Framework.PermissionType.None,
                    viewArgs.Hierarchy);
            }

            // Without a token the default Role is used, which affects the Viewer-only version
            // filtering and the last-version strategy.
            Role currentRole = viewArgs.ContextToken?.Role ?? default(Role);
            // GetValueOrDefault turns null into false; null only occurs when permission filtering
            // is off, so the flag then has no effect.
            GetViewArgsSearchCommand(viewArgs, tenant, searchableAttributes, currentUserOriginKey, currentUserIsDefaultPermitted.GetValueOrDefault(), currentUserEntityKey, currentHierarchicalParent, currentRole, out selectedEntity, out searchNonContainer, out searchContainer, out commandText);
        }

        /// <summary>
        /// Converts a <see cref="IViewArgs" /> into an <see cref="ISqlQueryGenerator"/>
        /// </summary>
        /// <param name="viewArgs">The <see cref="IViewArgs"/>.</param>
        /// <param name="tenant">The selected installation.</param>
        /// <param name="searchableAttributes">The attribute types that are searchable.</param>
        /// <param name="currentUserOriginKey">The current user origin key, for personalized view filters. </param>
        /// <param name="currentUserIsDefaultPermitted">Whether the current user is permitted by default.</param>
        /// <param name="currentUserEntityKey">The entity key of the current user entity, if any, for permission filtering. </param>
        /// <param name="currentHierarchicalParent">The EntityKey of a parent entity if a hierarchical View is asked for.</param>
        /// <param name="currentRole">The current role, for version filtering. </param>
        /// <param name="selectedEntity">The selected <see cref="DbEntity"/></param>
        /// <param name="searchNonContainer">Whether to search in integrated documents</param>
        /// <param name="searchContainer">Whether to search for container documents</param>
        /// <param name="commandText">the commandText to return.</param>
        /// <returns>returns command that is able to query for <see cref="EntityViewQuery"/></returns>
        public static void GetViewArgsSearchCommand(
            IViewArgs viewArgs,
            string tenant,
            HashSet<string> searchableAttributes,
            string currentUserOriginKey,
            bool currentUserIsDefaultPermitted,
            Guid currentUserEntityKey,
            Guid currentHierarchicalParent,
            Role currentRole,
            out DbEntity selectedEntity,
            out bool searchNonContainer, 
            out bool searchContainer,
            out string commandText)
        {
            // Tenant is spliced into N'...' literals, so single quotes are doubled first, e.g. A'B
            // becomes A''B; OrderByDefinitions and all later helpers receive this escaped form.
            tenant = tenant?.Replace("'", "''");
            // Decides between the SearchData and Attribute tables, and whether any
            // null-or-whitespace operator needs outer joins so that entities lacking an attribute
            // survive.
            EvaluateSearchForViewArgs(viewArgs, searchableAttributes, out bool useSearchData, out bool containsIsNullOrWhitespace);
            // The bracketed list becomes the pivot columns and the quoted list the s.Type IN list;
            // both are empty when there are no attribute filter keys.
            EvaluateTypesForSqlEmbedding(viewArgs, out string typeListBraced, out string typeListQuoted);
            // These are loose per-attribute preselections on s.Type/s.Value; the exact boolean
            // logic is applied separately through attributeCondition in the outer query.
            IEnumerable<string> attributeFilter = CreateAttributeFilterConditionsForInnerSearch(viewArgs.AttributeFilter, currentUserOriginKey, useSearchData);
            var orderBy = new OrderByDefinitions(viewArgs, tenant, searchableAttributes);
            // Built against the pivoted m.* columns, so it can express And/Or nesting that the
            // inner or-joined preselection cannot.
            string attributeCondition = CreateConditions(viewArgs.AttributeFilter, currentUserOriginKey);

            // The condition follows permissionCondition in the outer WHERE and needs a leading
            // "and", e.g. "(m.X = N'1')" becomes "and (m.X = N'1')"; null and the bare "()" case
            // are cleared to empty instead.
            if (!string.IsNullOrWhiteSpace(attributeCondition) && attributeCondition != "()")
            {
                attributeCondition = @"and " + attributeCondition;
            }
            if (attributeCondition == null || EMPTY_BRACES.Equals(attributeCondition))
            {
                attributeCondition = string.Empty;
            }

            // Must run before paging, because the selected entity it extracts decides whether the
            // paging layers are used.
            EvaluateFiltersForSqlEmbedding(viewArgs, out selectedEntity, out string entityTypeFilterListQuoted, out string typeStringFilterListQuoted, out string itemKindStringFilterNonContainerList, out string itemKindStringFilterContainerList, out searchNonContainer, out searchContainer);
            // Paging's row_number uses the same ORDER BY expression as the final query, so page
            // numbers match the displayed order.
            EvaluatePagingForSqlEmbedding(viewArgs, orderBy.OrderByExpression, selectedEntity, out string pagingSupportColumnsOrTop, out bool usePaging);

            string innerSearchAccess;
            string additionalSelect;
            // additionalSelect comes back non-empty only when container documents are searched, so
            // the outer select exposes the version columns only then.
            innerSearchAccess = PrepareIViewArgsInnerSearchCommandText(viewArgs, currentHierarchicalParent, entityTypeFilterListQuoted, typeStringFilterListQuoted, itemKindStringFilterNonContainerList, itemKindStringFilterContainerList, typeListBraced, typeListQuoted, attributeFilter, orderBy, searchNonContainer, searchContainer, useSearchData, containsIsNullOrWhitespace, currentRole, tenant, out additionalSelect);

            string permissionSearch;
            string permissionCondition;

            // With PermissionType.None, permissionSearch stays empty and permissionCondition is
            // "0=0", so the outer query selects straight from the inner search.
            EmbedInnerSearchInPermissionsForSqlEmbedding(viewArgs.PermissionType, currentUserEntityKey, currentUserIsDefaultPermitted, searchContainer, innerSearchAccess, typeListBraced, tenant, orderBy, out permissionSearch, out permissionCondition);
            // The generated text begins with a newline, so this SQL comment marker ends on its own
            // line and does not swallow the select.
            commandText = $"--IViewArgs" + PrepareIViewArgsCommandText(viewArgs, pagingSupportColumnsOrTop, additionalSelect, innerSearchAccess, permissionSearch, permissionCondition, attributeCondition, usePaging, selectedEntity, orderBy);
        }

        /// <summary>
        /// Prepares the command text.
        /// </summary>
        /// <param name="viewArgs">The view parameters.</param>
        /// <param name="pagingSupportColumnsOrTop">The SQL top clause or columns used to support paging.</param>
        /// <param name="additionalSelect">Additional selects for deep searching.</param>
        /// <param name="innerSearchAccess">The inner search access SQL.</param>
        /// <param name="permissionSearch">The permission search SQL.</param>
        /// <param name="permissionCondition">The permission condition SQL.</param>
        /// <param name="attributeCondition">The attribute condition SQL.</param>
        /// <param name="usePaging">Whether to includepaging.</param>
        /// <param name="selectedEntity">The <see cref="DbEntity"/> that should be selected on the current page.</param>
        /// <param name="orderBy">The evaluated order by and joins.</param>
        /// <returns>System.String.</returns>
        private static string PrepareIViewArgsCommandText(
            IViewArgs viewArgs,
            string pagingSupportColumnsOrTop,
            string additionalSelect,
            string innerSearchAccess,
            string permissionSearch,
            string permissionCondition,
            string attributeCondition,
            bool usePaging,
            DbEntity selectedEntity,
            OrderByDefinitions orderBy)
        {
            // Reads from the permission wrapper when there is one, otherwise from the inner
            // search; count(*) over() is evaluated before TOP, so every row carries the total
            // match count rather than the page size.
            var preparedQuery = @"
                                    select " + pagingSupportColumnsOrTop + @"
                                                m.EntityKey,
                                                m.EntityType" + additionalSelect + @" , count(*) over() as totalCount
                                            from " + (string.IsNullOrEmpty(permissionSearch) ? innerSearchAccess : permissionSearch) + @"
                                            where " + permissionCondition + @"
                                                " +
                                                attributeCondition;
            // Paging wraps the query three times: r supplies Row and IsSelected, x derives Page
            // from Row, and y computes IsSelectedPage as a running maximum ordered by page.
            if (usePaging)
            {
                var where = string.Empty;

                // With a selected entity, only its page is kept; otherwise only the requested
                // page. E.g. PageSize 50 with the selected row at Row 120 gives Page 3; pages 1
                // and 2 get IsSelectedPage 0 and pages from 3 on get 3, so the y.Page =
                // y.IsSelectedPage filter keeps page 3 only.
                if (selectedEntity is not null || viewArgs.Paging?.Page > 1) 
                {
                    where = @"where " + (selectedEntity is null ? string.Format("y.Page = {0}", viewArgs.Paging.Page) : "y.Page = y.IsSelectedPage");
                }
                // Row is zero based, so (Row/PageSize)+1 puts rows 0 to 49 on page 1 and row 50 on
                // page 2 for the default size of 50; additionalSelect is passed twice so the
                // version columns pass through both inner layers.
                return string.Format(@"
                    select
                        y.EntityKey, y.EntityType, y.[Page]{0} , y.totalCount as totalCount
                    from (
                            select
                                *,
                               max(case when x.IsSelected > 0 then x.Page when x.IsSelected <= 0 then 0 end) over (order by x.Page) as IsSelectedPage
                            from (
                                    select
                                        r.Row,
                                        (r.Row/{1})+1 as Page,
                                        r.EntityKey,
                                        r.EntityType,
                                        r.IsSelected{2}
                                        ,r.totalCount as totalCount
                                    from ( {3}
                                        ) r
                                    ) x
                                ) y
                            {4}
                            order by
                                y.Row", additionalSelect, viewArgs.Paging?.PageSize ?? 50, additionalSelect, preparedQuery, where);
            }
            else
            {
                // On page 1 without a selection, TOP from pagingSupportColumnsOrTop already limits
                // the rows, so only the ORDER BY is added.
                return preparedQuery
                            + @"
                            " + orderBy.OrderByExpression;
            }
        }

        /// <summary>
        /// Prepares the view args inner search command text.
        /// </summary>
        /// <param name="viewArgs">The <see cref="IViewArgs"/>.</param>
        /// <param name="currentHierarchicalParent">The hierarchical parent.</param>
        /// <param name="entityTypeFilterListQuoted">The entity type filter list quoted.</param>
        /// <param name="typeStringFilterListQuoted">The type string filter list quoted.</param>
        /// <param name="itemKindStringFilterNonContainerList">The item kind string filter container list.</param>
        /// <param name="itemKindStringFilterContainerList">The item kind string filter container list.</param>
        /// <param name="typeListBraced">The type list braced.</param>
        /// <param name="typeListQuoted">The type list quoted.</param>
        /// <param name="attributeFilter">The attribute filter.</param>
        /// <param name="orderBy">The evaluated order by and joins.</param>
        /// <param name="searchNonContainer">Set this to true to search in integrated documents.</param>
        /// <param name="searchContainer">Set this to true to search for container documents.</param>
        /// <param name="useSearchData"><c>true</c> if to use the SearchData table.</param>
        /// <param name="containsIsNullOrWhitespace"><c>true</c> if the filters contain a "NULLOrWhiteSpace" operator.</param>
        /// <param name="currentRole">The current role, for version filtering.</param>
        /// <param name="tenant">The tenant.</param>
        /// <param name="additionalSelect">Additional select columns for deep search.</param>
        /// <returns>System.String.</returns>
        private static string PrepareIViewArgsInnerSearchCommandText(
            IViewArgs viewArgs,
            Guid currentHierarchicalParent,
            string entityTypeFilterListQuoted,
            string typeStringFilterListQuoted,
            string itemKindStringFilterNonContainerList,
            string itemKindStringFilterContainerList,
            string typeListBraced,
            string typeListQuoted,
            IEnumerable<string> attributeFilter,
            OrderByDefinitions orderBy,
            bool searchNonContainer,
            bool searchContainer,
            bool useSearchData,
            bool containsIsNullOrWhitespace,
            Role currentRole,
            string tenant,
            out string additionalSelect)
        {
            // Stays empty unless container documents are searched, because only then do outer
            // layers need the version columns.
            additionalSelect = string.Empty;
            string attributeFilterQuery = null;
            // Joins the per-attribute conditions with "or" so an attribute row passes when it
            // matches any filter, e.g. "and ((s.Type = N'A' and ...) or (s.Type = N'B' ...))";
            // with no conditions, null is concatenated, which adds nothing.
            if (attributeFilter.IsNotEmpty())
            {
                attributeFilterQuery = "and (" + string.Join(" or ", attributeFilter) + ")";
            }

            // A non-null Hierarchy adds an inner join on evvitor.Hierarchy limited by @depth
            // levels below the parent, in both the unversioned and the integrated access.
            bool useHierarchy = viewArgs.Hierarchy is not null;
            // The strategy's name is spliced into the flag column name Is{strategy} on the Entity
            // rows, in the Viewer filter and in the integrated version filter.
            LastVersionStrategy releaseOrLifecycle = StorageAttributes.GetDetectedLastVersionStrategy(currentRole, viewArgs.LastVersionStrategy);

            // Each entity is its own version here (VersionEntityKey = EntityKey). For Viewer, m2
            // is the release version: versions pass when flagged, and elements outside a container
            // pass when they have no release version or that version is flagged (a missing flag
            // counts as 1). Group by removes duplicates from the joins.
            string unversionedAccess =
             @"
                                                        select
                                                            m1.EntityKey,
                                                            m1.EntityType,
                                                            m1.[Type],
                                                            m1.OriginKey as VersionOriginKey,
                                                            m1.EntityKey as VersionEntityKey,
                                                            m1.EntityType as VersionEntityType
                                                        from
                                                            evvitor.Entity m1 with (NOLOCK)
                                                            "
                                                            + (currentRole != Role.Viewer ? "" : @"left outer join evvitor.Entity m2 with (NOLOCK)
                                                            on m1.Tenant = m2.Tenant and m2.EntityKey = m1.ReleaseVersionKey") +
                                                            @"
                                                            "
                                                            + (useHierarchy ? $@"
                                                            inner join evvitor.Hierarchy h with (NOLOCK)
                                                                on h.Tenant = @tenant
                                                                and h.ParentEntityKey = '{currentHierarchicalParent}'
                                                                and h.Name = @hierarchyName
                                                                and h.ChildEntityKey = m1.EntityKey
                                                                and h.ChildLevel <= h.ParentLevel + @depth" : "")
                                                            + @"
                                                        where
                                                            m1.Tenant = N'" + tenant + @"'
                                                            " + (viewArgs.EntityTypeFilter.IsEmpty() ? "" : "and m1.EntityType in (" + entityTypeFilterListQuoted + ")") + @"
                                                            " + (viewArgs.TypeStringFilter.IsEmpty() ? "" : "and m1.Type in (" + typeStringFilterListQuoted + ")") + @"
                                                            " + (string.IsNullOrEmpty(itemKindStringFilterNonContainerList) ? "" : "and isnull(m1.Kind, -1) in (" + itemKindStringFilterNonContainerList + ")") + @"
                                                            " + (string.IsNullOrEmpty(itemKindStringFilterNonContainerList) & searchContainer ? $"and not isnull(m1.Kind, -1) in ({(int)ItemKind.VersionContainer}, {(int)ItemKind.ElementContainer})" : "" ) + @"
                                                            " + (currentRole != Role.Viewer ? "" : $@"and ((m1.Is{releaseOrLifecycle} = 1 and m1.ElementContainerKey is not null) -- VERSIONS
                                                            or ((m1.ReleaseVersionKey is null or m2.Tenant is not null) and m1.ElementContainerKey is null and isnull(m2.Is{releaseOrLifecycle}, 1) = 1)) -- Elements displayed/related to versions") + @"
                                                         group by
                                                            m1.Tenant,
                                                            m1.EntityKey,
                                                            m1.EntityType,
                                                            m1.[Type],
                                                            m1.OriginKey
                                                       ";

            // With attribute types, attribute rows are pivoted into one column per type; max()
            // picks one value per column, so when both the culture value and the invariant (LCID
            // 127) value exist, the larger string wins.
            string unversionedSearch;
            if (!string.IsNullOrWhiteSpace(typeListBraced))
            {
                unversionedSearch = @"(
                                            select piv.EntityKey, piv.EntityType, piv.Type, piv.VersionEntityKey, piv.VersionEntityType, " + typeListBraced + orderBy.OrderBySelect + @"
                                            from (
                                                select v.EntityKey, v.EntityType, v.Type, v.VersionEntityKey, v.VersionEntityType, s.Type as AttributeType, s.Value as AttributeValue
                                                from (" + unversionedAccess + @") v
                                                " + (viewArgs.AttributeFilter?.AllKeys.IsEmpty() == true || containsIsNullOrWhitespace == true ? "left outer" : "") + @" join evvitor." + (useSearchData ? "SearchData" : "Attribute") + @" s with (NOLOCK)
                                                    on s.Tenant = N'" + tenant + @"'
                                                    and s.EntityKey = v.VersionEntityKey
                                                    and s.Type in (" + typeListQuoted + @")
                                                    " + (viewArgs.Culture == null ? "and s.LCID = 127" : $"and s.LCID in ({viewArgs.Culture?.LCID},127)") + @"
                                                    " + attributeFilterQuery + @"
                                                ) d
                                                pivot
                                                (
                                                    max(AttributeValue)
                                                    for AttributeType in (" + typeListBraced + @")
                                                ) piv" + orderBy.OrderByJoins + @"
                                            ) m";
            }
            else
            {
                // Without attribute types there is nothing to pivot; the access query is only
                // wrapped when order columns and their joins must be added.
                if (orderBy.IsEmpty)
                {
                    unversionedSearch = @"(" + unversionedAccess + @") m";
                }
                else
                {
                    unversionedSearch = @"(select v.*" + orderBy.OrderBySelect + @"
                                                from (" + unversionedAccess + @") v" + orderBy.OrderByJoins + @"
                                            ) m";
                }
            }

            /**************************** INTEGRATED ELEMENTS *******************************/

            if (!searchContainer)
            {
                // Entity-only result; additionalSelect stays empty, so the outer select has no
                // version columns.
                return unversionedSearch;
            }

            // Container searches read attributes from the version entity, so the outer layers must
            // carry VersionEntityKey and VersionEntityType.
            additionalSelect =
                            @",
                                                    VersionEntityKey,
                                                    VersionEntityType";

            // Starts from IItem rows, resolves their element container when there is one, and
            // joins the versions whose ElementContainerKey is that container or the item itself;
            // only versions flagged by the strategy pass, and one row results per such version.
            string integratedAccess =
            $@"
                                                        select
                                                            i.EntityKey,
                                                            i.EntityType,
                                                            i.[Type],
                                                            v.OriginKey as VersionOriginKey,
                                                            v.EntityKey as VersionEntityKey,
                                                            v.EntityType as VersionEntityType
                                                        from
                                                            evvitor.Entity i with (NOLOCK)
                                                            left outer join evvitor.Entity ec with (NOLOCK)
                                                                on ec.Tenant = N'{tenant}'
                                                                    and ec.EntityKey = i.ElementContainerKey
                                                            inner join evvitor.Entity v with (NOLOCK)
                                                                on v.ElementContainerKey = isnull(ec.EntityKey, i.EntityKey)
                                                            {(useHierarchy ? $@"inner join evvitor.Hierarchy h with (NOLOCK)
                                                                on h.Tenant = @tenant
                                                                and h.ParentEntityKey = '{currentHierarchicalParent}'
                                                                and h.Name = @hierarchyName
                                                                and h.ChildEntityKey = i.EntityKey
                                                                and h.ChildLevel <= h.ParentLevel + @depth" : "")}
                                                            where i.Tenant = N'{tenant}'
                                                            and i.EntityType = 'IItem'
                                                            {(viewArgs.TypeStringFilter.IsEmpty() ? "" : "and i.[Type] in (" + typeStringFilterListQuoted + ")")}
                                                            {(string.IsNullOrEmpty(itemKindStringFilterContainerList) ? "" : "and i.Kind in (" + itemKindStringFilterContainerList + ")")}
                                                            and v.Tenant = N'{tenant}'
                                                            and v.Is{releaseOrLifecycle} = 1
                                                        ";

            // Same pivot and outer-join rule as the unversioned search, but the attribute values
            // come from c.VersionEntityKey, i.e. the version rather than the item.
            string integratedSearch;
            if (!string.IsNullOrWhiteSpace(typeListBraced))
            {
                integratedSearch = @"(
                                            select piv.EntityKey, piv.EntityType, piv.Type, piv.VersionEntityKey, piv.VersionEntityType, " + typeListBraced + orderBy.OrderBySelect + @"
                                            from (
                                                select c.EntityKey, c.EntityType, c.Type, c.VersionEntityKey, c.VersionEntityType, s.Type as AttributeType, s.Value as AttributeValue
                                                from (" + integratedAccess + @") c
                                                " + (viewArgs.AttributeFilter?.AllKeys.IsEmpty() == true || containsIsNullOrWhitespace == true ? "left outer" : "") + @" join evvitor." + (useSearchData ? "SearchData" : "Attribute") + @" s with (NOLOCK)
                                                    on s.Tenant = N'" + tenant + @"'
                                                    and s.EntityKey = c.VersionEntityKey
                                                    and s.Type in (" + typeListQuoted + @")
                                                    " + (viewArgs.Culture == null ? "and s.LCID = 127" : $"and s.LCID in ({viewArgs.Culture?.LCID},127)") + @"
                                                    " + attributeFilterQuery + @"
                                            ) d
                                            pivot
                                            (
                                                max(AttributeValue)
                                                for AttributeType in (" + typeListBraced + @")
                                            ) piv" + orderBy.OrderByJoins + @"
                                        ) m";
            }
            else
            {
                if (orderBy.IsEmpty)
                {
                    integratedSearch = " (" + integratedAccess + @") m";
                }
                else
                {
                    integratedSearch = @"(select c.*" + orderBy.OrderBySelect + @"
                                                from (" + integratedAccess + @") c" + orderBy.OrderByJoins + @"
                                            ) m";
                }
            }
            // Only container kinds were requested, so the unversioned part is skipped completely.
            if (!searchNonContainer)
            {
                return integratedSearch;
            }

            // Both sources are unioned before one pivot; union removes identical rows that both
            // accesses produce.
            if (!string.IsNullOrWhiteSpace(typeListBraced))
            {
                return @"(
                                                select piv.EntityKey, piv.EntityType, piv.Type, piv.VersionEntityKey, piv.VersionEntityType, " + typeListBraced + orderBy.OrderBySelect + @"
                                                from (
                                                    select m.EntityKey, m.EntityType, m.Type, m.VersionEntityKey, m.VersionEntityType, s.Type as AttributeType, s.Value as AttributeValue
                                                    from (
                                                            " + unversionedAccess + @"
                                                        union
                                                            " + integratedAccess + @"
                                                    ) m
                                                    " +
                                                    (viewArgs.AttributeFilter?.AllKeys.IsEmpty() == true || containsIsNullOrWhitespace == true ? "left outer" : "") + @" join evvitor." + (useSearchData ? "SearchData" : "Attribute") + @" s with (NOLOCK)
                                                            on s.Tenant = N'" + tenant + @"'
                                                            and s.EntityKey = m.VersionEntityKey
                                                            and s.Type in (" + typeListQuoted + @")
                                                            " + (viewArgs.Culture == null ? "and s.LCID = 127" : $"and s.LCID in ({viewArgs.Culture?.LCID},127)") + @"
                                                            " + attributeFilterQuery + @"
                                                ) d
                                                pivot
                                                (
                                                    max(AttributeValue)
                                                    for AttributeType in (" + typeListBraced + @")
                                                ) piv" + orderBy.OrderByJoins + @"
                                            ) m";
            }
            else

            if (orderBy.IsEmpty)
            {
                // Both sources without attribute types or ordering: the plain union is the inner
                // search.
                return @"
                                                    (
                                                            " + unversionedAccess + @"
                                                        union
                                                            " + integratedAccess + @"
                                                    ) m";
            }
            else
            {
                // Both sources with ordering: the union is wrapped so the order joins can reach
                // VersionEntityKey.
                return @"
                                                    (
                                                        select v.*" + orderBy.OrderBySelect + @"
                                                        from (
                                                            " + unversionedAccess + @"
                                                            union
                                                            " + integratedAccess + @"
                                                        ) v" + orderBy.OrderByJoins + @"
                                            ) m";
            }
        }

        /// <summary>
        /// Evaluate lists of types from the AttributeFilter.
        /// </summary>
        /// <param name="viewArgs">The IView arguments.</param>
        /// <param name="typeListBraced">The type list braced.</param>
        /// <param name="typeListQuoted">The type list quoted.</param>
        private static void EvaluateTypesForSqlEmbedding(IViewArgs viewArgs, out string typeListBraced, out string typeListQuoted)
        {
            // Brackets are stripped and reapplied so "[Title]" and "Title" both give [Title] and
            // N'Title'; closing brackets inside names are doubled for the identifier, and quotes
            // are doubled for the literal.
            var attributeTypes = LinqUtility.CheckNull(viewArgs.AttributeFilter?.AllKeys).Select(t => new {
                AttributeTypeBraced = '[' + EscapeBracketedIdentifier(t.Trim('[', ']')) + ']',
                AttributeTypeQuoted = "N'" + t.Trim('[', ']').Replace("'", "''") + "'",
                IsSearchable = default(bool?),
                AttributeDataType = AttributeDataType.Unknown
            });
            // Distinct keeps each pivot column once, since the pivot IN list and the select list
            // both use this string.
            typeListBraced = string.Join(", ", attributeTypes.Select(t => t.AttributeTypeBraced).Distinct());
            typeListQuoted = string.Join(", ", attributeTypes.Select(t => t.AttributeTypeQuoted).Distinct());
        }

        /// <summary>
        /// Doubles closing brackets so the name can be placed inside a bracketed identifier.
        /// </summary>
        /// <param name="name">The identifier name.</param>
        private static string EscapeBracketedIdentifier(string name)
        {
            // E.g. a]b becomes a]]b, so [a]]b] names the column a]b; null passes through as null.
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// Evaluates the filters for SQL embedding.
        /// </summary>
        /// <param name="viewArgs">The <see cref="IViewArgs"/></param>
        /// <param name="selectedEntity">The selected entity if one was provided..</param>
        /// <param name="entityTypeFilterListQuoted">The quoted list of entity types.</param>
        /// <param name="typeStringFilterListQuoted">The quoted list of type strings.</param>
        /// <param name="itemKindStringFilterNonContainerList">The non container list of item kinds.</param>
        /// <param name="itemKindStringFilterContainerList">The container list of item kinds.</param>
        /// <param name="searchNonContainer">true if integrated elements are requested as filter.</param>
        /// <param name="searchContainer">True if container documents are requested as filter.</param>
        private static void EvaluateFiltersForSqlEmbedding(IViewArgs viewArgs, out DbEntity selectedEntity, out string entityTypeFilterListQuoted, out string typeStringFilterListQuoted, out string itemKindStringFilterNonContainerList, out string itemKindStringFilterContainerList, out bool searchNonContainer, out bool searchContainer)
        {
            var entityTypeFilter = LinqUtility.CheckNull(viewArgs.EntityTypeFilter);
            var typeStringFilter = LinqUtility.CheckNull(viewArgs.TypeStringFilter);
            var itemKindFilter = LinqUtility.CheckNull(viewArgs.ItemKindFilter);
            // Only a DbEntity selection counts; anything else leaves selectedEntity null, which
            // disables the selection-page logic.
            selectedEntity = viewArgs.Paging?.SelectedEntity is DbEntity selected ? selected : null;

            // Entity types are matched by their CLR type Name against Entity.EntityType.
            entityTypeFilterListQuoted = string.Join(", ", entityTypeFilter.Select(t => $"'{t.Name}'"));
            typeStringFilterListQuoted = string.Join(", ", typeStringFilter.Select(t => $"N'{t?.Replace("'", "''")}'"));
            // Item kinds are split into non-container and container kinds as integer lists; the
            // first filters Entity.Kind directly and the second filters IItem rows in the
            // integrated access.
            itemKindStringFilterNonContainerList = string.Join(", ", itemKindFilter
                .Where(ik => ik != ItemKind.VersionContainer && ik != ItemKind.ElementContainer).Select(t => $"{(int)t}"));
            itemKindStringFilterContainerList = string.Join(", ", itemKindFilter
                .Where(ik => ik == ItemKind.VersionContainer || ik == ItemKind.ElementContainer).Select(t => $"{(int)t}"));

            if (!string.IsNullOrEmpty(itemKindStringFilterNonContainerList))
            {
                // Entities without a Kind are read as -1 through isnull(m1.Kind, -1), so -1 is
                // added when non-IItem types may be returned, e.g. "3" becomes "3, -1".
                if (entityTypeFilter.IsEmpty() || entityTypeFilter.Any(t => t != typeof(IItem)))
                {
                    itemKindStringFilterNonContainerList = string.Join(", ", itemKindStringFilterNonContainerList, -1 /*Ignore Items*/);
                }
            }

            // Unversioned results are needed when non-IItem types are allowed, no kind filter
            // exists, or a non-container kind is listed; container search needs at least one
            // container kind. E.g. entity filter {IItem} with kinds {VersionContainer} gives
            // false/true, so only the integrated search runs.
            searchNonContainer = entityTypeFilter.Any(t => t != typeof(IItem)) || itemKindFilter.IsEmpty() || itemKindFilter.Any(ik => ik != ItemKind.VersionContainer && ik != ItemKind.ElementContainer);
            searchContainer = itemKindFilter.IsNotEmpty() && itemKindFilter.Any(ik => ik == ItemKind.VersionContainer || ik == ItemKind.ElementContainer);
        }

        /// <summary>
        /// Evaluates the paging for SQL embedding supported columns and potential SQL top count within the select statement.
        /// </summary>
        /// <param name="viewArgs">The view arguments.</param>
        /// <param name="typeOrder">The type order.</param>
        /// <param name="selectedEntity">The selected entity.</param>
        /// <param name="pagingSupportColumnsOrTop">The columns or  top that are multiplexed into the data.</param>
        /// <param name="usePaging">if set to <c>true</c> [use paging].</param>
        private static void EvaluatePagingForSqlEmbedding(IViewArgs viewArgs, string typeOrder, DbEntity selectedEntity, out string pagingSupportColumnsOrTop, out bool usePaging)
        {
            // Without Paging the page counts as 1, which means the TOP path without a limit.
            long page = viewArgs.Paging?.Page ?? 1;
            long? pageSize = viewArgs.Paging?.PageSize;
            // Page 1 without a selection is served by TOP; later pages, or finding a selected
            // entity's page, need row numbering over the whole result.
            usePaging = (page > 1) || selectedEntity != null;

            if (usePaging)
            {
                // Row is row_number() minus 1 over the final ordering. Without a selection every
                // row gets IsSelected -1, so IsSelectedPage stays 0; with one, only the matching
                // EntityKey gets 1.
                pagingSupportColumnsOrTop = @"
                                            row_number() over(" + typeOrder + @") - 1 as Row,
                                            " + (selectedEntity == null ? " - 1 as IsSelected," : "") + @"
                                            " + (selectedEntity != null ? $@"case
                                                when m.EntityKey='{selectedEntity.EntityKey}' then 1
                                                when m.EntityKey<>'{selectedEntity.EntityKey}' then 0
                                                end as IsSelected," : "");
            }
            else
            {
                // A positive PageSize becomes TOP n on page 1; otherwise all rows are returned.
                // Both variants add a constant Page of 1 so the result shape matches the paged
                // one.
                pagingSupportColumnsOrTop = pageSize.HasValue && viewArgs.Paging.PageSize > 0
                            ? string.Format(@" top {0}
                                            convert(bigint, 1) as Page,", viewArgs.Paging.PageSize)
                           : @"
                                            convert(bigint, 1) as Page,";
            }
        }

        /// <summary>
        /// Determine whether to use the Attribute or SearchData table for inner search.
        /// </summary>
        /// <param name="viewArgs">The the view parameters.</param>
        /// <param name="searchableAttributes">Attribute types that support the SearchData table.</param>
        /// <param name="useSearchData">Whether the the SearchData should be used for inner search.</param>
        /// <param name="containsIsNullOrWhitespace">Whether the AttributeFilter Keys contain a "NULLOrWhiteSpace" operator.</param>
        private static void EvaluateSearchForViewArgs(IViewArgs viewArgs, HashSet<string> searchableAttributes, out bool useSearchData, out bool containsIsNullOrWhitespace)
        {
            bool useSearchDataChecker()
            {
                // SearchData is used only when there is at least one filter key or order type and
                // every one of them, with brackets stripped, is in searchableAttributes. E.g.
                // filter {Title}, order {Date}, searchable {Title} gives false, so the Attribute
                // table is used.
                if (viewArgs.AttributeFilter?.AllKeys.IsNotEmpty() == true || viewArgs.OrderByTypes.IsNotEmpty())
                {
                    var attributeFilter = (viewArgs.AttributeFilter?.AllKeys
                        .Select(k => k.Trim('[', ']')));

                    return (LinqUtility.CheckNull(attributeFilter).Concat(
                                viewArgs.OrderByTypes.Select(o => o.AttributeType)).All(searchableAttributes.Contains));
                }
                else
                {
                    return false;
                }
            }

            bool nullOrWhiteSpaceCheck(ViewFilter filter)
            {
                // Walks nested aggregations depth first and stops at the first hit.
                if (filter is ViewAggregation aggregation)
                {
                    foreach (var ag in aggregation.Filters)
                    {
                        if (nullOrWhiteSpaceCheck(ag))
                        {
                            return true;
                        }
                    }
                }
                // Both the positive and the negated null-or-whitespace operators need entities
                // without that attribute row, which the left outer join keeps.
                if (filter is ViewAttributeFilter attributeFilter && attributeFilter.Operator.In(ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace, ViewAttributeFilter.ViewAttributeFilterOperator.IsNotNullOrWhitespace))
                {
                    return true;
                }
                return false;
            }

            useSearchData = useSearchDataChecker();
            // A null filter matches neither pattern, so the result is then false.
            containsIsNullOrWhitespace = nullOrWhiteSpaceCheck(viewArgs.AttributeFilter);
        }

        /// <summary>
        /// Evaluate the inner search attribute and type constraints.
        /// </summary>
        /// <param name="filter">The view filter.</param>
        /// <param name="currentUserOriginKey">The current user origin key for evaluating OriginKey filters.</param>
        /// <param name="useSearchData">Whether the SearchData table is used for inner search.</param>
        private static IEnumerable<string> CreateAttributeFilterConditionsForInnerSearch(ViewFilter filter, string currentUserOriginKey,
            bool useSearchData)
        {
            // This is an iterator, so the fallback lookup runs only when the caller enumerates it,
            // not at the call; the resolved key is then passed down the recursion.
            if (currentUserOriginKey is null)
            {
                currentUserOriginKey = Evvitor.Base.Framework.FrameworkServices.Services.ServiceLocator.Current.GetService<Base.Framework.Services.IUserService>()?.CurrentUserEntity?.OriginKey;
            }

            // The aggregation's And/Or is ignored here because the inner step only preselects
            // attribute rows; the exact logic is checked on the pivoted columns afterwards.
            if (filter is ViewAggregation aggregation)
            {
                foreach (var condition in aggregation.Filters.SelectMany(f => CreateAttributeFilterConditionsForInnerSearch(f, currentUserOriginKey, useSearchData)))
                {
                    yield return condition;
                }
            }
            else if (filter is ViewAttributeFilter attributeFilter)
            {
                // E.g. key Title with Contains "abc" yields "(s.Type = N'Title' and s.Value like
                // N'%abc%')"; type filters and other filter kinds yield nothing.
                yield return @$"(s.Type = N'{attributeFilter.Key?.Replace("'", "''")}' {GetNewFilterValueForInnerAccess(attributeFilter, attributeFilter.Value, currentUserOriginKey, "s.Value")})";
            }
        }

        private static string GetNewFilterValueForInnerAccess(ViewAttributeFilter k, object f, string currentUserOriginKey, string attributeName = null)
        {
            // Returning null leaves only the s.Type match, so the value is checked later on the
            // pivoted column.
            if (k.Operator == ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace)
            {
                return null; // Attributes without attribute type should be part of view as well.
            }
            // [ISNEW] compares a date against the current day, which needs the real column; the
            // inner step therefore only matches the type.
            if (string.Format("{0}", f) == "[ISNEW]")
            {
                return null; // Not valuable in a staged search
            }
            // Targets s.Value instead of the pivoted m column.
            return "and " + GetNewFilterValue(k, f, currentUserOriginKey, attributeName);
        }

        /// <summary>
        /// Creates the attribute filters for a where expression.
        /// </summary>
        /// <param name="viewFilter">The filter wrapper.</param>
        /// <param name="currentUserOriginKey">The current user origin key.</param>
        /// <returns>System.String.</returns>
        private static string CreateConditions(ViewFilter viewFilter, string currentUserOriginKey)
        {
            if (currentUserOriginKey == null)
            {
                // Same fallback as the inner-search helper, so [ME] still resolves when the
                // request has no token.
                currentUserOriginKey = Evvitor.Base.Framework.FrameworkServices.Services.ServiceLocator.Current.GetService<Base.Framework.Services.IUserService>()?.CurrentUserEntity?.OriginKey;
            }

            string conditions;
            // Null yields null and unknown filter kinds yield an empty string; the caller then
            // either prefixes "and" or clears the value.
            if (viewFilter is null)
            {
                conditions = null;
            }
            else if (viewFilter is ViewAggregation viewAggregation)
            {
                conditions = CreateAggregationConditions(viewAggregation, currentUserOriginKey);
            }
            else if (viewFilter is ViewAttributeFilter viewAttributeFilter)
            {
                conditions = CreateAttributeFilterCondition(viewAttributeFilter, currentUserOriginKey);
            }
            else if (viewFilter is ViewTypeFilter viewTypeFilter)
            {
                conditions = CreateTypeFilterCondition(viewTypeFilter);
            }
            else
            {
                conditions = string.Empty;
            }

            return conditions;
        }

        /// <summary>
        /// Creates the new aggregation filter.
        /// </summary>
        /// <param name="aggregation">The <see cref="ViewAggregation"/>.</param>
        /// <param name="currentUserOriginKey">The current user origin key.</param>
        /// <returns>System.String.</returns>
        private static string CreateAggregationConditions(ViewAggregation aggregation, string currentUserOriginKey)
        {
            // FilterAggregation is formatted by name, e.g. two filters with And give "(a And b)";
            // with no filters the result is "()", which the caller discards.
            return @"(" + string.Join(string.Format(@" {0} ", aggregation.FilterAggregation), aggregation.Filters.Select(f => CreateConditions(f, currentUserOriginKey))) + @")";
        }

        private static string CreateAttributeFilterCondition(ViewAttributeFilter filter, string currentUserOriginKey)
        {
            return GetNewFilterValue(filter, filter.Value, currentUserOriginKey);
        }

        private static string CreateTypeFilterCondition(ViewTypeFilter viewTypeFilter)
        {
            // Single quotes are removed from each type before it is quoted, e.g. O'X becomes
            // N'OX'.
            return @"m.[Type] in (" + string.Join(",", viewTypeFilter.Types.Select(t => "N'" + t.Replace("'", string.Empty) + "'")) + @")";
        }

        private static string GetNewFilterValue(ViewAttributeFilter k, object f, string currentUserOriginKey, string attributeName = null)
        {
            // Without an explicit column, the filter targets the pivoted outer column named by its
            // SaveKey.
            if (attributeName == null)
            {
                attributeName = $"m.{k.SaveKey}";
            }
            var fstring = string.Format("{0}", f);
            // OriginKey values are stored as ||-separated keys, so the user's key is matched with
            // || on both sides, e.g. like N'%||abc||%'.
            if (fstring == "[ME]")  // Requests the current user.
            {
                // Note that OriginKey can contain any record separating (default RecordSeparatorSign "||") transaction keys, therefore a contains operator is chosen here.
                return attributeName + " like N'%||" + currentUserOriginKey?.Replace("'", "''") + "||%'";
            }
            if (fstring == "[ISNEW]")
            {
                // Reads the value as a datetime in style 101 (mm/dd/yyyy) and keeps values less
                // than two days before today.
                return $"datediff(dd, convert(datetime, {attributeName}, 101), getdate()) < 2";
            }

            switch (k.Operator)
            {
                case ViewAttributeFilter.ViewAttributeFilterOperator.Contains:
                    // Quotes are doubled, then [ becomes [[] and % becomes [%], so the text
                    // matches literally in LIKE. The order matters: escaping % first would let the
                    // added [ be escaped again. An empty value only requires the column to be
                    // non-null; "50%" gives like N'%50[%]%'.
                    return string.IsNullOrEmpty(fstring) ? attributeName + " is not null" : attributeName + " like N'%" + fstring.Replace("'", "''").Replace(@"[", @"[[]").Replace(@"%", @"[%]") + "%'";
                case ViewAttributeFilter.ViewAttributeFilterOperator.StartsWith:
                    return string.IsNullOrEmpty(fstring) ? attributeName + " is not null" : attributeName + " like N'" + fstring.Replace("'", "''").Replace(@"[", @"[[]").Replace(@"%", @"[%]") + "%'";
                case ViewAttributeFilter.ViewAttributeFilterOperator.EndsWith:
                    return string.IsNullOrEmpty(fstring) ? attributeName + " is not null" : attributeName + " like N'%" + fstring.Replace("'", "''").Replace(@"[", @"[[]").Replace(@"%", @"[%]") + "'";
                case ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace:
                    // Missing, empty and whitespace-only values all trim to an empty string and
                    // count as blank.
                    return $"ltrim(rtrim(isnull({attributeName},''))) = N''";
                case ViewAttributeFilter.ViewAttributeFilterOperator.IsNotNullOrWhitespace:
                    return $"ltrim(rtrim(isnull({attributeName},''))) <> N''";

                default:
                    // Equality with an empty value means blank, with the same rule as
                    // IsNullOrWhitespace.
                    if (string.IsNullOrWhiteSpace(fstring))
                    {
                        return $"ltrim(rtrim(isnull({attributeName}, ''))) = N''";
                    }
                    else
                    {
                        // Plain equality with quotes doubled.
                        return attributeName + " = N'" + fstring.Replace("'", "''") + "'";
                    }
            }
        }

        /// <summary>
        /// Gets the name of the permission type column.
        /// </summary>
        /// <param name="pt">The <see cref="PermissionType"/>.</param>
        private static string GetPermissionTypeColumnName(PermissionType pt)
        {
            // The enum member's name is used directly as a column of evvitor.Permission, e.g.
            // pt.{name}.
            return Enum.GetName(typeof(PermissionType), pt);
        }

        /// <summary>
        /// Evaluates the inner search in permissions for SQL embedding.
        /// </summary>
        /// <param name="permissionType">The permission type.</param>
        /// <param name="currentUserEntityKey">The current user entity key.</param>
        /// <param name="currentUserIsDefaultPermitted">Whether the current user is enabled by default.</param>
        /// <param name="searchContainer">if set to <c>true</c> [search container].</param>
        /// <param name="innerSearchAccess">The inner search access.</param>
        /// <param name="typeListBraced">The type list braced.</param>
        /// <param name="tenant">The tenant.</param>
        /// <param name="orderBy">The order by */</param>
        /// <param name="permissionSearch">The permission search.</param>
        /// <param name="permissionCondition">The permission condition.</param>
        private static void EmbedInnerSearchInPermissionsForSqlEmbedding(
            PermissionType permissionType,
            Guid currentUserEntityKey,
            bool currentUserIsDefaultPermitted,
            bool searchContainer,
            string innerSearchAccess,
            string typeListBraced,
            string tenant,
            OrderByDefinitions orderBy,
            out string permissionSearch,
            out string permissionCondition)
        {
            // Defaults for no permission filtering: the outer WHERE reduces to a true condition
            // and no wrapper is built.
            permissionCondition = "0=0";
            permissionSearch = string.Empty;

            if (permissionType != PermissionType.None)
            {
                string permissionTypeColumn = GetPermissionTypeColumnName(permissionType);
                // Default-permitted users lose an entity only on an explicit 0; all others need an
                // explicit non-zero grant.
                permissionCondition = currentUserIsDefaultPermitted ? "isnull(m.Permitted, 1) = 1" : "isnull(m.Permitted, 0) = 1";
                // Maps each result to its permission entities through PermissionRedirect (keyed by
                // VersionEntityKey for container searches, otherwise EntityKey) and reads the
                // user's flag. A missing row takes the default, and max() makes any grant win.
                // E.g. default false with no Permission row gives Permitted 0, and the row is
                // filtered out. Pivot and order columns are grouped so they survive.
                permissionSearch = string.Format(@"(
                                select m.EntityKey, m.EntityType, m.Type, m.VersionEntityKey, m.VersionEntityType{0}{1}
                                , max(case when isnull(pt.{2}, {3}) = 0 then 0 else 1 end) as Permitted{4}
                                from
                                    {5}
                                    left outer join evvitor.PermissionRedirect pr with (nolock)
                                        on pr.Tenant = N'{6}'
                                            and pr.RequestKey = {7}
                                    left outer join evvitor.Permission pt with (nolock)
                                        on pt.Tenant = N'{8}'
                                            and pt.UserKey = '{9}'
                                            and pt.EntityKey = pr.PermissionKey
                                    group by m.EntityKey, m.EntityType, m.Type, m.VersionEntityKey, m.VersionEntityType{10}{11}{12}
                                ) m", string.IsNullOrEmpty(typeListBraced) ? "" : @", ", typeListBraced, permissionTypeColumn, currentUserIsDefaultPermitted ? "1" : "0", orderBy.OrderByColumns, innerSearchAccess, tenant, searchContainer ? @"VersionEntityKey" : @"m.EntityKey", tenant, currentUserEntityKey, string.IsNullOrEmpty(typeListBraced) ? "" : @", ", typeListBraced, orderBy.OrderByColumns);
            }
        }

        /// <summary>
        /// Computes the ORDER BY pieces once per request; the string properties stay null when no
        /// order types are given, and concatenating null strings adds nothing.
        /// </summary>
        private sealed class OrderByDefinitions
        {
            /// <summary>
            /// Tenant arrives already quote-escaped and is spliced into the join literals.
            /// </summary>
            public OrderByDefinitions(IViewArgs viewArgs, string tenant, HashSet<string> searchableAttributes)
            {
                if (viewArgs.OrderByTypes.IsEmpty())
                {
                    // EntityKey ordering keeps row_number and paging deterministic when no order
                    // is requested; IsEmpty tells the inner builder it can skip the ordering wrap.
                    OrderByExpression = @"order by m.EntityKey";
                    IsEmpty = true;
                }
                else
                {
                    // Each order attribute gets an alias prefixed with o, e.g. Title descending
                    // gives [oTitle] desc, and m.EntityKey is appended as the final tie-breaker.
                    OrderByExpression = @"order by " + string.Join(", ", viewArgs.OrderByTypes.Select(x =>
                    {
                        var columnName = "[o" + EscapeBracketedIdentifier(x.AttributeType) + "]";
                        string ascOrDesc = x.Ascending ? "asc" : "desc";

                        // ReSharper disable once UseStringInterpolation
                        return string.Format("{0} {1}", columnName, ascOrDesc);
                    }).AppendUnique("m.EntityKey"));

                    // Has a leading comma so it can follow fixed columns in the permission
                    // wrapper's select and group by.
                    OrderByColumns = ", " + string.Join(", ", viewArgs.OrderByTypes.Select(x =>
                    {
                        return string.Format("[o{0}]", EscapeBracketedIdentifier(x.AttributeType));
                    }));

                    // get the attributes that we wish to sort by, and prepare the join to the current attributes so we can sort
                    OrderBySelect = ", " + string.Join(", ", viewArgs.OrderByTypes.Select(x =>
                    {
                        var columnName = "[o" + EscapeBracketedIdentifier(x.AttributeType) + "]";

                        string dataType;
                        switch (x.DataType)
                        {
                            case AttributeDataType.Integer:
                                dataType = "convert(int, isnull(" + columnName + ".Value, N'0'))";
                                break;
                            case AttributeDataType.Float:
                                dataType = "convert(float, isnull(" + columnName + ".Value, N'0'))";
                                break;
                            case AttributeDataType.Date:
                                dataType = "convert(date, isnull(" + columnName + ".Value, N''), 101)";
                                break;
                            case AttributeDataType.Timestamp:
                            case AttributeDataType.DateTimeRange:
                                dataType = "convert(datetime, isnull(" + columnName + ".Value, N''), 101)";
                                break;
                            case AttributeDataType.LocalLanguageString:
                            case AttributeDataType.File:
                            case AttributeDataType.System:
                            case AttributeDataType.Image:
                            case AttributeDataType.Binary:
                                // Throws while the SQL is being built, so such a request produces
                                // no command at all.
                                throw new NotSupportedException($@"{x.DataType} values are currently not supported for sorting!");
                            default:
                                dataType = "isnull(" + columnName + ".Value, N'')";
                                break;
                        }

                        return dataType + @" as " + columnName;
                    }));

                    // One left join per order attribute, aliased by its column name and joined on
                    // VersionEntityKey, so it resolves in whichever layer exposes that column. The
                    // table follows searchableAttributes per attribute, and the culture rule
                    // matches the pivot.
                    OrderByJoins = string.Join(Environment.NewLine, viewArgs.OrderByTypes.Select(x =>
                    {
                        var columnName = "[o" + EscapeBracketedIdentifier(x.AttributeType) + "]";
                        return @"
                    left outer join " + (searchableAttributes.Contains(x.AttributeType) ? "evvitor.SearchData" : "evvitor.Attribute") + @" " + columnName + @"
                        on " + columnName + @".Tenant = '" + tenant + @"'
                        and " + columnName + @".EntityKey = VersionEntityKey
                        and " + columnName + @".Type = '" + x.AttributeType?.Replace("'", "''") + @"'
                        and " + columnName + ".LCID " + (viewArgs.Culture == null ? @"= 127" : $@"in ({viewArgs.Culture?.LCID},127)");
                    }));
                }
            }

            /// <summary>
            /// Gets the order by expression.
            /// </summary>
            /// <value>The order by expression.</value>
            public string OrderByExpression
            {
                // Used both by row_number in the paging columns and as the trailing ORDER BY of
                // the unpaged query.
                get;
            }

            /// <summary>
            /// Gets the order by columns.
            /// </summary>
            /// <value>The order by columns.</value>
            public string OrderByColumns
            {
                // Null without order types; otherwise copied through the permission wrapper's
                // select and group by.
                get;
            }

            /// <summary>
            /// Gets a value indicating whether no order by types were given.
            /// </summary>
            /// <value><c>true</c> if no order by types were given.</value>
            public bool IsEmpty
            {
                // True only when no order types were given; it selects the unwrapped inner
                // searches.
                get;
            }

            /// <summary>
            /// Gets the order by select columns.
            /// </summary>
            /// <value>The order by select columns.</value>
            public string OrderBySelect
            {
                // Appended after the pivot or plain columns in each inner search layer.
                get;
            }

            /// <summary>
            /// Gets the order by joins.
            /// </summary>
            /// <value>The order by joins.</value>
            public string OrderByJoins
            {
                // Appended after the pivot alias or the access subquery, so its VersionEntityKey
                // refers to that layer.
                get;
            }
        }
    }
}
