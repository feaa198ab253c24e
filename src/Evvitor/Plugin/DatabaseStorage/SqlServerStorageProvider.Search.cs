/*
 * Searches a SQL Server database storage for entities that match an ISearchArgs and returns their
 * key and entity-type name as pairs. If the only filter is a positive entity-type filter over
 * optimized types, it calls SearchEntitiesOfEntityTypeInStorage once per requested type and pages
 * the combined list in memory. Otherwise it builds one T-SQL text from fragments (filter value
 * lists, a compiled search predicate, a paging prefix, permission joins and a container-kind
 * variant), binds its parameters and maps the rows through ExecuteReader. Paging results are
 * written back into searchArgs.Paging, and a selected entity that matches nothing is cleared
 * before the method calls itself again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.Utilities.Search;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlQueryGenerators;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;

namespace Evvitor.Plugin.DatabaseStorage
{
    public sealed partial class SqlServerStorageProvider : DbStorageProvider
    {
        /// <summary>
        /// Returns key/type pairs for matching entities; additionalEntities is assigned first, so
        /// it is set on every return or throw, including the recursive call at the end.
        /// </summary>
        protected override IEnumerable<Tuple<Guid, string>> SearchInStorage(DbStorage storage, ISearchArgs searchArgs, out IDictionary<Guid, string> additionalEntities)
        {
            var dic = new Dictionary<Guid, string>();
            additionalEntities = dic;
            // True only for a positive item-kind filter that contains at least one container kind;
            // for example {VersionContainer} in Positive mode gives true, and the same set in
            // Negative mode gives false.
            var containerKinds = searchArgs.ItemKindFilter.IsNotEmpty() && searchArgs.ItemKindFilterMode == SearchArgsFilterMode.Positive
                && searchArgs.ItemKindFilter.Any((ik) => ik == ItemKind.VersionContainer || ik == ItemKind.ElementContainer);
            // True only when the attribute type filter is non-empty and every entry is listed in
            // storage.SearchableAttributes once all leading and trailing square brackets are
            // trimmed, so "[Name]" is checked as "Name". This flag chooses the SearchData-based
            // queries over the Attribute-based ones.
            var allAttributeTypeFilterInSearchableAttributes = searchArgs.AttributeTypeStringFilter.IsNotEmpty()
                && searchArgs.AttributeTypeStringFilter.Select((k) => k.Trim('[', ']')).All(storage.SearchableAttributes.Contains);
            // Permission filtering is needed only when there is a user, that user is not permitted
            // everywhere or privileged, and a permission type is requested.
            var activatedAccessRuleCondition = searchArgs.ContextToken?.User is object && searchArgs.ContextToken.User.IsPermittedEverywhereOrPrivileged() == false && searchArgs.PermissionType != PermissionType.None;

            // Fast path: there is no attribute, culture or pattern filter mode, and a non-empty
            // positive entity-type filter holds only optimized types. It is excluded when
            // container kinds meet access rules, because only the SQL path below joins
            // permissions.
            if (searchArgs.AttributeTypeStringFilterMode == SearchArgsFilterMode.Undefined && searchArgs.CultureFilterMode == SearchArgsFilterMode.Undefined && searchArgs.SearchPatternMode == SearchArgsFilterMode.Undefined && searchArgs.EntityTypeFilterMode == SearchArgsFilterMode.Positive
                && searchArgs.EntityTypeFilter?.IsNotEmpty() == true && searchArgs.EntityTypeFilter.All(f => _optimizedSearchTypes.Contains(f)) && !(containerKinds && activatedAccessRuleCondition))
            {
                // The set removes duplicates. Results are appended in the fixed order IItem,
                // IDiagram, IShape, IUser, IUserGroup, whatever order the filter lists them in.
                var filters = new HashSet<Type>(searchArgs.EntityTypeFilter);
                var entities = new List<Tuple<Guid, string>>();
                if (filters.Contains(typeof(IItem)))
                {
                    // Only the item search receives the item-kind filter and its mode.
                    entities.AddRange(SearchEntitiesOfEntityTypeInStorage(storage, searchArgs.TypeStringFilter, searchArgs.TypeStringFilterMode,
                        searchArgs.ItemKindFilter, searchArgs.ItemKindFilterMode, searchArgs.ContextToken, nameof(IItem)));
                }

                if (filters.Contains(typeof(IDiagram)))
                {
                    // Item kinds do not apply to non-item types, so this call and the next three
                    // pass no kind filter.
                    entities.AddRange(SearchEntitiesOfEntityTypeInStorage(storage, searchArgs.TypeStringFilter, searchArgs.TypeStringFilterMode,
                        null, SearchArgsFilterMode.Undefined, searchArgs.ContextToken, nameof(IDiagram)));
                }

                if (filters.Contains(typeof(IShape)))
                {
                    entities.AddRange(SearchEntitiesOfEntityTypeInStorage(storage, searchArgs.TypeStringFilter, searchArgs.TypeStringFilterMode,
                        null, SearchArgsFilterMode.Undefined, searchArgs.ContextToken, nameof(IShape)));
                }

                if (filters.Contains(typeof(IUser)))
                {
                    entities.AddRange(SearchEntitiesOfEntityTypeInStorage(storage, searchArgs.TypeStringFilter, searchArgs.TypeStringFilterMode,
                        null, SearchArgsFilterMode.Undefined, searchArgs.ContextToken, nameof(IUser)));
                }

                if (filters.Contains(typeof(IUserGroup)))
                {
                    entities.AddRange(SearchEntitiesOfEntityTypeInStorage(storage, searchArgs.TypeStringFilter, searchArgs.TypeStringFilterMode,
                        null, SearchArgsFilterMode.Undefined, searchArgs.ContextToken, nameof(IUserGroup)));
                }

                // When the caller supplied Paging, the same object is normalized in place below,
                // so the caller sees the adjusted PageSize and Page.
                var paging = searchArgs.Paging ?? new Paging();

                // A zero or negative page size means no limit, so a single page holds every
                // result.
                if (paging.PageSize <= 0)
                {
                    // Half of int.MaxValue so that HasProbablyMorePages can still be computed
                    paging.PageSize = int.MaxValue >> 1;
                }

                // A page of 0 or below becomes 1, which keeps the skip count from going negative.
                if (paging.Page <= 0)
                {
                    paging.Page = 1;
                }

                // Skips PageSize*(Page-1) rows and takes PageSize: with PageSize 20 and Page 3 it
                // skips 40 and returns entries 41 to 60 of the combined list. The query is
                // deferred and runs over the list when the caller enumerates it.
                var x = entities.Skip((int)paging.PageSize * ((int)paging.Page - 1)).Take((int)paging.PageSize);
                if (searchArgs.Paging != null)
                {
                    // Reports more pages when the total exceeds the rows up to this page; for
                    // example, 45 entities with size 20 on page 2 gives 45 > 40, which is true.
                    searchArgs.Paging.HasProbablyMorePages = entities.Count() > paging.PageSize * paging.Page;
                }

                return x;
            }

            // This check runs only after the fast path is ruled out, because the container query
            // variant below can filter only on container kinds.
            if (containerKinds)
            {
                // Any non-container kind next to a container kind stops the search with
                // InvalidOperationException.
                if (searchArgs.ItemKindFilter.Any((ik) => ik != ItemKind.VersionContainer && ik != ItemKind.ElementContainer))
                {
                    throw new System.InvalidOperationException($"Sql Server Storage can not handle {nameof(ISearchArgs)} with mixing container and other item kinds.");
                }
            }

            // The tenant is bound as @tenant and limits every table the queries read.
            var tenant = GetTenant(storage.Configuration);

            // Compiles the search pattern into a SQL predicate over v.Value. A null or blank
            // result leaves only the "v.Value is not null" test in the search condition.
            var sqlSearchExpression = SearchExpression.Compile(searchArgs.SearchPattern, searchArgs.PrependWildcard)?.ToSql();

            using (var cmd = new SqlCommand())
            {
                cmd.CommandType = CommandType.Text;

                // Only a DbEntity counts as a selection in SQL, because its EntityKey is bound as
                // @selectedEntityKey.
                var selectedEntity = searchArgs.Paging?.SelectedEntity as DbEntity;

                // Each attribute type becomes an N'...' literal with single quotes doubled, so
                // O'Neil becomes N'O''Neil'. A null entry becomes N''. Brackets are not trimmed
                // here.
                string attributeTypeFilterValues = string.Join(", ", searchArgs.AttributeTypeStringFilter.Select(t => $"N'{t?.Replace("'", "''")}'"));
                // Uses the interface's short name, so typeof(IItem) becomes N'IItem', which is
                // compared with Entity.EntityType.
                string entityTypeFilterValues = string.Join(", ", searchArgs.EntityTypeFilter.Select(t => $"N'{t.Name}'"));
                // Cultures go in as numeric LCIDs, for example "1033, 1031", which are compared
                // with the LCID column.
                string cultureFilterValues = string.Join(", ", searchArgs.CultureFilter.Select(c => c.LCID));
                // Item kinds go in as their integer enum values.
                string itemKindsFilterValues = string.Join(", ", searchArgs.ItemKindFilter.Select(i => (int)i));

                // Appends -1 to the kind list whenever the entity type filter can admit types
                // other than IItem: the filter is empty or undefined, Negative, or Positive with
                // another type listed. Rows whose Kind is -1 then pass the kind condition as well.
                if (searchArgs.ItemKindFilter.IsNotEmpty())
                {
                    if (searchArgs.EntityTypeFilter.IsEmpty() ||
                        searchArgs.EntityTypeFilterMode == SearchArgsFilterMode.Undefined ||
                        (searchArgs.EntityTypeFilterMode == SearchArgsFilterMode.Positive
                            && searchArgs.EntityTypeFilter.Any(t => t != typeof(IItem))) ||
                        searchArgs.EntityTypeFilterMode == SearchArgsFilterMode.Negative)
                    {
                        itemKindsFilterValues = $"{itemKindsFilterValues}, -1";
                    }
                }

                string additionalSearchFilters = string.Empty;
                string andSearchExpression = string.Empty;
                // A pattern condition is added only when the pattern mode is set and the pattern
                // is not blank. The fragment begins with "and", so it can go into either a WHERE
                // or a join ON clause.
                if (searchArgs.SearchPatternMode != SearchArgsFilterMode.Undefined && !string.IsNullOrWhiteSpace(searchArgs.SearchPattern))
                {
                    // Positive mode keeps rows that have a value matching the predicate.
                    if (searchArgs.SearchPatternMode == SearchArgsFilterMode.Positive)
                    {
                        andSearchExpression = $@"
                            and ((v.Value is not null {(string.IsNullOrWhiteSpace(sqlSearchExpression) ? string.Empty : $"and {sqlSearchExpression}")}))";
                    }
                    else
                    {
                        // Negative mode negates the whole test, so rows with a null Value or a
                        // non-matching value pass.
                        andSearchExpression = $@"
                            and (not(v.Value is not null {(string.IsNullOrWhiteSpace(sqlSearchExpression) ? string.Empty : $"and {sqlSearchExpression}")}))";
                    }
                }

                string mainQueryPrefix = string.Empty;
                // Rows are numbered only for pages after the first or when a selected entity must
                // be located. Page 1 with no selection uses the cheaper TOP form, so Page 1 with
                // size 20 gives "top 20 1 as Page,", while Page 3 numbers the rows.
                var isPaging = (searchArgs.Paging?.Page ?? 1) > 1 || selectedEntity != null;
                if (isPaging)
                {
                    // Row numbers start at 0 and follow descending max(EntityKey), the same order
                    // the TOP form uses. With no selection, IsSelected is the constant -1. With a
                    // selection, it is 1 on the selected entity's row and 0 elsewhere. The wrapper
                    // query reads both columns.
                    mainQueryPrefix = $@"
                        ROW_NUMBER() OVER(ORDER BY max(v.EntityKey) desc) - 1 AS Row,
                        {(selectedEntity == null ? " - 1 as IsSelected," : string.Empty)}
                        {(selectedEntity != null ?
@"case
                            when v.EntityKey=@selectedEntityKey then 1
                            when v.EntityKey<>@selectedEntityKey then 0
                        end as IsSelected," : string.Empty)}";
                }
                else
                {
                    // The page size is written into the text as the TOP count, and every row is
                    // tagged as page 1.
                    if (searchArgs.Paging != null && searchArgs.Paging.PageSize > 0)
                    {
                        mainQueryPrefix = $@" top {searchArgs.Paging.PageSize}
                            1 as Page,";
                    }
                    else
                    {
                        // No page size means no TOP, so all rows are returned and tagged as page
                        // 1.
                        mainQueryPrefix = $@"
                            1 as Page,";
                    }
                }

                string securityJoinStatement = string.Empty;
                string additionalCondition = string.Empty;
                // Permissions are applied by left-joining permission rows and filtering the
                // grouped result with a HAVING clause.
                if (activatedAccessRuleCondition)
                {
                    // Maps the requested permission type to the Permission column that holds its
                    // flag.
                    var permissionType = GetPermissionTypeColumnName(searchArgs.PermissionType);
                    // Permission rows are looked up for the stored user loaded by the context
                    // user's OriginKey, whose EntityKey is written into the join as a literal.
                    var defaultUser = StorageUtility.LoadByOriginKey<DbUser>(storage, searchArgs.ContextToken.User.OriginKey);
                    var defaultPermissions = defaultUser.GetDefaultPermissions();
                    // If the user's defaults grant the permission, a missing permission row counts
                    // as allowed (ISNULL to 1); otherwise it counts as denied (ISNULL to 0). An
                    // entity is kept when any joined row yields 1, so rows of 0 and NULL under a
                    // granting default give max(0,1)=1 and the entity is kept.
                    if (defaultPermissions.IsPermitted(searchArgs.PermissionType))
                    {
                        additionalCondition = $"having max(case when ISNULL(pt.{permissionType}, 1) = 0 then 0 else 1 end) = 1";
                    }
                    else
                    {
                        additionalCondition = $"having max(case when ISNULL(pt.{permissionType}, 0) = 0 then 0 else 1 end) = 1";
                    }

                    // The joins are left outer, so an entity with no redirect or permission row
                    // still reaches the HAVING clause, where the default decides. Each entity is
                    // mapped through PermissionRedirect to the key that holds its permissions.
                    securityJoinStatement = $@"
                            left outer join evvitor.PermissionRedirect pr with (nolock)
                        on pr.Tenant = @tenant
                            and pr.RequestKey = v.EntityKey
                    left outer join evvitor.Permission pt with (nolock)
                        on pt.Tenant = pr.Tenant
                            and pt.UserKey = '{defaultUser.EntityKey}'
                            and pt.EntityKey = pr.PermissionKey";
                }

                string mainQuery = string.Empty;

                // SearchData is read directly only when every requested attribute type is
                // searchable; otherwise the Attribute table is used.
                if (allAttributeTypeFilterInSearchableAttributes)
                {
                    // A positive type-string filter inner-joins @typeStrings. A negative one
                    // left-joins it and keeps only rows with t.Value null. All other filters go in
                    // WHERE. The kind test also lets through rows with a NULL Kind. Grouping by
                    // key and type merges the many value rows of one entity into one result.
                    mainQuery = $@"
                                        select {mainQueryPrefix}
                                            v.EntityKey,
                                            e.EntityType
                                        from
                                            evvitor.Entity e with (NOLOCK)
                                            inner join evvitor.SearchData v with (NOLOCK)
                                                on v.Tenant = e.Tenant
                                                and v.EntityKey = e.EntityKey
                                            {(searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Positive ? "inner join @typeStrings t on (e.Type = t.Value)" : "")}
                                            {(searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Negative
                                            ? "left outer join @typeStrings t on (e.Type = t.Value)" : "")}
                                            {additionalSearchFilters}
                                            {securityJoinStatement}
                                        where
                                            v.Tenant = @tenant
                                            {(searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Negative ? "and t.Value is null" : "")}
                                            {(searchArgs.AttributeTypeStringFilterMode == SearchArgsFilterMode.Positive && searchArgs.AttributeTypeStringFilter.IsNotEmpty()
                                            ? $"and v.Type in ({attributeTypeFilterValues})" : "")}
                                            {(searchArgs.AttributeTypeStringFilterMode == SearchArgsFilterMode.Negative && searchArgs.AttributeTypeStringFilter.IsNotEmpty()
                                            ? $"and v.Type not in ({attributeTypeFilterValues})" : "")}
                                            {(searchArgs.CultureFilterMode == SearchArgsFilterMode.Positive && searchArgs.CultureFilter.IsNotEmpty()
                                            ? $"and v.LCID in ({cultureFilterValues})" : "")}
                                            {(searchArgs.CultureFilterMode == SearchArgsFilterMode.Negative && searchArgs.CultureFilter.IsNotEmpty()
                                            ? $"and v.LCID not in ({cultureFilterValues})" : "")}
                                            {(searchArgs.EntityTypeFilterMode == SearchArgsFilterMode.Positive && searchArgs.EntityTypeFilter.IsNotEmpty()
                                            ? $"and e.EntityType in ({entityTypeFilterValues})" : "")}
                                            {(searchArgs.EntityTypeFilterMode == SearchArgsFilterMode.Negative && searchArgs.EntityTypeFilter.IsNotEmpty()
                                            ? $"and e.EntityType not in ({entityTypeFilterValues})" : "")}
                                            {(searchArgs.ItemKindFilterMode == SearchArgsFilterMode.Positive && searchArgs.ItemKindFilter.IsNotEmpty()
                                            ? $"and (e.Kind is null or e.Kind in ({itemKindsFilterValues}))" : "")}
                                            {(searchArgs.ItemKindFilterMode == SearchArgsFilterMode.Negative && searchArgs.ItemKindFilter.IsNotEmpty()
                                            ? $"and (e.Kind is null or e.Kind not in ({itemKindsFilterValues}))" : "")}
                                            {andSearchExpression}
                                        group by
                                            v.EntityKey,
                                            e.EntityType
                                        {additionalCondition}";
                }
                else
                {
                    // The inner select returns e.*, so the outer v is the entity row and v.Type is
                    // the entity's type. The join to Attribute becomes left outer only when there
                    // is no attribute-type mode, no pattern and no culture mode, so entities
                    // without attributes can still match. Every filter, including the pattern,
                    // sits in the ON clause.
                    mainQuery = $@"
                                        select {mainQueryPrefix}
                                            v.EntityKey,
                                            v.EntityType
                                        from
                                            (
                                                select
                                                    e.*
                                                from evvitor.Entity e with (NOLOCK)
                                                {(searchArgs.AttributeTypeStringFilterMode == SearchArgsFilterMode.Undefined && string.IsNullOrEmpty(searchArgs.SearchPattern) && searchArgs.CultureFilterMode == SearchArgsFilterMode.Undefined ? "left outer" : "")} join evvitor.Attribute v with (NOLOCK)
                                                    on e.Tenant = @tenant
                                                    and e.Tenant = v.Tenant
                                                    and e.EntityKey = v.EntityKey
                                                    {(searchArgs.AttributeTypeStringFilterMode == SearchArgsFilterMode.Positive && searchArgs.AttributeTypeStringFilter.IsNotEmpty()
                                                    ? $"and v.Type in ({attributeTypeFilterValues})" : "")}
                                                    {(searchArgs.AttributeTypeStringFilterMode == SearchArgsFilterMode.Negative && searchArgs.AttributeTypeStringFilter.IsNotEmpty()
                                                    ? $"and v.Type not in ({attributeTypeFilterValues})" : "")}
                                                    {(searchArgs.CultureFilterMode == SearchArgsFilterMode.Positive && searchArgs.CultureFilter.IsNotEmpty()
                                                    ? $"and v.LCID in ({cultureFilterValues})" : "")}
                                                    {(searchArgs.CultureFilterMode == SearchArgsFilterMode.Negative && searchArgs.CultureFilter.IsNotEmpty()
                                                    ? $"and v.LCID not in ({cultureFilterValues})" : "")}
                                                    {(searchArgs.EntityTypeFilterMode == SearchArgsFilterMode.Positive && searchArgs.EntityTypeFilter.IsNotEmpty()
                                                    ? $"and e.EntityType in ({entityTypeFilterValues})" : "")}
                                                    {(searchArgs.EntityTypeFilterMode == SearchArgsFilterMode.Negative && searchArgs.EntityTypeFilter.IsNotEmpty()
                                                    ? $"and e.EntityType not in ({entityTypeFilterValues})" : "")}
                                                    {(searchArgs.ItemKindFilterMode == SearchArgsFilterMode.Positive && searchArgs.ItemKindFilter.IsNotEmpty()
                                                    ? $"and (e.Kind is null or e.Kind in ({itemKindsFilterValues}))" : "")}
                                                    {(searchArgs.ItemKindFilterMode == SearchArgsFilterMode.Negative && searchArgs.ItemKindFilter.IsNotEmpty()
                                                    ? $"and (e.Kind is null or e.Kind not in ({itemKindsFilterValues}))" : "")}
                                                    {andSearchExpression}
                                            ) v
                                            {(searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Positive ? "inner join @typeStrings t on (v.Type = t.Value)" : "")}
                                            {(searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Negative ? "left outer join @typeStrings t on (v.Type = t.Value)" : "")}
                                            {additionalSearchFilters}
                                            {securityJoinStatement}
                                        where
                                            v.Tenant = @tenant
                                            {(searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Negative ? "and t.Value is null" : "")}
                                        group by
                                            v.EntityKey,
                                            v.EntityType
                                        {additionalCondition}";
                }

                // For container kinds the query is replaced. It returns IItem entities (i) whose
                // attribute of the type below holds the OriginKey of an entity found by the inner
                // search, so containers are found through the data of the entities they point to.
                if (containerKinds)
                {
                    // The attribute type depends on the caller's role (Unknown without a context
                    // token or role) and on LastVersionStrategy, and it is written into the SQL as
                    // a literal.
                    var itemReleaseCycleAttributeTypeString = StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(
                        searchArgs?.ContextToken?.Role ?? Role.Unknown, searchArgs.LastVersionStrategy);

                    if (allAttributeTypeFilterInSearchableAttributes)
                    {
                        // The inner query joins SearchData to Entity only to add OriginKey for the
                        // join to ia.Value. Attribute-type and culture filters stay inside it,
                        // while the pattern condition runs in the outer WHERE against v.Value.
                        // Kind filters apply to i.Kind without the NULL allowance.
                        mainQuery = $@"
                                        select {mainQueryPrefix}
                                            i.EntityKey,
                                            i.EntityType
                                        from
                                            evvitor.Entity i with (NOLOCK)
                                            {(searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Positive ? "inner join @typeStrings t on (i.Type = t.Value)" : "")}
                                            {(searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Negative
                                            ? "left outer join @typeStrings t on (i.Type = t.Value)" : "")}
                                            inner join evvitor.Attribute ia with (NOLOCK) on i.Tenant = ia.Tenant and i.EntityKey = ia.EntityKey and ia.Type =  '{itemReleaseCycleAttributeTypeString}'
                                            inner join (
                                                select s.Tenant, s.EntityKey, s.Type, s.Value, s.LCID, e.OriginKey
                                                from evvitor.SearchData s with (NOLOCK)
                                                inner join evvitor.Entity e with (NOLOCK)
                                                    on e.Tenant = @tenant
                                                    and e.Tenant = s.Tenant
                                                    and e.EntityKey = s.EntityKey
                                                    {(searchArgs.AttributeTypeStringFilterMode == SearchArgsFilterMode.Positive
                                                    && searchArgs.AttributeTypeStringFilter.IsNotEmpty() ? $"and s.Type in ({attributeTypeFilterValues})" : "")}
                                                    {(searchArgs.AttributeTypeStringFilterMode == SearchArgsFilterMode.Negative
                                                     && searchArgs.AttributeTypeStringFilter.IsNotEmpty() ? $"and s.Type not in ({attributeTypeFilterValues})" : "")}
                                                    {(searchArgs.CultureFilterMode == SearchArgsFilterMode.Positive && searchArgs.CultureFilter.IsNotEmpty()
                                                    ? $"and s.LCID in ({cultureFilterValues})" : "")}
                                                    {(searchArgs.CultureFilterMode == SearchArgsFilterMode.Negative && searchArgs.CultureFilter.IsNotEmpty()
                                                    ? $"and s.LCID not in ({cultureFilterValues})" : "")}
                                            ) v on ia.Tenant = v.Tenant and ia.Value = v.OriginKey
                                            {additionalSearchFilters}
                                            {securityJoinStatement}
                                        where
                                            i.Tenant = @tenant and i.EntityType = '{nameof(IItem)}'
                                            {(searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Negative ? "and t.Value is null" : "")}
                                            {(searchArgs.ItemKindFilterMode == SearchArgsFilterMode.Positive && searchArgs.ItemKindFilter.IsNotEmpty()
                                            ? $"and i.Kind in ({itemKindsFilterValues})" : "")}
                                            {(searchArgs.ItemKindFilterMode == SearchArgsFilterMode.Negative && searchArgs.ItemKindFilter.IsNotEmpty()
                                            ? $"and i.Kind not in ({itemKindsFilterValues})" : "")}
                                            {andSearchExpression}
                                       group by
                                            v.EntityKey,
                                            i.EntityKey,
                                            i.EntityType
                                        {additionalCondition}";
                    }
                    else
                    {
                        // Here the inner query left-joins Attribute with the attribute, culture
                        // and pattern conditions in its ON clause and returns e.*. Its OriginKey
                        // is matched against ia.Value.
                        mainQuery = $@"
                                        select {mainQueryPrefix}
                                            i.EntityKey,
                                            i.EntityType
                                        from
                                            evvitor.Entity i with (NOLOCK)
                                            {(searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Positive ? "inner join @typeStrings t on (i.Type = t.Value)" : "")}
                                            {(searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Negative
                                            ? "left outer join @typeStrings t on (i.Type = t.Value)" : "")}
                                            inner join evvitor.Attribute ia with (NOLOCK) on i.Tenant = ia.Tenant and i.EntityKey = ia.EntityKey and ia.Type =  '{itemReleaseCycleAttributeTypeString}'
                                            inner join (
                                                select
                                                    e.*
                                                from evvitor.Entity e with (NOLOCK)
                                                left outer join evvitor.Attribute v with (NOLOCK)
                                                    on e.Tenant = @tenant
                                                    and e.Tenant = v.Tenant
                                                    and e.EntityKey = v.EntityKey
                                                    {(searchArgs.AttributeTypeStringFilterMode == SearchArgsFilterMode.Positive
                                                    && searchArgs.AttributeTypeStringFilter.IsNotEmpty() ? $"and v.Type in ({attributeTypeFilterValues})" : "")}
                                                    {(searchArgs.AttributeTypeStringFilterMode == SearchArgsFilterMode.Negative
                                                     && searchArgs.AttributeTypeStringFilter.IsNotEmpty() ? $"and v.Type not in ({attributeTypeFilterValues})" : "")}
                                                    {(searchArgs.CultureFilterMode == SearchArgsFilterMode.Positive && searchArgs.CultureFilter.IsNotEmpty()
                                                    ? $"and v.LCID in ({cultureFilterValues})" : "")}
                                                    {(searchArgs.CultureFilterMode == SearchArgsFilterMode.Negative && searchArgs.CultureFilter.IsNotEmpty()
                                                    ? $"and v.LCID not in ({cultureFilterValues})" : "")}
                                                    {andSearchExpression}
                                            ) v on ia.Tenant = v.Tenant and ia.Value = v.OriginKey
                                            {additionalSearchFilters}
                                            {securityJoinStatement}
                                        where
                                            i.Tenant = @tenant and i.EntityType = '{nameof(IItem)}'
                                            {(searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Negative ? "and t.Value is null" : "")}
                                            {(searchArgs.ItemKindFilterMode == SearchArgsFilterMode.Positive && searchArgs.ItemKindFilter.IsNotEmpty()
                                            ? $"and i.Kind in ({itemKindsFilterValues})" : "")}
                                            {(searchArgs.ItemKindFilterMode == SearchArgsFilterMode.Negative && searchArgs.ItemKindFilter.IsNotEmpty()
                                            ? $"and i.Kind not in ({itemKindsFilterValues})" : "")}
                                       group by
                                            v.EntityKey,
                                            i.EntityKey,
                                            i.EntityType
                                        {additionalCondition}";
                    }
                }

                // The TOP form gets an ORDER BY on max(v.EntityKey) desc, so the first N rows
                // follow the same order as ROW_NUMBER in the paged form. With no page size the row
                // order is left open.
                var query = mainQuery;
                if (!isPaging && searchArgs.Paging != null && searchArgs.Paging.PageSize > 0)
                {
                    query = $@"{mainQuery}
                                        order by max(v.EntityKey) desc";
                }

                if (isPaging)
                {
                    // Wraps the numbered query. Page is Row/@pageSize+1 with a default size of 50,
                    // so Row 45 at size 20 falls on page 3. IsSelectedPage is a running max over
                    // Page that is 0 before the selected row's page and that page number from it
                    // on, so y.Page = y.IsSelectedPage keeps exactly the selected page. Without a
                    // selection it keeps page @page, or all rows when @page is null.
                    query = $@"
                    select
                        y.EntityKey, y.EntityType, y.[Page]
                    from (
                            select
                                *,
                                Max(case when x.IsSelected > 0 then x.Page when x.IsSelected <= 0 then 0 end) OVER (ORDER BY x.Page) as IsSelectedPage
                            from (
                                    select
                                        r.Row,
                                        (r.Row/isnull(@pageSize,50))+1 as Page,
                                        r.EntityKey,
                                        r.EntityType,
                                        r.IsSelected
                                    from ( {mainQuery}
                                   ) r
                            ) x
                    ) y
                    where 1=0
                        {(selectedEntity != null ? "" : "or @page is null")}
                        {(selectedEntity != null ? "" : "or y.Page = @page")}
                        {(selectedEntity == null ? "" : "or y.Page = y.IsSelectedPage")}
                    order by
                        y.Row";
                }

                // The command text must be set before the checks below, which look for parameter
                // names in it.
                cmd.CommandText = query;

                this.AddClassParameter(cmd, "@tenant", tenant);

                // Contains is a substring test, so "@pageSize" also matches and @page is bound
                // whenever the paged wrapper is used. A missing Paging or a Page of 0 or below
                // binds NULL.
                if (cmd.CommandText.Contains("@page"))
                {
                    this.AddNullableParameter(cmd, "@page", searchArgs.Paging == null || searchArgs.Paging.Page <= 0 ? (long?)null : searchArgs.Paging?.Page);
                }

                // A missing or non-positive page size binds NULL, which the SQL replaces with 50.
                if (cmd.CommandText.Contains("@pageSize"))
                {
                    this.AddNullableParameter(cmd, "@pageSize", searchArgs.Paging == null || searchArgs.Paging.PageSize <= 0 ? (long?)null : searchArgs.Paging?.PageSize);
                }

                // @selectedEntityKey appears in the text only when selectedEntity is non-null,
                // which is the same condition as here.
                if (selectedEntity is object)
                {
                    this.AddNullableParameter(cmd, "@selectedEntityKey", selectedEntity?.EntityKey);
                }

                // @typeStrings is present only when the type-string filter mode is Positive or
                // Negative. It is sent as a table-valued parameter with one Value column of length
                // 255.
                if (cmd.CommandText.Contains("@typeStrings"))
                {
                    this.AddStructuredParameter(cmd, "@typeStrings", new StringsMapper(searchArgs.TypeStringFilter, "Value", 255));
                }

                // -1 marks that no page has been read yet. Only the first row's Page is kept,
                // because with a selection every returned row lies on the selected page.
                long page = -1;
                var hasSelectedEntity = searchArgs.Paging?.SelectedEntity != null;
                // The mapper captures page by reference, so page holds the selected page only once
                // the rows have been read; it is used after entities.Count() below.
                var entities = this.ExecuteReader(storage, cmd, r =>
                {
                    var entityKey = Get<Guid>(r, "EntityKey");
                    var entityType = Get<string>(r, "EntityType");

                    if (page == -1 && hasSelectedEntity)
                    {
                        page = Get<long>(r, "Page");
                    }

                    return new Tuple<Guid, string>(entityKey, entityType);
                });

                if (searchArgs.Paging != null)
                {
                    // Counting enumerates the mapped results, which also sets page when a
                    // selection exists.
                    var x = entities.Count();

                    if (hasSelectedEntity)
                    {
                        // A selected entity that produced no rows is dropped, and the search runs
                        // again with the remaining paging values, so the caller gets the requested
                        // page instead.
                        if (x == 0)
                        {
                            searchArgs.Paging.SelectedEntity = null;
                            return this.SearchInStorage(storage, searchArgs, out additionalEntities);
                        }

                        // Tells the caller which page holds the selected entity.
                        searchArgs.Paging.Page = page;
                    }

                    // A full page suggests more rows: with size 20, 20 rows gives true and 13
                    // gives false. It stays false for an unpaged first-page call with no
                    // selection.
                    searchArgs.Paging.HasProbablyMorePages = (searchArgs.Paging.Page > 0 || hasSelectedEntity) && x >= searchArgs.Paging.PageSize;
                }

                // Returns the mapped pairs for the page or selection.
                return entities;
            }
        }
    }
}
