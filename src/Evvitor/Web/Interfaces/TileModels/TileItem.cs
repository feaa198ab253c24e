/*
 * Base tile item that holds resource keys for a title and a description, plus a URL and an image
 * URL, and turns the keys into display text. Title and Description return the key unchanged when
 * IsAlreadyLocalized is set, and otherwise localize it through LocalizationHelpers. All properties
 * are virtual, so DynamicTileItem can compute them on each read.
 */
namespace Evvitor.Web.Interfaces.TileModels
{
    using System.Web;

    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.Services.ContextService;

    public class TileItem
    {
        public TileItem(string titleKey, string descriptionKey = null, string url = null, string imageUrl = null, bool isAlreadyLocalized = false)
        {
            this.TitleKey = titleKey;
            this.DescriptionKey = descriptionKey;
            this.Url = url;
            this.ImageUrl = imageUrl;
            this.IsAlreadyLocalized = isAlreadyLocalized;
        }

        /// <summary>
        /// Leaves every property at its default; DynamicTileItem uses it and overrides the getters.
        /// </summary>
        internal TileItem()
        {
        }

        public virtual string DescriptionKey { get; private set; }

        public virtual string Description
        {
            get
            {
                if (this.IsAlreadyLocalized)
                {
                    return DescriptionKey;
                }
                else
                {
                    return LocalizationHelpers.Localize(DescriptionKey);
                }
            }
        }

        public virtual string ImageUrl { get; private set; }

        public virtual bool IsAlreadyLocalized { get; private set; }

        public virtual string TitleKey { get; private set; }

        public virtual string Title
        {
            get
            {
                if (this.IsAlreadyLocalized)
                {
                    return TitleKey;
                }
                else
                {
                    return LocalizationHelpers.Localize(TitleKey);
                }
            }
        }

        public virtual string Url { get; private set; }
    }
}
