using System;
using System.Web.Mvc;
using Evvitor.Base.Framework;
using Evvitor.Web.Interfaces.TileModels;

namespace Evvitor.Web.Interfaces
{
    /// <summary>
    /// Defines a tile.
    /// </summary>
    public class Tile
    {
        /// <summary>
        /// Tile on the start page, placed by Zone and then by Order. Area, Controller and View
        /// choose the view that renders Model.
        /// </summary>
        public Tile(Guid groupId, TileZone zone, string area, string controller, string view, ITileModel model, int order, int sequence = 100, bool hidden = false)
        {
            GroupId = groupId;
            Zone = zone;
            Area = area;
            Controller = controller;
            View = view;
            Model = model;
            Order = order;
            Sequence = sequence;

            Hidden = hidden;
        }

        /// <summary>
        /// Gets the area name.
        /// </summary>
        /// <returns>A string.</returns>
        public string Area
        {
            get; private set;
        }

        /// <summary>
        /// Gets the controller name.
        /// </summary>
        /// <returns>A string.</returns>
        public string Controller
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the Group identifier.
        /// </summary>
        /// <returns>A Guid.</returns>
        public Guid GroupId
        {
            get; private set;
        }

        /// <summary>
        /// Gets a value indicating whether hidden.
        /// </summary>
        /// <returns>A bool.</returns>
        public bool Hidden
        {
            get; private set;
        }

        /// <summary>
        /// Gets the model.
        /// </summary>
        /// <returns>A ITileModel.</returns>
        public ITileModel Model
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the tile order.
        /// </summary>
        /// <returns>A Int32.</returns>
        public int Order
        {
            get; set;
        }

        /// <summary>
        /// Gets and sets the tile sequence.
        /// </summary>
        /// <returns>A Int32.</returns>
        public int Sequence
        {
            get; set;
        }

        /// <summary>
        /// Gets the view name.
        /// </summary>
        /// <returns>A String.</returns>
        public string View
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the zone id.
        /// </summary>
        /// <returns>A string.</returns>
        public TileZone Zone
        {
            get; private set;
        }
    }
}
