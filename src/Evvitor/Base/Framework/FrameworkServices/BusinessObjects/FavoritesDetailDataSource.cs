using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>Represents the data source component responsible for providing the detail data for a favorites folder in a grid</summary>
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.BusinessObjects.DetailDataSource" />
    public class FavoritesDetailDataSource : DetailDataSource
    {
        /// <summary>Initializes a new instance of the <see cref="FavoritesDetailDataSource" /> class.</summary>
        /// <param name="settings">The settings.</param>
        public FavoritesDetailDataSource(SettingsBase settings) : base(settings)
        { }

        /// <summary>Determines whether the specified proxy is read only.</summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>
        ///   <c>true</c> if [is read only] [the specified token]; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsReadOnly(ContextToken token, ProxyBase proxy)
        {
            // A null proxy is always read only. Favourites are editable only by their creator: the
            // shape's diagram is checked when the proxy comes from a diagram shape, otherwise the
            // primary entity. The base check can still make the proxy read only after the creator
            // test passes.
            return proxy == null || !IsCreator(token, proxy.DefiningShape?.Diagram ?? proxy.PrimaryEntity) || base.IsReadOnly(token, proxy);
        }

        /// <summary>Determines whether the specified <see cref="T:Evvitor.Base.Framework.BusinessObjects.ProxyBase" /> is read only.</summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="T:Evvitor.Base.Framework.BusinessObjects.ProxyBase" /> is read only; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsReadOnlyCollection(ContextToken token, ProxyBase proxy)
        {
            // Applies the same creator rule to the collection as to the single proxy, so a
            // favourites folder owned by another user never allows adding or removing entries
            // here.
            return proxy == null || !IsCreator(token, proxy.DefiningShape?.Diagram ?? proxy.PrimaryEntity) || base.IsReadOnlyCollection(token, proxy);
        }
    }
}
