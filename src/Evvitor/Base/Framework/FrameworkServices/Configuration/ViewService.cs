using Evvitor.Base.Framework.Services;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Defines a configurable custom view service.
    /// </summary>
    public class ViewService : ConfigurableGroupItem
    {
        /// <summary>
        /// Gets the default text key of the view service.
        /// </summary>
        [XmlIgnore]
        public override string DefaultTextKey
        {
            get
            {
                // For example, the key "Tree" gives the text key "Views.ViewService.Tree".
                return string.Format("Views.ViewService.{0}", Key);
            }
        }

        /// <summary>
        /// Gets the custom view service matching the key, or the default one.
        /// </summary>
        /// <returns>The custom view service.</returns>
        public ICustomViewService GetService()
        {
            // A blank or whitespace-only key goes straight to the default service.
            if (string.IsNullOrWhiteSpace(Key))
            {
                return FrameworkServices.Services.ServiceLocator.Current.GetService<ICustomViewService>();
            }
            // Keys are compared with ordinal, case-sensitive equality; when no service matches,
            // the default service is returned.
            return FrameworkServices.Services.ServiceLocator.Current.GetService<ICustomViewService>(s => s.Key == Key)
                ?? FrameworkServices.Services.ServiceLocator.Current.GetService<ICustomViewService>();
        }
    }
}
