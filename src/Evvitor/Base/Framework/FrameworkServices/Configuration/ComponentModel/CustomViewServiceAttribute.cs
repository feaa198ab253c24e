using System;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ComponentModel
{
    using Evvitor.Base.Framework.Serialization;

    /// <summary>
    /// Service attribute name for registering custom view services.
    /// </summary>
    [NonSerializable]
    public class CustomViewServiceAttribute : Attribute
    {
        /// <summary>
        /// Constructs the service attribute.
        /// </summary>
        /// <param name="configuration">The dynamic content element that was used to define the service.</param>
        public CustomViewServiceAttribute(ViewService configuration)
        {
            // Keeps the configuration element that defines the service, so the service can read it
            // later.
            Configuration = configuration;
        }

        /// <summary>
        /// Gets the dynamic content element that was used to define the service.
        /// </summary>
        /// <value>The dynamic content element that was used to define the service.</value>
        public ViewService Configuration { get; private set; }
    }
}
