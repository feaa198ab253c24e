/*
 * Builds the view model for the administration start page by grouping the supplied tiles by zone
 * and exposing fixed page-title settings, a single admin zone name and a version string read from
 * the current web application's storage context.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces;

namespace Evvitor.Web.Models.Admin
{
    public class AdminIndexModel : IPageTitle
    {
        private readonly Dictionary<TileZone, List<Tile>> _defaultTileZones = new Dictionary<TileZone, List<Tile>>();

        /// <summary>
        /// Tiles keep their argument order within each zone's list; a zone gets its list the first
        /// time one of its tiles appears, and a null array leaves the dictionary empty.
        /// </summary>
        internal AdminIndexModel(params Tile[] defaultTiles)
        {
            if (defaultTiles != null)
            {
                foreach (var tile in defaultTiles)
                {
                    if (!_defaultTileZones.ContainsKey(tile.Zone))
                        _defaultTileZones.Add(tile.Zone, new List<Tile>());

                    _defaultTileZones[tile.Zone].Add(tile);
                }
            }
        }

        public IEnumerable<string> AdminZones
        {
            get
            {
                yield return "Admin";
            }
        }

        public IDictionary<TileZone, List<Tile>> DefaultTileZones => _defaultTileZones;

        public bool HidePageTitle => true;

        public bool IsAlreadyLocalized => false;

        public string PageTitle => "Administration";

        /// <summary>
        /// Read from storage on every access rather than captured at construction.
        /// </summary>
        public string Version => WebApplication.Current.StorageContext.GetVersion();
    }
}
