using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>Represents the data source component responsible for providing the data for a dialog proxy</summary>
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.BusinessObjects.DialogProxyDataSource" />
    public class AlwaysEditableDialogProxyDataSource : DialogProxyDataSource
    {
        /// <summary>Initializes a new instance of the <see cref="AlwaysEditableDialogProxyDataSource" /> class.</summary>
        /// <param name="settings">The settings.</param>
        public AlwaysEditableDialogProxyDataSource(SettingsBase settings) : base(settings)
        { }

        /// <summary>Determines whether the specified proxy is read only.</summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>False</returns>
        public override bool IsReadOnly(ContextToken token, ProxyBase proxy)
        {
            // Always false, whatever the proxy or the user's role, so the dialog stays editable
            // even where the base data source would lock it.
            return false;
        }
    }
}
