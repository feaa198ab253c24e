/*
 * Builds the facet view's per-item value accessors, turns the view's configured filters into
 * predicate expressions or storage view filters, and reads entities from storage for the view.
 * CreateGroups walks the content definition's ordered groups and wraps each item through
 * CreateFacetViewProperty, which picks typed or key-based getters, setters and empty checks. Child
 * reads go through GetChildEntities, which fetches one hierarchy level, swaps each child for its
 * last version and then runs Filter. Filter applies the view's ordering, the filters from
 * GetAttributeFilters and the view's required permission. The members share FacetView, Context,
 * ContentDefinition and the _systemFilters and _defaultFilter fields.
 */
#pragma warning disable 1591

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Linq.Expressions;
    using Exceptions;
    using Framework.BusinessObjects;
    using Framework.Storage;
    using FrameworkServices.Configuration;
    using FrameworkServices.Configuration.Rules;
    using FrameworkServices.Utilities;
    using Method;
    using Evvitor.Base.Framework.Services.ContextService;
    using Storage;
    using Attribute = FrameworkServices.Configuration.Attribute;

    #endregion
    /// <summary>
    /// Base implementation of <see cref="IFacetViewDataSource"/>.
    /// </summary>
    public abstract partial class FacetViewDataSourceBase : IFacetViewDataSource
    {
        /// <summary>
        /// Returns if the both type strings represent the same element type.
        /// </summary>
        protected bool CompareElementTypesByTypeString(string typeString, string otherTypeString)
        {
            // Both type strings are required; a blank one is treated as a caller error and throws
            // instead of yielding false.
            if (string.IsNullOrWhiteSpace(typeString))
            {
                throw new ParameterException("typeString", "CompareElementTypesByTypeString");
            }
            if (string.IsNullOrWhiteSpace(otherTypeString))
            {
                throw new ParameterException("otherTypeString", "CompareElementTypesByTypeString");
            }

            // Each string is looked up in the facet type's element-type map, and the && chain
            // stops at the first miss. If either string is unregistered the result is false, so
            // two identical but unknown strings do not compare as equal.
            return Facet.Type.ElementTypesByTypeString.TryGetValue(typeString, out var elementType)
                   && Facet.Type.ElementTypesByTypeString.TryGetValue(otherTypeString, out var otherElementType)
                   && elementType.Equals(otherElementType);
        }

        /// <summary>
        /// See <see cref="IFacetViewDataSource.CopyInternal"/>.
        /// </summary>
        protected virtual ProxyBase CopyInternal(ContextToken token,
                                                 ProxyBase proxy,
                                                 ProxyBase newParentProxy)
        {
            // Ignored, should be implemented by derived classes
            return null;
        }

        /// <summary>
        /// Creates an instance of <see cref="FacetViewProperty"/> based on the delivered <see cref="Attribute"/>.
        /// </summary>
        protected virtual FacetViewProperty CreateFacetViewProperty(GroupItem item, GroupDefinition group)
        {
            // Every branch below assigns the getter. Setter and empty check stay null unless a
            // branch supplies them, so related contexts, actions and custom data produce read-only
            // properties, and custom data also gets no empty check.
            Func<ProxyBase, ContextToken, object> getter;
            Action<ProxyBase, ContextToken, object> setter = null;
            Func<ProxyBase, ContextToken, bool> emptyCheck = null;

            if (item is RelatedContextBase relatedContext)
            {
                getter = GetAttributeValueGetter(relatedContext);
                // A related context counts as empty when the proxy is invalid or when the related
                // context reports no value for this token and proxy.
                emptyCheck = (p, t) => !p.IsValid || relatedContext.IsEmpty(t, p);
            }
            else if (item is ActionDefinition actionDefinition)
            {
                getter = GetAttributeValueGetter(actionDefinition);
                // Actions carry no value of their own, so only an invalid proxy makes them empty.
                emptyCheck = (p, t) => !p.IsValid;
            }
            else if (item is CustomData customData)
            {
                getter = GetAttributeValueGetter(customData);
            }
            else if (item is Attribute attribute
                     && MethodHelper.TryGetAttributeType(Context.Method, item.Key, out var attributeType))
            {
                // Only an attribute whose type the current method resolves gets the typed getter,
                // setter and empty check. An Attribute whose key the method does not know falls
                // through to the key-based accessors below.
                getter = GetAttributeValueGetter(attribute, attributeType);
                setter = GetAttributeValueSetter(attribute, attributeType);
                emptyCheck = GetAttributeIsEmptyCheck(attribute, attributeType);
            }
            else
            {
                // Fallback for any other item kind and for unresolved attributes: the raw value is
                // read and written by key, and there is no empty check.
                getter = (p, t) => p.GetAttributeValue(item.Key);
                setter = (p, t, v) => p.SetAttributeValue(item.Key, v);
            }

            return new FacetViewProperty(item, getter, setter, emptyCheck, group);
        }

        /// <summary>
        /// Used to create expressions for the Where method
        /// Based on filters defined in FacetView element
        /// </summary>
        protected virtual Expression<Func<ContextToken, ProxyBase, bool>> CreateFilters()
        {
            // Starts as null so the first configured filter becomes the whole expression. With no
            // configured filters the method returns null, which callers must treat as no
            // filtering.
            Expression<Func<ContextToken, ProxyBase, bool>> filters = null;

            foreach (var setting in FacetView.Filters)
            {
                // propertyName, filter and setting are scoped to one iteration, so each lambda
                // captures the values of its own filter setting.
                var propertyName = setting.Name;

                // A setting with a null value, or a value that is not a key of _systemFilters,
                // uses the default filter. Either way the filter delegate receives the property
                // name and the whole setting.
                if (setting.Value == null || !_systemFilters.TryGetValue(setting.Value, out var filter))
                {
                    filter = _defaultFilter;
                }

                // Each new filter is folded into the accumulated expression with the view's
                // aggregation. With three settings A, B and C under And, the result is And(And(A,
                // B), C); under Or it is Or(Or(A, B), C).
                switch (FacetView.FilterAggregation)
                {
                    case FilterAggregation.And:
                        filters = filters == null
                                      ? (Expression<Func<ContextToken, ProxyBase, bool>>)((t, e) => filter(t,
                                                                                                             e,
                                                                                                             propertyName,
                                                                                                             setting))
                                      : DynamicExpressionBuilder.And(filters,
                                                                     (Expression<Func<ContextToken,
                                                                         ProxyBase,
                                                                         bool>>)((t, e) => filter(t,
                                                                                                  e,
                                                                                                  propertyName,
                                                                                                  setting)));

                        break;
                    case FilterAggregation.Or:
                        filters = filters == null
                                      ? (Expression<Func<ContextToken, ProxyBase, bool>>)((t, e) => filter(t,
                                                                                                             e,
                                                                                                             propertyName,
                                                                                                             setting))
                                      : DynamicExpressionBuilder.Or(filters,
                                                                    (Expression<Func<ContextToken,
                                                                        ProxyBase,
                                                                        bool>>)((t, e) => filter(t,
                                                                                                 e,
                                                                                                 propertyName,
                                                                                                 setting)));
                        break;
                }
            }

            return filters;
        }

        /// <summary>
        /// See <see cref="IFacetViewDataSource.GetGroups"/>.
        /// </summary>
        protected virtual IEnumerable<FacetViewGroup> CreateGroups()
        {
            // The query is materialized into a List, so the groups are built once when this method
            // runs. Any item for which CreateFacetViewProperty returns null is dropped by
            // ExcludeNullValues.
            return new List<FacetViewGroup>(from g in (ContentDefinition?.OrderedGroups).CheckNull()
                                            select new
                                                   {
                                                           // The full group definition is always fetched from
                                                           // Groups by the entry's key. When the ordered entry
                                                           // is itself a GroupDefinition, no group reference is
                                                           // kept. Any other entry type is kept as GroupRef
                                                           // alongside the resolved definition.
                                                           Group = ContentDefinition.Groups[g.Key],
                                                           GroupRef = g is GroupDefinition ? null : g
                    } into g
                                            select new FacetViewGroup(g.Group.OrderedItems.Select(i => CreateFacetViewProperty(i,
                                                                                                                               g.Group))
                                                                       .ExcludeNullValues(),
                                                                      g.Group,
                                                                      g.GroupRef));
        }

        protected ProxyBase Filter(ProxyBase proxy, ContextToken token)
        {
            // Wraps the single proxy in a one-element sequence and returns the first element that
            // survives filtering, or null when the proxy is filtered out.
            return Filter(proxy.YieldThis(), token, null, false).FirstOrDefault();
        }

        /// <summary>
        /// Filters the respective elements.
        /// </summary>
        protected IEnumerable<IEntity> Filter(IEnumerable<IEntity> entities, ContextToken token, ViewFilter filter = null, Paging paging = null)
        {
            // The query uses the token's view ordering and the optional paging. Its attribute
            // filter is the caller's filter combined with the view's configured filters by
            // GetAttributeFilters. It also uses the data culture from ExternalServices and the
            // permission the facet view requires.
            return entities.FindEntities(new EntityViewQuery(token.FacetView.OrderBy,
                                                             paging: paging,
                                                             contextToken: token,
                                                             attributeFilter: GetAttributeFilters(token, filter),
                                                             culture: ExternalServices.GetDataCulture(), 
                                                             permissionType: FacetView.NeededAccessPermission));
        }

        /// <summary>
        /// Logic to retrieve persisted entities based on filter criteria
        /// </summary>
        /// <param name="token">The <see cref="Facet"/> and <see cref="FacetView"/> are retrieved from token.</param>
        /// <param name="entityTypeFilter"> Filters entity by types. E.g. only display the given <see cref="Element"/>. It overrides the default behaviour. </param>
        /// <param name="typeStringFilter"> Filters entity by types. E.g. only display the given <see cref="Element"/>. It overrides the default behaviour, but must not be used together with <paramref name="entityTypeFilter"/>.</param>
        /// <param name="attributeFilter">  If set, the attributes of the view filter are used, otherwise this argument. </param>
        /// <param name="permissionType"> Only elements are returned that the permission type (e.g. <see cref="PermissionType.EditElement"/>) is granted for </param>
        protected IEnumerable<IEntity> FindEntities(ContextToken token,
                                                    IEnumerable<OrderByAttribute> orderByTypes,
                                                    IEnumerable<Type> entityTypeFilter = null,
                                                    IEnumerable<string> typeStringFilter = null,
                                                    ViewFilter attributeFilter = null,
                                                    CultureInfo culture = null,
                                                    Paging paging = null,
                                                    int limit = -1,
                                                    IEnumerable<ItemKind> itemKindFilter = null,
                                                    LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole,
                                                    PermissionType permissionType = PermissionType.OpenElement)
        {
            // Each argument is passed to its matching builder step on the context storage's find
            // arguments, and Execute runs the query. The default permission is OpenElement, and
            // lastVersionStrategy defaults to detection from the role.
            return token.Context.Storage
                        .UseFindArgs()
                        .OrderBy(orderByTypes)
                        .WithPaging(paging)
                        .WithLimit(limit)
                        .WithTypeStrings(typeStringFilter)
                        .AppendEntityTypes(entityTypeFilter)
                        .Filter(attributeFilter)
                        .WithCulture(culture)
                        .WithItemKinds(itemKindFilter)
                        .WithLastVersionStrategy(lastVersionStrategy)
                        .WithPermissionType(permissionType)
                        .WithContextToken(token)
                        .Execute();
        }

        protected virtual ViewFilter GetAttributeFilters(ContextToken token, ViewFilter filter)
        {
            // View filters are added only when the token's facet view defines any. Otherwise the
            // caller's filter passes through unchanged, apart from personalization.
            var hasFilters = token.FacetView.Filters.IsNotEmpty();

            var filter1 = filter;

            if (hasFilters)
            {
                // Each configured filter setting becomes one ViewFilter, and all of them are
                // combined with the view's FilterAggregation into a single ViewAggregation.
                var viewAggregation = new ViewAggregation(token.FacetView.Filters.Select(f =>
                                                                                         {
                                                                                             // For selection-value attributes, the setting's
                                                                                             // values are read as strings and OR-ed as equality
                                                                                             // filters, so matching any selected value is enough.
                                                                                             // For example, values "a" and "b" give Or(Name =
                                                                                             // "a", Name = "b").
                                                                                             if (MethodHelper.TryGetAttributeType(Context.Method,
                                                                                                      f.Name,
                                                                                                      out var at) &&
                                                                                                 at.DataType == AttributeDataType.SelectionValue)
                                                                                             {
                                                                                                 return (ViewFilter)new Or(f.GetValues<string>().Select(s =>
                                                                                                     new ViewAttributeFilter(f.Name,
                                                                                                      s,
                                                                                                      ViewAttributeFilter.ViewAttributeFilterOperator.Equals)));
                                                                                             }

                                                                                             object filterValue;
                                                                                             // Blank values and values that are not system filter
                                                                                             // keys are deserialized to the attribute's storage
                                                                                             // data type, so equality compares typed values
                                                                                             // rather than text. A value that names a system
                                                                                             // filter is passed on as the raw string.
                                                                                             if (string.IsNullOrWhiteSpace(f.Value) || !_systemFilters.ContainsKey(f.Value))
                                                                                             {
                                                                                                 var type = token.Context.Storage.GetStorageDataType(f.Name);
                                                                                                 filterValue = ExternalServices.Serializer.Deserialize(f.Value, type);

                                                                                             }
                                                                                             else
                                                                                             {
                                                                                                 filterValue = f.Value;
                                                                                             }

                                                                                             return new ViewAttributeFilter(f.Name,
                                                                                                 filterValue,
                                                                                                 ViewAttributeFilter.ViewAttributeFilterOperator.Equals);
                                                                                         }),
                                                         token.FacetView.FilterAggregation);

                // A caller-supplied filter is AND-ed with the view aggregation, so the view's own
                // filters can only narrow what the caller asked for.
                filter1 = filter1 == null
                              ? viewAggregation
                              : new And(filter1, viewAggregation);
            }

            // If ViewFilter contains uservalue, e.g.: AuthorId equals Guid_of_user
            if (token.FacetView.ShowPersonalProxies)
            {
                // For personal views the combined filter, which may still be null, is handed to
                // the token to add the user-specific condition.
                return token.GetPersonalizedFilter(filter1);
            }

            // Returns the caller's filter, the view aggregation, or both AND-ed together; this is
            // null when neither exists.
            return filter1;
        }

        /// <summary>
        /// Returns a function that handles the retrieval of an attribute value belonging to <paramref name="item"/>.
        /// </summary>
        /// <param name="item">The <see cref="GroupItem"/> the returned delegate is working on..</param>
        /// <param name="group">The group the <paramref name="item"/> belongs to. </param>
        protected Func<ProxyBase, ContextToken, object> GetAttributeValueGetter(GroupItem item, GroupDefinition group)
        {
            // A null item or a null group yields a null getter instead of throwing.
            if (item == null)
            {
                return null;
            }

            if (group == null)
            {
                return null;
            }

            // The dispatch order matches CreateFacetViewProperty, so both produce the same getter
            // for a given item, but this method returns only the getter.
            if (item is RelatedContextBase relatedContext)
            {
                return GetAttributeValueGetter(relatedContext);
            }

            if (item is ActionDefinition actionDefinition)
            {
                return GetAttributeValueGetter(actionDefinition);
            }

            if (item is CustomData customData)
            {
                return GetAttributeValueGetter(customData);
            }

            if (item is Attribute attribute && MethodHelper.TryGetAttributeType(Context.Method, item.Key, out var attributeType))
            {
                return GetAttributeValueGetter(attribute, attributeType);
            }

            // Key-based fallback for other item kinds and for attributes whose type the current
            // method does not resolve.
            return (p, t) => p.GetAttributeValue(item.Key);
        }

        /// <summary>
        /// Gets the identifier for the primary entity, which is the author, of the <paramref name="proxy"/>.
        /// </summary>
        /// <param name="token">The context token containing the context whose configured default author should be returned.</param>
        /// <param name="proxy">The proxy whose author should be returned.</param>
        /// <returns>The author id in the form of the origin key of the author.</returns>
        protected virtual string GetAuthorId(ContextToken token, ProxyBase proxy)
        {
            // A missing token or proxy yields null rather than an exception.
            if (token == null)
            {
                return null;
            }

            if (proxy == null)
            {
                return null;
            }

            // The author is the origin key of the entity linked to the proxy's primary entity
            // under the fixed author relation key.
            return RelatedEntitiesContext.GetOriginKey(proxy.PrimaryEntity, "ATX_AUTHOR", null);
        }

        /// <summary>
        /// Returns the child entities of the element represented by <paramref name="proxy"/>.
        /// </summary>
        /// <param name="token">The context token containing the facet.</param>
        /// <param name="proxy">The proxy element whose child entities should be returned.</param>
        /// <returns>The child entities.</returns>
        protected virtual IEnumerable<IEntity> GetChildEntities(ContextToken token, ProxyBase proxy, Paging paging = null, ViewFilter filter = null)
        {
            // When the release behaviour finds a container for the primary entity, children are
            // read from that container instead of from one version. If there is no container, the
            // primary entity itself is used.
            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            var element = releaseBehaviour.GetElementContainer(proxy.PrimaryEntity) ?? proxy.PrimaryEntity;

            // Only direct children are read, at depth 1, along the view's hierarchy. Each child is
            // replaced by its last version for the token. A container with no last version is
            // dropped, while a non-container without one is kept as it is.
            var children = token.Context.Storage
                                .GetChildEntities(element, GetHierarchyName(token), 1)
                                .Select(e => releaseBehaviour.GetLastVersionEntity(e, token) ?? (releaseBehaviour.IsContainer(e) ? null : e))
                                .ExcludeNullValues();

            // The children pass through the view's ordering, attribute filters and required
            // permission, so hidden or unpermitted children are not returned, and are then paged.
            return Filter(children, token, filter, paging);
        }

        /// <summary>
        /// Returns the child entities of <paramref name="proxy"/>, including all decendants.
        /// </summary>
        /// <param name="token">The ContextToken is used to retrieve the Storage and the FacetView from the Context.</param>
        /// <param name="includeRoot">If true will explicitly include Root Entitiy, else only traverses child entities.</param>
        protected IEnumerable<IEntity> GetChildEntitiesRecursive(ContextToken token, ProxyBase proxy, bool includeRoot = true,
            Paging paging = null)
        {
            // This is an iterator, so the token is validated only when enumeration starts, not
            // when the method is called.
            ValidateToken(token, false, false);

            // Paging is passed to every level's child query separately. A page size of 10
            // therefore limits each node to 10 children; it does not limit the total number of
            // descendants.
            foreach (var child in GetChildEntities(token, proxy, paging))
            {
                // Each child is turned back into a proxy by its origin key so the recursion can
                // continue. A child with no proxy is skipped together with its whole subtree.
                var proxyChild = GetProxy(token, child.OriginKey);
                if (proxyChild == null)
                {
                    continue;
                }

                // Recursive calls keep includeRoot at true, so every descendant is yielded after
                // its own descendants, in post-order. The starting proxy's entity is yielded last,
                // and only when includeRoot is true.
                foreach (var e in GetChildEntitiesRecursive(token, proxyChild, paging: paging))
                {
                    yield return e;
                }
            }

            if (includeRoot)
            {
                yield return proxy.PrimaryEntity;
            }
        }

        /// <summary>
        /// Returns the child entities of a given element proxy paired with the relation type.
        /// </summary>
        protected IEnumerable<EntityWithRelation> GetChildEntitiesWithRelations(ContextToken token, ProxyBase proxy, Paging paging = null)
        {
            ValidateToken(token, false, false);

            if (proxy == null)
            {
                // Unlike GetChildEntities, a null proxy is rejected explicitly here. Because this
                // method is not an iterator, the check runs at call time.
                throw new ParameterException(nameof(proxy), nameof(GetChildEntitiesWithRelations));
            }

            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            var storage = token.Context.Storage;
            var hierarchyName = GetHierarchyName(token);

            // Relation types are walked in the facet type's configured order, and related entities
            // are mapped to their last versions with the same rule as GetChildEntities. Each
            // entity is paired with its relation type, so an entity reached through two relation
            // types appears twice.
            return from r in FacetView.FacetType.OrderedHierarchicalElementRelationTypes
                   from entity in GetRelatedEntities(token, proxy, releaseBehaviour, storage, hierarchyName, r).Select(er => er.Entity)
                                         .Select(e => releaseBehaviour.GetLastVersionEntity(e, token) ?? (releaseBehaviour.IsContainer(e) ? null : e))
                                         .ExcludeNullValues()
                   select new EntityWithRelation(entity, r);
        }

        /// <summary>
        /// Determines the content definition the data source has to use.
        /// </summary>
        /// <param name="viewDefinition">Returns the view definition containing the ContentDefinition.</param>
        protected virtual ContentDefinition GetContentDefinition(IContext context, Facet facet, FacetView facetView, out ViewDefinition viewDefinition)
        {
            // An explicitly configured view definition name takes precedence over the facet view
            // key. If no view definition matches, the out value is null and no content definition
            // is returned. Otherwise the content definition is chosen by the facet type's name.
            if (context.Views.ViewDefinitions.TryGetValue(_viewDefinitionName ?? facetView.Key, out viewDefinition))
            {
                return viewDefinition.FindContentDefinition(facet.Type.Name);
            }

            return null;
        }
    }
}

#pragma warning restore 1591
