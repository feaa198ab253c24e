/*
 * Extension methods that run entity searches against an IStorage and filter, sort and page entity
 * sequences in memory. Most storage-side overloads first execute an EntityQuerySupport command to
 * learn which command types the storage accepts, then build an EntityQuery (search args) or
 * EntityViewQuery (view args), execute it and return its SearchResult. The two FindEntities
 * overloads that extend IEnumerable<IEntity> evaluate the same argument objects in memory: the
 * ISearchArgs one narrows a primary-key dictionary through a chain of exclude passes, and the
 * IViewFindArgsBase one filters, sorts, pages and writes the page back into the arguments. View
 * filters are trees of And/Or nodes over attribute, keyword and type leaves, evaluated either
 * through a compiled expression or by direct recursion. For container searches, conditions are
 * checked against the entity found through a release-cycle origin key attribute rather than the
 * container itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor
{
    public static class StorageFindEntitiesUtility
    {
        /// <summary>
        /// Delegates to the view-query FindEntities overload and counts by enumerating its result.
        /// A limit above zero becomes the page size there, so the count covers what the storage
        /// returns for that request.
        /// </summary>
        public static int Count(this IStorage storage, IEnumerable<OrderByAttribute> orderByTypes, int limit = -1, IEnumerable<Type> entityTypeFilter = null, IEnumerable<string> typeStringFilter = null, ViewFilter attributeFilter = null, CultureInfo culture = null, Paging paging = null, IEnumerable<ItemKind> itemKindFilter = null, IContextToken contextToken = null, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole, PermissionType permissionType = PermissionType.OpenElement)
        {
            return storage.FindEntities(orderByTypes, limit, entityTypeFilter, typeStringFilter, attributeFilter, culture, paging, itemKindFilter, contextToken, lastVersionStrategy, permissionType).Count();
        }

        /// <summary>
        /// Search-args entry point: storage and entityTypeFilter must be non-null, and the storage
        /// must list ISearchArgs among its supported command types, otherwise an exception is
        /// thrown before any query runs.
        /// </summary>
        public static IEnumerable<IEntity> FindEntities(this IStorage storage, IEnumerable<Type> entityTypeFilter, IEnumerable<ItemKind> itemKindFilter = null, IEnumerable<string> typeStringFilter = null, IEnumerable<string> attributeTypeStringFilter = null, IEnumerable<CultureInfo> cultureFilter = null, string searchPattern = null, Paging paging = null, IContextToken contextToken = null, bool? prependWildcard = null, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole, PermissionType permissionType = PermissionType.OpenElement)
        {
            if (storage == null)
            {
                throw new ParameterException("storage", "FindEntities");
            }

            if (entityTypeFilter == null)
            {
                throw new ParameterException("entityTypeFilter", "FindEntities");
            }

            // Query support
            var querySupport = new EntityQuerySupport();
            // Executing EntityQuerySupport fills SupportedCommandTypes; the short-circuit means
            // that list is only read when Execute reported success.
            if (!storage.Execute(querySupport) || !querySupport.SupportedCommandTypes.Contains(typeof(ISearchArgs)))
            {
                throw new ApplicationException("The current storage does not support search");
            }

            // Each optional filter's mode follows from whether it was passed: null gives Ignore,
            // anything else gives Include, while the entity type mode is always Include. For
            // example, passing only searchPattern "abc" yields Include for entity type and pattern
            // and Ignore for item kind, type string, attribute type and culture.
            var commandArgs = new EntityQuery(entityTypeFilter, itemKindFilter, typeStringFilter, attributeTypeStringFilter, cultureFilter, searchPattern, paging, contextToken, lastVersionStrategy, SearchArgsFilterMode.Include, itemKindFilter == null ? SearchArgsFilterMode.Ignore : SearchArgsFilterMode.Include, typeStringFilter == null ? SearchArgsFilterMode.Ignore : SearchArgsFilterMode.Include, attributeTypeStringFilter == null ? SearchArgsFilterMode.Ignore : SearchArgsFilterMode.Include, cultureFilter == null ? SearchArgsFilterMode.Ignore : SearchArgsFilterMode.Include, searchPattern == null ? SearchArgsFilterMode.Ignore : SearchArgsFilterMode.Include, prependWildcard, permissionType);

            // Query
            if (storage.Execute(commandArgs) && commandArgs.SearchResult != null)
            {
                // A failed Execute and a null SearchResult both end in an empty sequence, so
                // callers cannot tell a storage failure from a search with no hits.
                return commandArgs.SearchResult;
            }

            return Enumerable.Empty<IEntity>();
        }

        public static IEnumerable<IEntity> FindEntities(
            this IStorage storage,
            IEnumerable<IEntityType> entityTypes,
            IEnumerable<string> attributeTypeStringFilter = null,
            IEnumerable<CultureInfo> cultureFilter = null,
            string searchPattern = null,
            Paging paging = null,
            IContextToken contextToken = null,
            bool? prependWildcard = null,
            LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            // These three sequences are lazy LINQ projections and never null, so the search-args
            // overload marks all of them Include even when they turn out empty, for example an
            // item kind filter built from a list that holds no IItemType.
            var itemKindFilter = entityTypes.OfType<IItemType>().Select(i => i.DefaultKind);
            var typeStringFilter = entityTypes.Select(t => t.Name);
            // Distinct collapses entity types that map to the same CLR type, so two IEntityType
            // values sharing one runtime type add a single type filter entry.
            var entityTypeFilter = entityTypes.Select(t => t.GetEntityType()).Distinct();

            return FindEntities(storage, entityTypeFilter, itemKindFilter, typeStringFilter, attributeTypeStringFilter, cultureFilter, searchPattern, paging, contextToken, prependWildcard, lastVersionStrategy, PermissionType.OpenElement);
        }

        /// <summary>
        /// View-query entry point. Unlike the search-args overload it accepts a null
        /// entityTypeFilter and checks for IViewArgs support instead.
        /// </summary>
        public static IEnumerable<IEntity> FindEntities(this IStorage storage, IEnumerable<OrderByAttribute> orderByTypes, int limit = -1, IEnumerable<Type> entityTypeFilter = null, IEnumerable<string> typeStringFilter = null, ViewFilter attributeFilter = null, CultureInfo culture = null, Paging paging = null, IEnumerable<ItemKind> itemKindFilter = null, IContextToken contextToken = null, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole, PermissionType permissionType = PermissionType.OpenElement)
        {
            if (storage == null)
            {
                throw new ParameterException("storage", "FindEntities");
            }

            var querySupport = new EntityQuerySupport();
            // A positive limit overwrites PageSize on the caller's Paging object, or on a new
            // Paging when none was given; zero or negative leaves paging untouched. This happens
            // before the support check, so the caller's Paging is changed even if the exception
            // below is thrown.
            if (limit > 0)
            {
                if (paging == null)
                {
                    paging = new Paging();
                }

                paging.PageSize = limit;
            }

            if (!storage.Execute(querySupport) || !querySupport.SupportedCommandTypes.Contains(typeof(IViewArgs)))
            {
                throw new ApplicationException("The current storage does not support IViewArgs search");
            }

            var commandArgs = new EntityViewQuery(orderByTypes, paging, entityTypeFilter, typeStringFilter, attributeFilter, culture, itemKindFilter, contextToken, lastVersionStrategy, permissionType);

            // Query
            if (storage.Execute(commandArgs) && commandArgs.SearchResult != null)
            {
                return commandArgs.SearchResult;
            }

            return Enumerable.Empty<IEntity>();
        }

        /// <summary>
        /// Fixed three-type variant of the search-args overload; it passes no context token and
        /// always uses LastVersionStrategy.DetectFromRole.
        /// </summary>
        public static IEnumerable<IEntity> FindEntities<TEntity1, TEntity2, TEntity3>(this IStorage storage, IEnumerable<ItemKind> itemKindFilter = null, IEnumerable<string> typeStringFilter = null, IEnumerable<string> attributeTypeStringFilter = null, IEnumerable<CultureInfo> cultureFilter = null, string searchPattern = null, bool? prependWildcard = null, Paging paging = null, PermissionType permissionType = PermissionType.OpenElement)
            where TEntity1 : IEntity
            where TEntity2 : IEntity
            where TEntity3 : IEntity
        {
            return storage.FindEntities(new[] { typeof(TEntity1), typeof(TEntity2), typeof(TEntity3) }, itemKindFilter, typeStringFilter, attributeTypeStringFilter, cultureFilter, searchPattern, paging, null, prependWildcard, LastVersionStrategy.DetectFromRole, permissionType);
        }

        /// <summary>
        /// Two-type variant; unlike the three-type one it forwards a context token.
        /// </summary>
        public static IEnumerable<IEntity> FindEntities<TEntity1, TEntity2>(this IStorage storage, IEnumerable<ItemKind> itemKindFilter = null, IEnumerable<string> typeStringFilter = null, IEnumerable<string> attributeTypeStringFilter = null, IEnumerable<CultureInfo> cultureFilter = null, string searchPattern = null, bool? prependWildcard = null, Paging paging = null, ContextToken contextToken = null, PermissionType permissionType = PermissionType.OpenElement)
            where TEntity1 : IEntity
            where TEntity2 : IEntity
        {
            return storage.FindEntities(new[] { typeof(TEntity1), typeof(TEntity2) }, itemKindFilter, typeStringFilter, attributeTypeStringFilter, cultureFilter, searchPattern, paging, contextToken, prependWildcard, LastVersionStrategy.DetectFromRole, permissionType);
        }

        /// <summary>
        /// Single-type variant without paging or context token; OfType drops any returned entity
        /// that is not a TEntity.
        /// </summary>
        public static IEnumerable<TEntity> FindEntities<TEntity>(this IStorage storage, IEnumerable<ItemKind> itemKindFilter = null, IEnumerable<string> typeStringFilter = null, IEnumerable<string> attributeTypeStringFilter = null, IEnumerable<CultureInfo> cultureFilter = null, string searchPattern = null, bool? prependWildcard = null, PermissionType permissionType = PermissionType.OpenElement)
            where TEntity : IEntity
        {
            return storage.FindEntities(typeof(TEntity).YieldThis(), itemKindFilter, typeStringFilter, attributeTypeStringFilter, cultureFilter, searchPattern, prependWildcard: prependWildcard, permissionType: permissionType).OfType<TEntity>();
        }

        /// <summary>
        /// In-memory evaluation of ISearchArgs: every input entity starts in the result, and each
        /// filter pass can only remove entities, so an entity survives only if no active pass
        /// removes it.
        /// </summary>
        public static IEnumerable<IEntity> FindEntities(this IEnumerable<IEntity> entities, ISearchArgs arguments)
        {
            // Only interface types that derive from IEntity, excluding IEntity itself, are kept,
            // and the match below tests IsInstanceOfType against them, so a concrete class in the
            // filter never matches anything.
            var entityTypes = arguments.EntityTypeFilter.Where(t => typeof(IEntity).IsAssignableFrom(t) && typeof(IEntity) != t && t.IsInterface).ToList();
            var entityTypeFilterMode = arguments.EntityTypeFilterMode;

            var itemKinds = arguments.ItemKindFilter.ToList();
            var typeStrings = arguments.TypeStringFilter.ToList();
            // Each culture is rebuilt from its LCID before the attribute passes compare against
            // these.
            var cultures = arguments.CultureFilter.Select(c => new CultureInfo(c.LCID)).ToList();
            var attributeTypeStrings = arguments.AttributeTypeStringFilter.ToList();

            // The seven derived modes below split the attribute type, culture and pattern filters
            // into cases, and when every non-Ignore mode has the same value at most one case is
            // active. For example, attribute Include, culture Include and pattern Ignore activates
            // only includeAttributeTypeStringMatchingWithCulture. If the non-Ignore modes differ,
            // such as attribute Include with culture Exclude, none of the seven is active and no
            // attribute, culture or pattern pass runs.
            var includeAttributeTypeStringMatching = arguments.AttributeTypeStringFilterMode != SearchArgsFilterMode.Ignore && arguments.CultureFilterMode == SearchArgsFilterMode.Ignore && arguments.SearchPatternMode == SearchArgsFilterMode.Ignore ? arguments.AttributeTypeStringFilterMode : SearchArgsFilterMode.Ignore;

            var includeAttributeTypeStringMatchingWithCulture = arguments.AttributeTypeStringFilterMode != SearchArgsFilterMode.Ignore && arguments.CultureFilterMode == arguments.AttributeTypeStringFilterMode && arguments.SearchPatternMode == SearchArgsFilterMode.Ignore ? arguments.AttributeTypeStringFilterMode : SearchArgsFilterMode.Ignore;

            var includeAttributeTypeStringMatchingWithCultureAndPattern = arguments.AttributeTypeStringFilterMode != SearchArgsFilterMode.Ignore && arguments.CultureFilterMode == arguments.AttributeTypeStringFilterMode && arguments.SearchPatternMode == arguments.AttributeTypeStringFilterMode ? arguments.AttributeTypeStringFilterMode : SearchArgsFilterMode.Ignore;

            var includeCulture = arguments.CultureFilterMode != SearchArgsFilterMode.Ignore && arguments.AttributeTypeStringFilterMode == SearchArgsFilterMode.Ignore && arguments.SearchPatternMode == SearchArgsFilterMode.Ignore ? arguments.CultureFilterMode : SearchArgsFilterMode.Ignore;

            var includeCultureWithPattern = arguments.CultureFilterMode != SearchArgsFilterMode.Ignore && arguments.AttributeTypeStringFilterMode == SearchArgsFilterMode.Ignore && arguments.SearchPatternMode == arguments.CultureFilterMode ? arguments.CultureFilterMode : SearchArgsFilterMode.Ignore;

            var includeSearch = arguments.SearchPatternMode != SearchArgsFilterMode.Ignore && arguments.AttributeTypeStringFilterMode == SearchArgsFilterMode.Ignore && arguments.CultureFilterMode == SearchArgsFilterMode.Ignore ? arguments.SearchPatternMode : SearchArgsFilterMode.Ignore;

            // Attribute type and pattern without culture; the counterpart of
            // includeCultureWithPattern.
            var combinedFilter = arguments.AttributeTypeStringFilterMode != SearchArgsFilterMode.Ignore && arguments.CultureFilterMode == SearchArgsFilterMode.Ignore && arguments.SearchPatternMode == arguments.AttributeTypeStringFilterMode
                                    ? arguments.AttributeTypeStringFilterMode
                                    : SearchArgsFilterMode.Ignore;

            // Result set keyed by primary key; ToDictionary throws on two entities with the same
            // primary key, and the copy gives the passes a dictionary they can remove from.
            var abstractResult = new Dictionary<IPrimaryKey, IEntity>(entities.ToDictionary(e => e.PrimaryKey));

            // If original storage did not support query with ItemKind.container + IItem, we can not determin from the esponse whether the container is returned due to  parameters or for stabilty release cycle functionality
            // We create the result here without container element
            Func<IEntity, IEntity> getConditionEntity = e => e;

            // Prepare processing results for release cycle normalized result collection
            if (arguments.ItemKindFilter.IsNotEmpty() && arguments.ItemKindFilterMode == SearchArgsFilterMode.Include && arguments.ItemKindFilter.Any(ik => ik == ItemKind.ElementContainer || ik == ItemKind.VersionContainer))
            {
                // Check arguments, mixing container and other item types may be possible but definitly not supported at the moment
                if (arguments.ItemKindFilter.Any(ik => ik != ItemKind.ElementContainer && ik != ItemKind.VersionContainer))
                {
                    // Containers mixed with other item kinds are accepted only when none of the
                    // six checked attribute, culture or pattern cases is active; otherwise the
                    // request is rejected.
                    if (includeAttributeTypeStringMatching != SearchArgsFilterMode.Ignore || includeAttributeTypeStringMatchingWithCulture != SearchArgsFilterMode.Ignore ||
                        includeAttributeTypeStringMatchingWithCultureAndPattern != SearchArgsFilterMode.Ignore ||
                        includeCulture != SearchArgsFilterMode.Ignore || includeCultureWithPattern != SearchArgsFilterMode.Ignore || includeSearch != SearchArgsFilterMode.Ignore)
                    {
                        throw new InvalidOperationException("FindEntities can not handle SearchArgs with mixing container and other item kinds.");
                    }
                }

                // Without a context token the role falls back to Editor when selecting the version
                // attribute.
                var role = arguments?.ContextToken?.Role ?? Role.Editor;
                var versionAttribute = StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(role, arguments.LastVersionStrategy);

                // For containers, attribute conditions are checked on the entity whose origin key
                // is stored in the version attribute; if that load yields null,
                // CollectIncludesAndExcludes neither checks nor removes the entity.
                getConditionEntity = e =>
                {
                    return StorageUtility.LoadByOriginKey<IEntity>(e.Storage, StorageUtility.GetAttributeValue<string>(e, versionAttribute, CultureInfo.InvariantCulture));
                };
            }

            // Line breaks are unified to LF and the pattern becomes a case-insensitive regex:
            // after escaping, * becomes .* and ? becomes a single dot, and each LF matches CRLF,
            // CR or LF with inline options switched off. For example "a*b?" becomes "a.*b.". The
            // regex is not anchored, so IsMatch succeeds when the pattern occurs anywhere in an
            // attribute value.
            var originalExpression = arguments.SearchPattern.Replace("\r\n", "\n").Replace("\r", "\n");
            var regexQuery = Regex.Escape(originalExpression).Replace("\\n", "(?-imsnx:\\r\\n|\\r|\\n)").Replace("\\*", ".*")
                              .Replace("\\?", ".");
            var regex = new Regex(regexQuery, RegexOptions.IgnoreCase);

            // The passes read from the full input but only test entities still in the dictionary,
            // and their conditions do not depend on each other, so their order changes only how
            // much work is done, such as how many origin-key loads run, not the final set.
            CollectIncludesAndExcludes(
                    entities,
                    abstractResult,
                    entityTypeFilterMode,
                    e => e, 
                    e => entityTypes.Exists(t => t.IsInstanceOfType(e)));

            // Only IItem entities are looked at, so non-item entities are never removed by the
            // item kind pass.
            CollectIncludesAndExcludes(entities.Where(e => e is IItem), abstractResult, arguments.ItemKindFilterMode, e => e, e => itemKinds.Contains(((IItem)e).Kind));

            // A null Type is compared as the empty string, so an empty entry in the type string
            // filter matches untyped entities.
            CollectIncludesAndExcludes(entities, abstractResult, arguments.TypeStringFilterMode, e => e, e => typeStrings.Contains(e.Type ?? string.Empty));

            // The attribute passes use getConditionEntity, so in a container search they test the
            // loaded version entity; GetAttributes gets the lists the active case restricts on and
            // null for the others.
            CollectIncludesAndExcludes(entities, abstractResult, includeAttributeTypeStringMatching, getConditionEntity, e => e.GetAttributes(attributeTypeStrings, null).IsNotEmpty());

            CollectIncludesAndExcludes(entities, abstractResult, includeCulture, getConditionEntity, e => e.GetAttributes(null, cultures).IsNotEmpty());

            // Pattern-only case: an entity matches when any attribute with a non-null value has a
            // string form matching the regex.
            CollectIncludesAndExcludes(entities, abstractResult, includeSearch, getConditionEntity, e => e.GetAttributes(null, null).Any(a => a.Value != null && regex.IsMatch(a.Value.ToString())));

            CollectIncludesAndExcludes(entities, abstractResult, includeAttributeTypeStringMatchingWithCulture, getConditionEntity, e => e.GetAttributes(attributeTypeStrings, cultures).IsNotEmpty());

            CollectIncludesAndExcludes(entities, abstractResult, includeAttributeTypeStringMatchingWithCultureAndPattern, getConditionEntity, e => e.GetAttributes(attributeTypeStrings, cultures).Any(a => a.Value != null && regex.IsMatch(a.Value.ToString())));

            CollectIncludesAndExcludes(entities, abstractResult, includeCultureWithPattern, getConditionEntity, e => e.GetAttributes(null, cultures).Any(a => a.Value != null && regex.IsMatch(a.Value.ToString())));

            CollectIncludesAndExcludes(entities, abstractResult, combinedFilter, getConditionEntity, e => e.GetAttributes(attributeTypeStrings, null).Any(a => a.Value != null && regex.IsMatch(a.Value.ToString())));

            // Whatever no pass removed; the dictionary is local, so the returned value collection
            // no longer changes.
            return abstractResult.Values;
        }

        /// <summary>
        /// Attribute-equality view query: one equality filter per attribute name, all compared with
        /// attributeValue and joined by Or, so attributes {"A","B"} with value "x" match an entity
        /// whose A or B equals "x". TEntity equal to IEntity means no entity type filter, and a
        /// null type means no type string filter.
        /// </summary>
        public static IEnumerable<TEntity> FindEntities<TEntity>(this IStorage storage, string type, string[] attributes, CultureInfo attributeCulture, string attributeValue, Predicate<IEntity> filter = null, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole, PermissionType permissionType = PermissionType.OpenElement)
            where TEntity : IEntity
        {
            if (storage == null)
            {
                return null;
            }

            var query = new EntityViewQuery(null, null, typeof(TEntity) == typeof(IEntity) ? null : typeof(TEntity).YieldThis(), type != null ? new[] { type } : null, new Or(attributes.Select(a => new ViewAttributeFilter(a, attributeValue, ViewAttributeFilter.ViewAttributeFilterOperator.Equals))), attributeCulture, null, null, lastVersionStrategy, permissionType);
            // Execute's return value is not checked; only a null SearchResult is turned into an
            // empty array, and a missing predicate lets every entity through.
            storage.Execute(query);

            if (query.SearchResult == null)
            {
                return new TEntity[0];
            }

            return query.SearchResult.OfType<TEntity>().Where(e => filter?.Invoke(e) ?? true);
        }

        /// <summary>
        /// Returns null when storage is null. The query includes attribute type, culture and
        /// pattern while ignoring entity type, item kind and type string, and attributeValue goes
        /// in as the search pattern, so the in-memory evaluator above treats * and ? in it as
        /// wildcards and matches it anywhere in a value.
        /// </summary>
        public static IEnumerable<IEntity> FindEntities(this IStorage storage, string attributeType, CultureInfo attributeCulture, string attributeValue, Predicate<IEntity> filter = null, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole, PermissionType permissionType = PermissionType.OpenElement)
        {
            if (storage == null)
            {
                return null;
            }

            var query = new EntityQuery(null, null, null, new[] { attributeType }, new[] { attributeCulture }, attributeValue, null, null, lastVersionStrategy, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Include, SearchArgsFilterMode.Include, SearchArgsFilterMode.Include, null, permissionType);
            storage.Execute(query);

            // With a predicate the hits are copied into a new list; without one SearchResult is
            // returned as is, which may be null.
            if (filter != null && query.SearchResult != null)
            {
                var searchResult = new List<IEntity>();

                foreach (var entity in query.SearchResult)
                {
                    if (filter.Invoke(entity))
                    {
                        searchResult.Add(entity);
                    }
                }

                return searchResult;
            }

            return query.SearchResult;
        }

        /// <summary>
        /// Type-string-only search: the constructor sets every mode to Ignore and the initializer
        /// then switches only TypeStringFilterMode to Include. Returns null for a null storage and
        /// filters like the overload above.
        /// </summary>
        public static IEnumerable<IEntity> FindEntities(this IStorage storage, IEnumerable<string> types, Predicate<IEntity> filter = null, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole, PermissionType permissionType = PermissionType.OpenElement)
        {
            if (storage == null)
            {
                return null;
            }

            var query = new EntityQuery(null, null, types, null, null, null, null, null, lastVersionStrategy, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, null, permissionType)
            {
                TypeStringFilterMode = SearchArgsFilterMode.Include
            };

            storage.Execute(query);

            if (filter != null && query.SearchResult != null)
            {
                var searchResult = new List<IEntity>();

                foreach (var entity in query.SearchResult)
                {
                    if (filter.Invoke(entity))
                    {
                        searchResult.Add(entity);
                    }
                }

                return searchResult;
            }

            return query.SearchResult;
        }

        /// <summary>
        /// In-memory evaluation of view arguments: filter by type, permission, viewer visibility
        /// and attribute filter, then sort, page, and store the page in args.SearchResult. The
        /// culture falls back to the data culture and the context to the current context service.
        /// </summary>
        public static IEnumerable<IEntity> FindEntities(this IEnumerable<IEntity> entities, IViewFindArgsBase args)
        {
            var culture = args.Culture ?? ExternalServices.GetDataCulture();

            // compare and eventually filter container
            var isContainerSearch = args.ItemKindFilter.IsNotEmpty() && args.ItemKindFilter.Any(ik => ik == ItemKind.ElementContainer || ik == ItemKind.VersionContainer);
            var context = args?.ContextToken?.Context ?? ServiceLocator.Current.GetService<IContextService>()?.Current;

            // A hierarchy request replaces the incoming entities with the children of the given
            // parent up to the given depth, read from the context's storage.
            if (args.Hierarchy != null)
            {
                entities = context.Storage.GetChildEntities(args.Hierarchy?.Parent, args.Hierarchy?.Name, args.Hierarchy.Depth);
            }

            // Get the matching entity to check conditions
            Func<IEntity, IEntity> getConditionEntity = e => e;

            // Without a context token the role used for the version attribute is the enum's zero
            // value, unlike the search-args path, which defaults to Editor.
            var versionAttribute = StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(args.ContextToken?.Role ?? 0, args.LastVersionStrategy);

            // Prepare processing results for release cycle normalized result collection
            // Prefilter for container search that will deliver container elements but not the last version/element entity
            if (isContainerSearch)
            {
                // Only element or version containers are redirected: first to the entity named by
                // the version attribute, then, if that is blank, to the one named by the master
                // container origin key attribute; anything else, and any container with both
                // blank, stays itself. Unlike the search-args path, containers mixed with other
                // kinds are not rejected here.
                getConditionEntity = (IEntity e) =>
                {
                    var releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;
                    if (releaseBehaviour != null && (releaseBehaviour.IsElementContainer(e) || releaseBehaviour.IsVersionContainer(e)))
                    {
                        var attributeValue = StorageUtility.GetAttributeValue<string>(e, versionAttribute, CultureInfo.InvariantCulture);
                        if (!System.String.IsNullOrWhiteSpace(attributeValue))
                        {
                            return StorageUtility.LoadByOriginKey<IEntity>(e.Storage, attributeValue);
                        }

                        var masterContainerOriginKeyValue = StorageUtility.GetAttributeValue<string>(e, "application/x-attribute.release-cycle.master-version-container-originkey", CultureInfo.InvariantCulture);
                        if (!System.String.IsNullOrWhiteSpace(masterContainerOriginKeyValue))
                        {
                            return StorageUtility.LoadByOriginKey<IEntity>(e.Storage, masterContainerOriginKeyValue);
                        }
                    }

                    return e;
                };
            }

            // Compares by each OrderByAttribute in turn and returns the first non-zero result,
            // using the condition entities and the invariant culture where an ordering asks for
            // it. With orderings [Name, Date], two entities with equal Name are ordered by Date;
            // all ties give 0, and since OrderBy is stable they keep their input order. In
            // container searches every comparison resolves both condition entities again.
            var entityComparer = new EntityComparer((e1, e2, attributeComparer) =>
            {
                foreach (var orderByType in args.OrderByTypes)
                {
                    var result = attributeComparer(getConditionEntity(e1), getConditionEntity(e2), orderByType.AttributeType, orderByType.IsInvariantCulture ? CultureInfo.InvariantCulture : culture, orderByType.Ascending);
                    if (result != 0)
                    {
                        return result;
                    }
                }

                return 0;
            });

            // Filter by entity type
            var entityTypes = new HashSet<Type>(args.EntityTypeFilter);
            var typeStrings = new HashSet<string>(args.TypeStringFilter);
            var itemKinds = new HashSet<ItemKind>(args.ItemKindFilter);

            // An empty filter set means no restriction. Entity types must equal GetEntityType
            // exactly rather than be assignable, and non-item entities always pass the item kind
            // check here, whereas GetFindEntitiesFilter rejects them.
            IEnumerable<IEntity> result = entities.Where(
                e => (entityTypes.IsEmpty() || entityTypes.Contains(e.GetEntityType()))
                        && (typeStrings.IsEmpty() || typeStrings.Contains(e?.Type))
                        && (itemKinds.IsEmpty() || !(e is IItem item) || itemKinds.Contains(item.Kind))
                    );

            // IsEmpty enumerates the lazy filter up to the first hit; when there is none the page
            // is normalized to at least 1, HasProbablyMorePages cleared and TotalCount left unset.
            if (result.IsEmpty())
            {
                // no sorting or paging necessary
                if (args.Paging != null)
                {
                    args.Paging.HasProbablyMorePages = false;
                    args.Paging.Page = args.Paging.Page <= 0 ? 1 : args.Paging.Page;
                }

                args.SearchResult = result.ToList();
                return args.SearchResult;
            }

            // Filter by permission
            if (args.PermissionType != PermissionType.None && args.ContextToken?.User?.IsPermittedEverywhereOrPrivileged() == false)
            {
                result = result.Where(e => args.ContextToken.Context.Storage.IsPermitted(getConditionEntity(e)?.PrimaryKey, args.ContextToken.User, args.PermissionType));
            }

            // Filter for viewers to only show the latest version
            if (args?.ContextToken?.Role == Role.Viewer)
            {
                var releaseBehaviour = args.ContextToken.Context.Behaviours.ReleaseBehaviour;

                result = result.Where(
                    e =>
                    {
                        var versionEntity = e.ReleaseVersionEntity
                                            ?? ((releaseBehaviour.IsUnderVersionManagement(e) && releaseBehaviour.IsVersionEntity(e)) ? e : null);

                        if (versionEntity == null)
                        {
                            return true;
                        }

                        var containerEntity = releaseBehaviour.GetElementContainer(versionEntity);
                        if (containerEntity == null)
                        {
                            return false;
                        }

                        var attributeValue = StorageUtility.GetAttributeValue<string>(containerEntity, versionAttribute, CultureInfo.InvariantCulture);
                        return versionEntity.OriginKey.Equals(attributeValue);
                    });
            }

            // Only execute if query is a pure entity query
            if (args.CommandType == typeof(IFindArgs))
            {
                args.AttributeFilter?.ResolveSystemValues(args.ContextToken);
            }

            // filter is a special case and may not really filter the result to support paging
            if (args.AttributeFilter != null)
            {
                // The filter tree is built into one expression and compiled on every call; leaves
                // test the condition entity.
                var expression = GetViewFilterExpression(culture, getConditionEntity, args.AttributeFilter);
                result = result.Where(expression.Compile());
            }

            // paging argument is a special case and may not really page the result if request.Paging is given and has not less paging size thats the number of linked items
            var buffered = result.OrderBy(e => e, entityComparer).ToList();
            var paging = args.Paging ?? new Paging();

            // When a selected entity is given with a positive page size, the page is moved to the
            // one containing it, found by reference equality: index 25 with page size 10 gives 25
            // / 10 + 1 = 3. If it is absent the page stays as it was.
            if (paging.SelectedEntity != null && paging.PageSize > 0)
            {
                var selectedIndex = buffered.FindIndex(e => ReferenceEquals(e, paging.SelectedEntity));
                paging.Page = selectedIndex < 0 ? paging.Page : selectedIndex / paging.PageSize + 1;
            }

            // A page size of zero or less becomes int.MaxValue / 2 so the first page holds every
            // entity, and a page below 1 becomes 1. When args.Paging is null these values live on
            // a local Paging, so TotalCount does not reach the caller.
            paging.PageSize = paging.PageSize <= 0 ? int.MaxValue / 2 : paging.PageSize; // infinty on pagesize == 0
            paging.Page = paging.Page <= 0 ? 1 : paging.Page;
            paging.TotalCount = buffered.Count; // needed for callee

            // Skips the earlier pages: page 3 with size 10 skips 20 and takes up to 10.
            result = buffered.Skip((int)paging.PageSize * ((int)paging.Page - 1)).Take((int)paging.PageSize);

            if (args.Paging != null)
            {
                // A full page counts as probably having more, so 20 entities with size 10 on page
                // 2 report true even though nothing follows.
                args.Paging.HasProbablyMorePages = result.Count() >= paging.PageSize;
            }

            // The stored result is a lazy Skip/Take over the sorted list, evaluated each time it
            // is enumerated.
            args.SearchResult = result;
            return args.SearchResult;
        }

        /// <summary>
        /// Same as the culture overload below with no culture.
        /// </summary>
        public static TEntity FindEntity<TEntity>(this IStorage storage, string attributeTypeString, object attributeValue, PermissionType permissionType, params string[] typeStrings)
            where TEntity : IEntity
        {
            return storage.FindEntity<TEntity>(attributeTypeString, attributeValue, null, permissionType, typeStrings);
        }

        /// <summary>
        /// Single-attribute equality lookup through the view query with no ordering and no limit;
        /// returns the first hit of type TEntity, or default when there is none.
        /// </summary>
        public static TEntity FindEntity<TEntity>(this IStorage storage, string attributeTypeString, object attributeValue, CultureInfo culture, PermissionType permissionType, params string[] typeStrings)
            where TEntity : IEntity
        {
            return storage.FindEntities(Enumerable.Empty<OrderByAttribute>(), -1, typeof(TEntity).YieldThis(), typeStrings, new ViewAttributeFilter(attributeTypeString, attributeValue, ViewAttributeFilter.ViewAttributeFilterOperator.Equals), culture, permissionType: permissionType).OfType<TEntity>().FirstOrDefault();
        }

        /// <summary>
        /// Lookup with an arbitrary view filter; uses the view query's default OpenElement
        /// permission type.
        /// </summary>
        public static TEntity FindEntity<TEntity>(this IStorage storage, ViewFilter attributeFilter, params string[] typeStrings)
            where TEntity : IEntity
        {
            return storage.FindEntities(Enumerable.Empty<OrderByAttribute>(), -1, typeof(TEntity).YieldThis(), typeStrings, attributeFilter).OfType<TEntity>().FirstOrDefault();
        }

        /// <summary>
        /// Returns null for a null storage; otherwise the first type-string match that passes the
        /// predicate, without any permission restriction.
        /// </summary>
        public static IEntity FindFirstEntity(this IStorage storage, IList<string> types, Predicate<IEntity> filter = null)
        {
            if (storage == null)
            {
                return null;
            }

            return storage.FindEntities(types, filter, LastVersionStrategy.DetectFromRole, PermissionType.None).FirstOrDefault();
        }

        /// <summary>
        /// Looks up entities matching both the mapping's entity type and its type string, without a
        /// permission restriction. A null mapping or failed Execute gives an empty sequence; a
        /// successful Execute returns SearchResult as is.
        /// </summary>
        public static IEnumerable<IEntity> FindMappedEntities(this IStorage storage, ElementMapping mapping)
        {
            if (storage == null)
            {
                throw new ParameterException("storage", "FindMappedEntities");
            }

            if (mapping != null)
            {
                var query = new EntityQuery(new[] { mapping.EntityType }, null, new[] { mapping.EntityTypeString }, null, null, null, null, null, LastVersionStrategy.DetectFromRole, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, null, PermissionType.None)
                {
                    EntityTypeFilterMode = SearchArgsFilterMode.Include,
                    TypeStringFilterMode = SearchArgsFilterMode.Include
                };

                if (storage.Execute(query))
                {
                    return query.SearchResult;
                }
            }

            return Enumerable.Empty<IEntity>();
        }

        /// <summary>
        /// Collects IDs from every matching feature item: each ID attribute value is split on
        /// spaces with empty parts dropped, and the HashSet merges duplicates, so "a b  c" and "b"
        /// give {a, b, c}.
        /// </summary>
        public static HashSet<string> GetActivatedFeatureIds(this IStorage storage)
        {
            return storage.FindEntities<IItem>("OTX_FEATURE_FLAG", new[] { "ATX_FEATURE_ACTIVATION" }, CultureInfo.InvariantCulture, "AVTX_FEATURE_ACTIVATION_ACTIVATED").SelectMany(f => f.GetAttributeValue<string>("ATX_FEATURE_ID", string.Empty, null).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToHashSet();
        }

        /// <summary>
        /// All entities of the IDiagram interface type, with only the entity type mode Include;
        /// null for a null storage.
        /// </summary>
        public static IEnumerable<IEntity> GetAllDiagrams(this IStorage storage)
        {
            if (storage == null)
            {
                return null;
            }

            var query = new EntityQuery(typeof(IDiagram).YieldThis(), null, null, null, null, null, null, null, LastVersionStrategy.DetectFromRole, SearchArgsFilterMode.Include, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, null, PermissionType.None);
            storage.Execute(query);
            return query.SearchResult;
        }

        /// <summary>
        /// Every mode is Ignore, so nothing is filtered. Unlike its sibling helpers this one throws
        /// for a null storage instead of returning null.
        /// </summary>
        public static IEnumerable<IEntity> GetAllEntities(this IStorage storage)
        {
            if (storage == null)
            {
                throw new ParameterException("storage", "GetAllEntities");
            }

            var query = new EntityQuery(null, null, null, null, null, null, null, null, LastVersionStrategy.DetectFromRole, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, null, PermissionType.None);
            storage.Execute(query);
            return query.SearchResult;
        }

        public static IEnumerable<IEntity> GetAllFolder(this IStorage storage)
        {
            if (storage == null)
            {
                return null;
            }

            var query = new EntityQuery(typeof(IFolder).YieldThis(), null, null, null, null, null, null, null, LastVersionStrategy.DetectFromRole, SearchArgsFilterMode.Include, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, null, PermissionType.None);
            storage.Execute(query);
            return query.SearchResult;
        }

        /// <summary>
        /// Two queries, one for OBJ items and one for element and version containers; Union merges
        /// them and removes entities that appear in both.
        /// </summary>
        public static IEnumerable<IEntity> GetAllObjectItems(this IStorage storage)
        {
            if (storage == null)
            {
                return null;
            }

            var filterSimple = new EntityQuery(typeof(IItem).YieldThis(), ItemKind.OBJ.YieldThis(), null, null, null, null, null, null, LastVersionStrategy.DetectFromRole, SearchArgsFilterMode.Include, SearchArgsFilterMode.Include, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, null, PermissionType.None);
            storage.Execute(filterSimple);

            var filterContainer = new EntityQuery(typeof(IItem).YieldThis(), new[] { ItemKind.ElementContainer, ItemKind.VersionContainer }, null, null, null, null, null, null, LastVersionStrategy.DetectFromRole, SearchArgsFilterMode.Include, SearchArgsFilterMode.Include, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, null, PermissionType.None);
            storage.Execute(filterContainer);

            return
                filterSimple.SearchResult.Union(filterContainer.SearchResult);
        }

        /// <summary>
        /// All IShape entities; null for a null storage.
        /// </summary>
        public static IEnumerable<IEntity> GetAllShapes(this IStorage storage)
        {
            if (storage == null)
            {
                return null;
            }

            var query = new EntityQuery(typeof(IShape).YieldThis(), null, null, null, null, null, null, null, LastVersionStrategy.DetectFromRole, SearchArgsFilterMode.Include, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, null, PermissionType.None);
            storage.Execute(query);
            return query.SearchResult;
        }

        /// <summary>
        /// Keeps only results that are IUserGroup; a null SearchResult gives null.
        /// </summary>
        public static IEnumerable<IUserGroup> GetAllUserGroups(this IStorage storage)
        {
            if (storage == null)
            {
                return null;
            }

            var query = new EntityQuery(typeof(IUserGroup).YieldThis(), null, null, null, null, null, null, null, LastVersionStrategy.DetectFromRole, SearchArgsFilterMode.Include, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, null, PermissionType.None);
            storage.Execute(query);
            return query.SearchResult?.Select(e => e as IUserGroup).ExcludeNullValues();
        }

        /// <summary>
        /// All IUser entities in a view query sorted by the AT_ID attribute; results that are not
        /// IUser are dropped.
        /// </summary>
        public static IEnumerable<IUser> GetAllUsers(this IStorage storage)
        {
            if (storage == null)
            {
                return null;
            }

            var query = new EntityViewQuery(new[] { new OrderByAttribute("AT_ID", true, AttributeDataType.SingleLineText, true) }, null, typeof(IUser).YieldThis(), null, null, null, null, null, LastVersionStrategy.DetectFromRole, PermissionType.None);
            storage.Execute(query);
            return query.SearchResult?.Select(e => e as IUser).ExcludeNullValues();
        }

        /// <summary>
        /// Builds a predicate equivalent to the type and attribute checks of the in-memory view
        /// evaluation. Containers mixed with other item kinds always throw here, the container
        /// redirect reads only the version attribute and needs a non-null ContextToken, and
        /// non-item entities fail a non-empty item kind filter.
        /// </summary>
        public static Predicate<IEntity> GetFindEntitiesFilter(this IViewArgs viewArgs, bool compile)
        {
            Func<IEntity, IEntity> getAttributeConditionEntity = e => e;

            bool isContainerSearch = viewArgs.ItemKindFilter.IsNotEmpty() && viewArgs.ItemKindFilter.Any(ik => ik == ItemKind.ElementContainer || ik == ItemKind.VersionContainer);
            if (isContainerSearch)
            {
                if (viewArgs.ItemKindFilter.Any(ik => ik != ItemKind.ElementContainer && ik != ItemKind.VersionContainer))
                {
                    throw new InvalidOperationException("FindEntities can not handle VearchArgs with mixing container and other item kinds.");
                }
            }

            // Prepare processing results for release cycle normalized result collection
            if (isContainerSearch)
            {
                var versionAttribute = StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(viewArgs.ContextToken.Role, viewArgs.LastVersionStrategy);
                getAttributeConditionEntity = e =>
                {
                    var releaseCycleHeadAttribute = e.GetAttributeValue<string>(versionAttribute, CultureInfo.InvariantCulture);
                    return StorageUtility.LoadByOriginKey<IEntity>(e.Storage, releaseCycleHeadAttribute);
                };
            }

            var entityTypes = new HashSet<Type>(viewArgs.EntityTypeFilter);
            var typeStrings = new HashSet<string>(viewArgs.TypeStringFilter);
            var itemKinds = new HashSet<ItemKind>(viewArgs.ItemKindFilter);

            // With compile the filter tree is compiled once and reused for every call of the
            // predicate; without it, each call walks the tree through EvaluateViewFilter. A null
            // AttributeFilter makes both variants accept every entity that passes the type checks.
            if (compile)
            {
                var expression = GetViewFilterExpression(viewArgs.Culture, getAttributeConditionEntity, viewArgs.AttributeFilter);
                var compiledExpression = expression.Compile();

                return e => (entityTypes.IsEmpty() || entityTypes.Contains(e.GetEntityType()))
                            && (typeStrings.IsEmpty() || typeStrings.Contains(e?.Type))
                            && (itemKinds.IsEmpty() || (e is IItem item && itemKinds.Contains(item.Kind)))
                             && compiledExpression.Invoke(e);
            }

            return e => (entityTypes.IsEmpty() || entityTypes.Contains(e.GetEntityType()))
                        && (typeStrings.IsEmpty() || typeStrings.Contains(e?.Type))
                         && (itemKinds.IsEmpty() || (e is IItem item && itemKinds.Contains(item.Kind)))
                        && EvaluateViewFilter(e, viewArgs.Culture, getAttributeConditionEntity, viewArgs.AttributeFilter);
        }

        /// <summary>
        /// A null, empty or whitespace filter string gives null, meaning no filter; anything else
        /// is parsed with the token.
        /// </summary>
        public static ViewFilter GetViewFilter(this ContextToken token, string filter)
        {
            if (System.String.IsNullOrWhiteSpace(filter))
            {
                return null;
            }

            return FilterParsingUtility.GetViewFilter(filter, token);
        }

        /// <summary>
        /// True only when all six filter modes are Ignore; the filter lists and pattern are not
        /// looked at.
        /// </summary>
        public static bool IsEmpty(this ISearchArgs searchArgs)
        {
            var isEmpty = searchArgs.AttributeTypeStringFilterMode == SearchArgsFilterMode.Ignore;
            isEmpty &= searchArgs.CultureFilterMode == SearchArgsFilterMode.Ignore;
            isEmpty &= searchArgs.EntityTypeFilterMode == SearchArgsFilterMode.Ignore;
            isEmpty &= searchArgs.ItemKindFilterMode == SearchArgsFilterMode.Ignore;
            isEmpty &= searchArgs.SearchPatternMode == SearchArgsFilterMode.Ignore;
            isEmpty &= searchArgs.TypeStringFilterMode == SearchArgsFilterMode.Ignore;
            return isEmpty;
        }

        /// <summary>
        /// False both when the probe command fails and when TCommand is not among the supported
        /// types.
        /// </summary>
        public static bool SupportsCommand<TCommand>(this IStorage storage)
        {
            var querySupport = new EntityQuerySupport();
            return storage.Execute(querySupport) && querySupport.SupportedCommandTypes.Contains(typeof(TCommand));
        }

        public static CustomSearchArgsBuilder UseCustomSearchArgs(this IStorage storage)
        {
            return new CustomSearchArgsBuilder(storage);
        }

        public static FindArgsBuilder UseFindArgs(this IStorage storage)
        {
            return new FindArgsBuilder(storage);
        }

        public static ViewArgsBuilder UseViewArgs(this IStorage storage)
        {
            return new ViewArgsBuilder(storage);
        }

        /// <summary>
        /// Removes entities from preResult according to mode; Ignore or any other value removes
        /// nothing. Include runs as Exclude with the condition negated: a type string Include of
        /// {"A"} negates to "type is not A", so an entity of type "B" is removed. An entity whose
        /// condition entity is null is kept in both modes, because the null test comes before the
        /// condition.
        /// </summary>
        private static void CollectIncludesAndExcludes(IEnumerable<IEntity> filteredEntities, IDictionary<IPrimaryKey, IEntity> preResult, SearchArgsFilterMode mode, Func<IEntity, IEntity> getConditionRelevantEntity, Func<IEntity, bool> condition)
        {
            switch (mode)
            {
                // Includes interpreated negatively (then a not existing entities will be used for filter)
                case SearchArgsFilterMode.Include:
                    CollectIncludesAndExcludes(filteredEntities, preResult, SearchArgsFilterMode.Exclude, getConditionRelevantEntity, e => !condition(e));
                    break;

                // Excludes are interpreted negativly (exclude -> then the conditio ran fails)
                case SearchArgsFilterMode.Exclude:

                    // Exclude all elements from base query that were pre filtered and match the exclude condition
                    foreach (var entity in filteredEntities)
                    {
                        // Entities already removed by an earlier pass are skipped, which avoids
                        // needless condition work such as loading condition entities.
                        if (preResult.ContainsKey(entity.PrimaryKey))
                        {
                            var conditionEntity = getConditionRelevantEntity(entity);
                            if (conditionEntity != null && condition(conditionEntity))
                            {
                                preResult.Remove(entity.PrimaryKey);
                            }
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// The three evaluators resolve the condition entity and pass it with the culture to the
        /// leaf filter's IsMatch.
        /// </summary>
        private static bool EvaluateAttribute(CultureInfo culture, Func<IEntity, IEntity> getRelevantEntity, IEntity entity, ViewAttributeFilter attributeFilter)
        {
            return attributeFilter.IsMatch(getRelevantEntity(entity), culture);
        }

        private static bool EvaluateKeywords(CultureInfo culture, Func<IEntity, IEntity> getRelevantEntity, IEntity entity, ViewAttributeKeywordFilter keywordFilter)
        {
            return keywordFilter.IsMatch(getRelevantEntity(entity), culture);
        }

        private static bool EvaluateType(CultureInfo culture, Func<IEntity, IEntity> getRelevantEntity, IEntity entity, ViewTypeFilter typeFilter)
        {
            return typeFilter.IsMatch(getRelevantEntity(entity), culture);
        }

        /// <summary>
        /// Turns a filter tree into one expression: And and Or children are folded left to right
        /// with the And and Or combinators, leaves become lambdas calling the evaluators, and any
        /// other filter, including null, becomes an always-true lambda. An And or Or with no
        /// children returns null.
        /// </summary>
        private static Expression<Func<IEntity, bool>> GetViewFilterExpression(CultureInfo culture, Func<IEntity, IEntity> getRelevantEntity, ViewFilter filter)
        {
            if (filter is And andFilter)
            {
                Expression<Func<IEntity, bool>> resultExpression = null;

                foreach (var localFilter in andFilter.Filters)
                {
                    if (resultExpression == null)
                    {
                        resultExpression = GetViewFilterExpression(culture, getRelevantEntity, localFilter);
                    }
                    else
                    {
                        resultExpression = resultExpression.And(GetViewFilterExpression(culture, getRelevantEntity, localFilter));
                    }
                }

                return resultExpression;
            }

            if (filter is Or orFilter)
            {
                Expression<Func<IEntity, bool>> resultExpression = null;

                foreach (var localFilter in orFilter.Filters)
                {
                    if (resultExpression == null)
                    {
                        resultExpression = GetViewFilterExpression(culture, getRelevantEntity, localFilter);
                    }
                    else
                    {
                        resultExpression = resultExpression.Or(GetViewFilterExpression(culture, getRelevantEntity, localFilter));
                    }
                }

                return resultExpression;
            }

            if (filter is ViewAttributeFilter attributeFilter)
            {
                return entity => EvaluateAttribute(culture, getRelevantEntity, entity, attributeFilter);
            }

            if (filter is ViewAttributeKeywordFilter keywordFilter)
            {
                return entity => EvaluateKeywords(culture, getRelevantEntity, entity, keywordFilter);
            }

            if (filter is ViewTypeFilter typeFilter)
            {
                return entity => EvaluateType(culture, getRelevantEntity, entity, typeFilter);
            }

            return _ => true;
        }

        /// <summary>
        /// Recursive counterpart of GetViewFilterExpression with short-circuiting: And stops at the
        /// first false child and Or at the first true one. An And with no children is true, an Or
        /// with no children is false, and any other filter, including null, is true.
        /// </summary>
        internal static bool EvaluateViewFilter(IEntity entity, CultureInfo culture, Func<IEntity, IEntity> getRelevantEntity, ViewFilter filter)
        {
            if (filter is And andFilter)
            {
                foreach (var localFilter in andFilter.Filters)
                {
                    if (!EvaluateViewFilter(entity, culture, getRelevantEntity, localFilter))
                    {
                        return false;
                    }
                }

                return true;
            }

            if (filter is Or orFilter)
            {
                foreach (var localFilter in orFilter.Filters)
                {
                    if (EvaluateViewFilter(entity, culture, getRelevantEntity, localFilter))
                    {
                        return true;
                    }
                }

                return false;
            }

            if (filter is ViewAttributeFilter attributeFilter)
            {
                return EvaluateAttribute(culture, getRelevantEntity, entity, attributeFilter);
            }

            if (filter is ViewAttributeKeywordFilter keywordFilter)
            {
                return EvaluateKeywords(culture, getRelevantEntity, entity, keywordFilter);
            }

            if (filter is ViewTypeFilter typeFilter)
            {
                return EvaluateType(culture, getRelevantEntity, entity, typeFilter);
            }

            return true;
        }
    }
}
