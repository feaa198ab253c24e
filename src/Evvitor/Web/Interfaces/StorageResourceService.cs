using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Web.Interfaces
{
    /// <summary>
    /// Storage resource service.
    /// </summary>
    public class StorageResourceService : IResourceService
    {

        /// <summary>
        /// Gets the service sequence.
        /// </summary>
        /// <returns>A Int32.</returns>
        /// <value>
        /// The service sequence.
        /// </value>
        public int Sequence
        {
            get
            {
                return 90;
            }
        }

        /// <summary>
        /// Gets the service name.
        /// </summary>
        /// <returns>A String.</returns>
        /// <value>
        /// The service name.
        /// </value>
        public string ServiceName
        {
            get { return "Storage Resource Service"; }
        }

        /// <summary>
        /// Localize resource property.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="name">Resource name.</param>
        /// <param name="culture">Language culture for localization.</param>
        /// <returns>A String.</returns>
        public string Localize(IContext context, string name, CultureInfo culture)
        {
            // Without a valid context, the name itself comes back as the text.
            if (context == null || !context.IsValid)
            {
                return name;
            }

            //Json export culture is not local but system
            if (culture == null)
            {
                // A null culture means the data culture, not the UI culture.
                culture = ExternalServices.GetDataCulture();
            }
                
            return context.GetStrings(culture).Localize(name, null);
        }
    }
}
