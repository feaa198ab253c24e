/*
 * Tile item whose title, description, URL and image URL come from delegates invoked on every read,
 * so values can change without rebuilding the tile. It uses TileItem's internal parameterless
 * constructor and overrides its virtual properties. TileItem's Title and Description therefore
 * localize whatever these delegates return, unless isAlreadyLocalized is true.
 */
namespace Evvitor.Web.Interfaces.TileModels
{
    using System;
    using System.Web;

    public class DynamicTileItem : TileItem
    {
        Func<string> _descriptionKey;
        Func<string> _imageUrl;
        bool _isAlreadyLocalized;
        Func<string> _titleKey;
        Func<string> _url;

        /// <summary>
        /// Only titleKey is expected; each other delegate may be null, in which case its property
        /// yields null.
        /// </summary>
        public DynamicTileItem(Func<string> titleKey, Func<string> descriptionKey = null, Func<string> url = null, Func<string> imageUrl = null, bool isAlreadyLocalized = false)
            : base()
        {
            _titleKey = titleKey;
            _descriptionKey = descriptionKey;
            _url = url;
            _imageUrl = imageUrl;
            _isAlreadyLocalized = isAlreadyLocalized;
        }

        public override string DescriptionKey
        {
            get
            {
                if (_descriptionKey != null)
                {
                    return _descriptionKey.Invoke();
                }
                else
                {
                    return null;
                }
            }
        }

        public override string ImageUrl
        {
            get
            {
                if (_imageUrl != null)
                {
                    return _imageUrl.Invoke();
                }
                else
                {
                    return null;
                }
            }
        }

        public override bool IsAlreadyLocalized
        {
            get
            {
                return _isAlreadyLocalized;
            }
        }

        /// <summary>
        /// Unlike the other properties, a missing title delegate yields an empty string rather than
        /// null.
        /// </summary>
        public override string TitleKey
        {
            get
            {
                if (_titleKey != null)
                {
                    return _titleKey.Invoke();
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public override string Url
        {
            get
            {
                if (_url != null)
                {
                    return _url.Invoke();
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
