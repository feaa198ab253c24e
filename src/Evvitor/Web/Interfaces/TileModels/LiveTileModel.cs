/*
 * Holds a pair of tile items given at construction and exposes them read-only.
 */
using System;
using System.Web;

namespace Evvitor.Web.Interfaces.TileModels
{
    public class LiveTileModel
    {
        public LiveTileModel(Tuple<TileItem, TileItem> items)
        {
            this.Items = items;
        }

        public Tuple<TileItem, TileItem> Items { get; private set; }
    }
}
