/*
 * Describes a start-page zone. Two zones are equal when their ZoneId strings match, and they sort
 * by Order, so zones with the same Order compare as 0 yet stay unequal when their ids differ. The
 * title is localized from TitleKey on each read, and the URL comes from an optional delegate.
 */
using System;
using Evvitor.Base.Framework;
using System.Web;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Web.Interfaces
{
    public class TileZone : IComparable<TileZone>
    {
        private Func<string> _url;

        /// <summary>
        /// Order defaults to 0 and StartPageColumn to -1, and a missing URL delegate makes Url
        /// return null.
        /// </summary>
        public TileZone(string zoneId, string titleKey, int order = 0, int startPageColumn = -1, Func<string> url = null)
        {
            ZoneId = zoneId;
            TitleKey = titleKey;
            Order = order;
            StartPageColumn = startPageColumn;
            _url = url;
        }

        public int Order
        {
            get;
            private set;
        }

        public int StartPageColumn
        {
            get;
            private set;
        }

        public string Title
        {
            get
            {
                // The title is computed on every read rather than stored.
                return TitleKey.Localize();
            }
        }

        public string TitleKey
        {
            get;
            private set;
        }

        public string Url
        {
            get
            {
                if (_url != null)
                {
                    // The delegate runs on each read, so the URL is not cached.
                    return _url();
                }

                return null;
            }
        }

        public string ZoneId
        {
            get;
            private set;
        }

        public int CompareTo(TileZone other)
        {
            return Order.CompareTo(other.Order);
        }

        public override bool Equals(Object obj)
        {
            // Equals and GetHashCode both use ZoneId alone, so zones act as dictionary or set keys
            // by id, and an instance of a subclass with the same id also counts as equal.
            return obj != null && obj is TileZone && ((TileZone)obj).ZoneId == ZoneId;
        }

        public override int GetHashCode()
        {
            return ZoneId.GetHashCode();
        }
    }
}
