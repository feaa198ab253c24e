/*
 * Serves a flat grid of report rows: with a parent proxy it returns that proxy's children,
 * otherwise it queries the facet view's top-level element types. GetProxiesInternal checks the
 * paging anchor and then calls GetEntities. GetEntities gets the storage type strings from
 * GetAdjustedContainerTypeStrings, narrows the paging anchor through SetPagingSelectedEntity, runs
 * FindEntities, and swaps each element container for its last version. The paging object is
 * changed in place before the query runs, so its SelectedEntity is cleared whenever it cannot be
 * placed in the result set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class ReportGridDataSource : GridDataSource
    {
        public ReportGridDataSource( Configuration.SettingsBase settings ) : base(settings)
        {
        }

        /// <summary>
        /// A hierarchical facet view that has structure nodes raises NotSupportedException unless a
        /// parent proxy is given, because children are returned before that check.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<ProxyBase> GetProxiesInternal
            (
                ContextToken                  token,
                ProxyBase                     proxy,
                Paging                        paging,
                System.Collections.Generic.IEnumerable<OrderByAttribute> sorting,
                ViewFilter                    filter,
                LastVersionStrategy           lastVersionStrategy = LastVersionStrategy.DetectFromRole
            )
        {
            ValidateToken(token);

            if ( paging != null )
            {
              IEntity pagingSelectedEntity = FindMappedEntity(token, paging.SelectedEntity);
              // The selected entity is first mapped and kept only if GetProxy resolves its origin
              // key through this data source, so paging never anchors on an entity the grid cannot
              // show.
              paging.SelectedEntity = pagingSelectedEntity != null && GetProxy(token, pagingSelectedEntity.OriginKey) != null ? pagingSelectedEntity : null;
            }

            if (proxy != null)
            {
                return GetChildEntities(token, proxy, paging).Select(entity => ProxyBase.Get(token.Context, entity));
            }

            if (IsHierarchical && FacetView.Structure != null && FacetView.Structure?.Nodes.Count > 0)
            {
                throw new NotSupportedException("Hierarchical facet view cannot be used with ReportGridDataSource");
            }

            return GetEntities(token, paging, sorting, filter, lastVersionStrategy).Select(entity => ProxyBase.Get(token.Context, entity));
        }


        /// <summary>
        /// Returns no rows when the facet view yields no top-level types, or when none of them are
        /// left after validation and content filtering.
        /// </summary>
        private IEnumerable<IEntity> GetEntities
            (
                ContextToken        token,
                Paging                        paging,
                System.Collections.Generic.IEnumerable<OrderByAttribute> sorting,
                ViewFilter                    filter,
                LastVersionStrategy lastVersionStrategy
            )
      {
        ReleaseCycleBehaviourBase releaseBehaviour = token.Context?.Behaviours?.ReleaseBehaviour;

        // The top level types are the parent types that are not the child type of any hierarchical relation.
        var topLevelTypes = FacetView.IsHierarchical && FacetView.FacetType.OrderedHierarchicalElementRelationTypes.IsNotEmpty()
                                ? FacetView.FacetType.OrderedHierarchicalElementRelationTypes
                                    .Where(r => !FacetView.FacetType.OrderedHierarchicalElementRelationTypes.Any(c => c.ChildPrimaryType == r.ParentPrimaryType)).Select(e => this.Facet.Type.ElementTypesByPrimaryType[e.ParentPrimaryType])
                                : FacetView.GetElementTypes();

        if (topLevelTypes.IsEmpty())
        {
          return Enumerable.Empty<IEntity>();
        }

        // The out flag stays true only while every type has a release cycle that defines an
        // element container type; it decides whether the query is limited to container items.
        HashSet<string> typeStrings = GetAdjustedContainerTypeStrings(token, topLevelTypes, out bool onlyReleaseCycleElements);

        if ( typeStrings.IsEmpty() )
        {
          return Enumerable.Empty<IEntity>();
        }

        if ( paging?.SelectedEntity != null )
        {
          SetPagingSelectedEntity(paging, releaseBehaviour, typeStrings);
        }

        // Explicit sorting wins, otherwise the facet view's OrderBy is used; the -1 argument is
        // passed through unchanged.
        IEnumerable<IEntity> entities  = FindEntities(token, sorting.IsNotEmpty() ? sorting : FacetView.OrderBy,       onlyReleaseCycleElements ? StorageUtility.YieldThis<Type>(typeof(IItem)) : null, typeStrings, GetAttributeFilters(token, filter), null, paging, -1,
                                  onlyReleaseCycleElements ? StorageUtility.Yield(ItemKind.ElementContainer, ItemKind.VersionContainer) : null, lastVersionStrategy, RequiredGetRootEntitiesPermission);

        // Element containers are replaced by their last version for the token's role, user and
        // strategy; a container without versions logs a warning and its null is dropped, so a page
        // can hold fewer rows than were fetched.
        return entities.Select(c =>
                              {
                                if (releaseBehaviour.IsElementContainer(c))
                                {
                                  IEntity lastVersion = releaseBehaviour.GetLastVersionEntity(c, token.Role, token.User, lastVersionStrategy);

                                  if (lastVersion == null)
                                  {
                                    LoggingUtility.LogWarning(EventLog, 0, "Elementcontainer {OriginKey} / {Type} has no versions! Data inconsistency!", c.OriginKey, c.Type);
                                  }

                                  return lastVersion;
                                }

                                return c;
                              })
                          .ExcludeNullValues();
      }


      /// <summary>
      /// Moves the anchor to its element container and then clears it if its type is not a queried
      /// type string or, for items, if its kind is neither element container nor version container.
      /// </summary>
      private static void SetPagingSelectedEntity(Paging paging, ReleaseCycleBehaviourBase releaseBehaviour, HashSet<string> typeStrings)
      {
        paging.SelectedEntity = releaseBehaviour.GetElementContainer(paging.SelectedEntity);

        if ( paging.SelectedEntity != null && !paging.SelectedEntity.Type.In(typeStrings) && typeStrings.Count > 0 )
        {
          paging.SelectedEntity = null;
        }

        if ( paging.SelectedEntity is IItem item )
        {
          if ( !item.Kind.In(StorageUtility.Yield(ItemKind.ElementContainer, ItemKind.VersionContainer)) )
          {
            paging.SelectedEntity = null;
          }
        }
      }

      /// <summary>
      /// Maps each element type to the storage type the query should use. For example, a type with
      /// no release cycle keeps its own type string and sets the flag to false, while a versioned
      /// cycle contributes its element container type instead.
      /// </summary>
      private HashSet<string> GetAdjustedContainerTypeStrings(ContextToken token, IEnumerable<ElementType> elementTypes, out bool onlyReleaseCycleElements)
      {
        // A content definition with no filters lets every valid type through; otherwise only types
        // whose key is in its filters remain.
        elementTypes = elementTypes.GetValid(token).Where(t => ContentDefinition == null || ContentDefinition.ContentFilters.IsEmpty() || ContentDefinition.ContentFilters.ContainsKey(t.Key));

        HashSet<string> typeStrings = elementTypes.Select(t => t.PrimaryMapping.EntityTypeString)
                                                  .ToHashSet();

        onlyReleaseCycleElements = true;

        HashSet<string> dbTypeStrings = new HashSet<string>();

        foreach ( string type in typeStrings )
        {
          ReleaseCycleElementType cycle = token.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(type);

          if ( cycle == null )
          {
            dbTypeStrings.Add(type);
            onlyReleaseCycleElements = false;
          }
          else
          {
            if ( cycle.ElementContainerType == null )
            {
              onlyReleaseCycleElements = false;
            }

            // A versioned cycle whose container type is null adds null here, and that null is
            // removed below.
            dbTypeStrings.Add(cycle.SupportsVersions ? cycle.ElementContainerType : cycle.VersionType);
          }
        }

        return dbTypeStrings.ExcludeNullValues().Distinct().ToHashSet();
      }
    }
}
