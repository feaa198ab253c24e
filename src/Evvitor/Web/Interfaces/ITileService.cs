/*
 * Service contract that returns a sequence of tiles.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.Services;
namespace Evvitor.Web.Interfaces {
    public interface ITileService : IService {
        IEnumerable<Tile> GetTiles();
    }
}
