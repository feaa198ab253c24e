/*
 * Builds menu tiles from the current storage context's facet types. It creates one link tile for
 * each ungrouped facet type and one list tile for each group key, and both kinds respect an
 * optional predicate and an optional role set. Tiles are produced lazily, numbered from 200 upward
 * in the rule set's facet order, and none are produced when the context is missing, invalid or has
 * no rule set. Link and icon paths are app-relative templates that keep {storagecollection},
 * {tenant}, {data} and {lcid} as literal placeholders. The constructor rejects a null zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Web.Interfaces
{
    [Obsolete("This code does not seem to be used anywhere")]
    public class FacetTileService : ITileService
    {
        /// <summary>
        /// A null predicate admits every facet type.
        /// </summary>
        private Predicate<FacetType> _additionalFilter;
        /// <summary>
        /// An empty set means no role restriction; otherwise a facet type needs at least one role
        /// filter whose Role is in the set.
        /// </summary>
        private HashSet<Role> _filteredRoles;
        private TileZone _zone;

        public FacetTileService(TileZone zone, Predicate<FacetType> additionalFilter, params Role[] filteredRoles)
            : this(zone, filteredRoles)
        {
            _additionalFilter = additionalFilter;
        }

        public FacetTileService(TileZone zone, params Role[] filteredRoles)
        {
            if (zone == null)
            {
                throw new ParameterException("zone", ".ctor");
            }

            _zone = zone;
            // A null roles array becomes an empty set, which turns off role filtering.
            _filteredRoles = new HashSet<Role>(filteredRoles ?? Enumerable.Empty<Role>());
        }

        public int Sequence
        {
            get { return 100; }
        }
        
        public string ServiceName
        {
            get { return "Facet Tile Service"; }
        }
        
        public IEnumerable<Tile> GetTiles()
        {
            // Both loops share this counter; for example, three link tiles take 200 to 202 and the
            // first group tile then takes 203.
            var counter = 200;

            var context = WebApplication.Current.StorageContext;
            if (context != null && context.IsValid && context.RuleSet != null)
            {
                // Ungrouped facets are shown when their default view is shown in the menu or when
                // they have no default view; the icon path of the latter names no view.
                foreach (var f in context.RuleSet.OrderedFacetTypes.Where(f => (_additionalFilter == null || _additionalFilter(f)) && string.IsNullOrWhiteSpace(f.GroupKey) && (f.DefaultView == null || f.DefaultView.ShowInMenu) && (_filteredRoles.Count == 0 || f.RoleFilters.Any(r => _filteredRoles.Contains(r.Role)))))
                {
                    // Doubled braces keep the placeholders literal; a facet "Orders" with default
                    // view key "list" gets the icon path ".../Facet/Icon/Orders.list.png", and one
                    // without a default view gets "Orders..png".
                    yield return new Tile(Guid.NewGuid(), _zone, null, "Tiles", "LinkTile", new Interfaces.TileModels.LinkTileModel(new Interfaces.TileModels.TileItem(f.TextKey, f.TextKey, string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{0}.html", f.Name), string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Icon/{0}.{1}.png", f.Name, f.DefaultView?.Key)), "metro-1x1 ELROTIX-LinkTile_" + f.Name), counter++, 100);
                }

                // Unlike ungrouped facets, grouped ones are included whatever the menu setting of
                // their default view; groups keep the order in which their keys first appear in
                // OrderedFacetTypes.
                foreach (var group in context.RuleSet.OrderedFacetTypes.Where(f => (_additionalFilter == null || _additionalFilter(f)) && f.GroupKey != null && !string.IsNullOrWhiteSpace(f.GroupKey) && (_filteredRoles.Count == 0 || f.RoleFilters.Any(r => _filteredRoles.Contains(r.Role)))).GroupBy(f => f.GroupKey))
                {
                    // The group's title text key is "FacetGroup." followed by the group key.
                    var localizable = string.Format("FacetGroup.{0}", group.Key).AsLocalizable();
                    // The group tile's own link and icon point at its first member.
                    var first = group.First();
                    // DefaultView.Key is read without a null check, so each grouped facet type is
                    // expected to have a default view.
                    yield return new Tile(Guid.NewGuid(), _zone, null, "Tiles", "ListTile", new Interfaces.TileModels.ListTileModel(new Interfaces.TileModels.TileItem(localizable.TextKey, localizable.TextKey, string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{0}.html", first.Name), string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Icon/{0}.{1}.png", first.Name, first.DefaultView.Key)), group.Select(facet => new Interfaces.TileModels.TileItem(facet.TextKey, facet.TextKey, string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{0}.html", facet.Name), string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Icon/{0}.{1}.png", facet.Name, facet.DefaultView.Key))), int.MaxValue, "metro-2x1"), counter++, 100);
                }
            }
        }
    }
}
