/*
 * Deletes entities from a storage unless their type is in a configured set, either for one entity
 * or by scanning every entity of a storage and deleting the matches in one batch. IsToBeDeleted
 * makes the decision for both entry points. When CxnAutomatic is on, it judges connection items
 * and connection shapes by their endpoints instead of their own type. When IgnoreRootElements is
 * on, it spares entities mapped to root proxies of a hierarchical facet view. Those root origin
 * keys are cached per facet type name for the lifetime of the instance, so only the first lookup
 * per type queries the data source.
 */
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using System.Collections.Generic;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    ///     Deletes entities that aren't of any of the allowed types.
    /// </summary>
    public class DropNonMatchingEntities : CustomOperationBase
    {
        private readonly IContext _context;
        private readonly bool _cxnAutomatic;
        private readonly HashSet<string> _entityTypes;
        private readonly bool _ignoreRootElements;
        /// <summary>
        /// Keyed by facet type name; each set holds origin keys of entities mapped to that facet's
        /// root proxies. It is filled lazily and never cleared, so later data changes are not
        /// reflected.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _rootProxyOriginKeys;

        #region Constructors

        public DropNonMatchingEntities(IContext context, AmlOperationSetting settings)
        {
            _context = context;

            if (settings != null)
            {
                // With no EntityTypes setting the set is empty, and every entity with a type is
                // then deleted unless it is spared as a root element.
                _entityTypes = settings.TryGetValue("EntityTypes", out var setting)
                    ? setting.SplitValueToHashSet()
                    : new HashSet<string>();
                _cxnAutomatic = SettingHelper.GetValueBool(settings, "CxnAutomatic", false);
                _ignoreRootElements = SettingHelper.GetValueBool(settings, "IgnoreRootElements", false);
            }
            else
            {
                _entityTypes = new HashSet<string>();
            }
            // The root cache is created even with null settings, and _entityTypes is then an empty
            // set.
            _rootProxyOriginKeys = new Dictionary<string, HashSet<string>>();
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Runs the operation.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="options">The converter options. Allows conditional conversions.</param>
        /// <returns>
        ///     True if the operation did any changes, false if nothing did change.
        /// </returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (entity == null)
                return false;
            // Non-matching entities are removed from their own storage by primary key.
            if (!IsToBeDeleted(entity))
                return false;
            entity.Storage.Delete(entity.PrimaryKey);
            return true;
        }

        /// <summary>
        ///     Runs the operation.
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <param name="options">The converter options. Allows conditional conversions.</param>
        /// <returns>
        ///     True if the operation did any changes, false if nothing did change.
        /// </returns>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Matches are collected first and deleted after the loop, so the storage is not
            // changed while GetAllEntities is still being enumerated.
            var toBeDeleted = new List<IEntity>();
            foreach (var e in storage.GetAllEntities())
            {
                if (IsToBeDeleted(e))
                    toBeDeleted.Add(e);
            }
            storage.Delete(toBeDeleted);
            // Delete is called even with an empty list, but true is returned only when at least
            // one entity was collected.
            return toBeDeleted.IsNotEmpty();
        }

        private bool IgnoreAsRootElement(IEntity entity)
        {
            if (!_ignoreRootElements)
            {
                return false;
            }

            var facet = _context.Rules.DetermineFacet(entity);
            if (facet == null)
            {
                return false;
            }

            // The first lookup for a facet type computes its root keys; later lookups for the same
            // type reuse the cached set.
            if (!_rootProxyOriginKeys.ContainsKey(facet.Type.Name))
            {
                var facetView = facet.Type.DefaultView;
                // A non-hierarchical default view caches an empty set, so no entity of that facet
                // type is spared as a root.
                if (facetView.DataSource.IsHierarchical)
                {
                    var token = ContextToken.CreatePrivilegedContextToken(ContextToken.CreateContextToken(facet, _context, view: facetView));
                    if (facetView is CombinedFacetView combinedView)
                    {
                        // For a combined view the roots come from the first hierarchical view
                        // among its ordered references, falling back to the combined view itself;
                        // the token stays built from the default view.
                        facetView = combinedView.OrderedFacetViewRefs.Select(fvr => facet.Type.FacetViews[fvr.Key])
                            .FirstOrDefault(vw => vw.DataSource.IsHierarchical) ?? facetView;
                    }

                    // Collects the origin keys of all entities mapped to each root proxy.
                    _rootProxyOriginKeys.Add(
                        facet.Type.Name,
                        new HashSet<string>(facetView.DataSource.GetRootProxies(token).SelectMany(p => p.GetMappedEntities<IEntity>().Select(e => e.OriginKey))));
                }
                else
                {
                    _rootProxyOriginKeys.Add(facet.Type.Name, new HashSet<string>());
                }
            }
            
            // Matching is by OriginKey, not by primary key.
            return _rootProxyOriginKeys[facet.Type.Name].Contains(entity.OriginKey);
        }

        private bool IsToBeDeleted(IEntity entity)
        {
            // This case is reached through the recursive endpoint checks below, where
            // FirstOrDefault yields null for a connection without a source or target, so such a
            // connection is deleted.
            if (entity == null) return true;
            // An entity with no type is always kept, even a connection under CxnAutomatic.
            if (string.IsNullOrEmpty(entity.Type)) return false;

            if (_cxnAutomatic)
            {
                // A connection item is deleted if its first source or first target item would be
                // deleted. For example, with EntityTypes {A}, a source of type A and a target of
                // type B, the target fails the check, so the connection goes.
                if (entity is IItem item && item.Kind == ItemKind.CXN)
                {
                    var sourceItem = item.GetSourceItems().FirstOrDefault();
                    var targetItem = item.GetTargetItems().FirstOrDefault();
                    return IsToBeDeleted(sourceItem) || IsToBeDeleted(targetItem);
                }

                // A shape of a connection item is judged the same way, by its first source and
                // target shapes.
                if (entity is IShape shape && shape.Item?.Kind == ItemKind.CXN)
                {
                    var sourceShape = shape.GetSourceShapes().FirstOrDefault();
                    var targetShape = shape.GetTargetShapes().FirstOrDefault();
                    return IsToBeDeleted(sourceShape) || IsToBeDeleted(targetShape);
                }
            }

            // Kept if it is a cached root element or its type is listed. For example, with
            // EntityTypes {A}, a non-root entity of type B is deleted.
            return !IgnoreAsRootElement(entity) && !_entityTypes.Contains(entity.Type);
        }
        #endregion
    }
}
