/*
 * Limits the displayed items to shapes the base filter accepts that are also flagged as
 * references.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    #region Using Directives

    using System.Globalization;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;

    #endregion


    /// <summary>
    /// Contains the specialized functionality for a <see cref="DisplayedInterfacesContext" /> context object.
    /// </summary>
    public class DisplayedInterfacesContext : DisplayedItemsContext
    {
        #region Protected Methods

        /// <inheritdoc />
        protected override bool FilterShape(ContextToken token, IShape shape, IItem contextItem)
        {
            // The ATX_IS_REFERENCE_IF attribute is read as a bool with the invariant culture.
            return base.FilterShape(token, shape, contextItem)
                && StorageUtility.GetAttributeValue<bool>(shape, "ATX_IS_REFERENCE_IF", CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
