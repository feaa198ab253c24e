/*
 * Tile model for a list tile: a header item plus items produced by a delegate, of which at most
 * MaxDisplayItems are shown. The header and the delegate are required. The collection constructors
 * wrap their argument in a delegate, so the same sequence is enumerated again on each read of
 * Items.
 */
namespace Evvitor.Web.Interfaces.TileModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;

    using Evvitor.Base.Framework.Exceptions;

    public class ListTileModel : ITileModel
    {
        const string _type = "LIST_TILE";
        Func<IEnumerable<TileItem>> _getItems;

        /// <summary>
        /// Throws ParameterException for a null header or delegate. The default maximum,
        /// Int32.MaxValue, means no limit in practice.
        /// </summary>
        public ListTileModel(TileItem headerItem, Func<IEnumerable<TileItem>> getItems, int maxDisplayItems = Int32.MaxValue, string cssClass = "metro-2x1")
        {
            if (headerItem == null)
            {
                throw new ParameterException("headerItem", ".ctor");
            }
            if (getItems == null)
            {
                throw new ParameterException("getItems", ".ctor");
            }
            this.HeaderItem = headerItem;
            _getItems = getItems;
            this.MaxDisplayItems = maxDisplayItems;
            this.CssClass = cssClass;
        }

        public ListTileModel(TileItem headerItem, IEnumerable<TileItem> items, int maxDisplayItems = Int32.MaxValue, string cssClass = "metro-2x1")
            : this(headerItem, () => items, maxDisplayItems, cssClass)
        {
        }

        /// <summary>
        /// Accepts a sequence of DynamicTileItem; the lambda returns it as
        /// IEnumerable&lt;TileItem&gt; through covariance.
        /// </summary>
        public ListTileModel(TileItem headerItem, IEnumerable<DynamicTileItem> items, int maxDisplayItems = Int32.MaxValue, string cssClass = "metro-2x1")
            : this(headerItem, () => items, maxDisplayItems, cssClass)
        {
        }

        public string CssClass { get; private set; }

        public TileItem HeaderItem { get; private set; }

        public IEnumerable<TileItem> Items
        {
            get
            {
                if (_getItems != null)
                {
                    // The delegate runs on every read, so lazy or changing sources are evaluated
                    // again each time.
                    return _getItems();
                }
                else
                {
                    return Enumerable.Empty<TileItem>();
                }
            }
        }

        public int MaxDisplayItems { get; private set; }

        public string Type
        {
            get
            {
                return _type;
            }
        }

        /// <summary>
        /// Items itself is not truncated; only this method applies MaxDisplayItems. Example: 7
        /// items with a maximum of 5 give the first 5.
        /// </summary>
        public IEnumerable<TileItem> GetItemsForDisplay()
        {
            return this.Items.Take(MaxDisplayItems);
        }
    }
}
