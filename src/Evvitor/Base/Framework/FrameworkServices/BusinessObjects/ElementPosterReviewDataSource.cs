using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// A datasource for loading the data of the element poster review.
    /// </summary>
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.IDataSource" />
    public class ElementPosterReviewDataSource : OverviewPageDataSource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ElementPosterReviewDataSource" /> class.
        /// </summary>
        /// <param name="settings">The settings configured in the <see cref="FacetType" />.</param>
        public ElementPosterReviewDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="ElementContext" /> should be mapped to the item editor.
        /// </summary>
        public override bool MapToEditorMode => true;

        /// <summary>
        /// Gets a value indicating whether this instance can access.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns><c>true</c> if this instance could access, <c>false</c> otherwise.</returns>
        protected override bool OverrideCanAccess(ContextToken token, ProxyBase proxy)
        {
            // Access is always granted here, so the base access rules are bypassed for this data
            // source.
            return true;
        }
    }
}
