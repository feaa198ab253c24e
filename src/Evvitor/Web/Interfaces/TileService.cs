/*
 * Supplies start-page tiles through a delegate fixed at construction. The array and sequence
 * constructors wrap their argument in a delegate that returns that same object, so later changes
 * to it show through GetTiles. The Func constructor's function is called anew on every GetTiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using RazorGenerator.Mvc;
using Evvitor.Base.Framework;

namespace Evvitor.Web.Interfaces
{
    public class TileService: ITileService
    {
        private Func<IEnumerable<Tile>> _getTiles;        
        
        public TileService(Func<IEnumerable<Tile>> getTiles)
        {
            _getTiles = getTiles;
        }

        public TileService(params Tile[] groups)
        {
            _getTiles = () => groups;
        }

        public TileService(IEnumerable<Tile> groups)
        {
            _getTiles = () => groups;
        }
        
        public int Sequence
        {
            get { return 100; }
        }

        public string ServiceName
        {
            get
            {
                return "Start page service";
            }
        }

        public IEnumerable<Tile> GetTiles()
        {
            // A null delegate passed to the Func constructor yields an empty sequence instead of
            // throwing.
            if(_getTiles != null)
            {
                return _getTiles();
            }

            return Enumerable.Empty<Tile>();
        }
    }
}
