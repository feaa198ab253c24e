using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageValidator;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Options for loading the content of a configuration template into a storage
    /// (EvvitorConfigurationTemplateUtility.LoadTemplateContent).
    /// </summary>
    public class LoadTemplateContentOptions
    {
        /// <summary>
        /// Loads the template content even when the storage's template hash says nothing changed.
        /// </summary>
        public bool IgnoreStorageHash { get; set; }

        /// <summary>
        /// Receives every validation result of the template storage; null collects nothing.
        /// </summary>
        public List<OperationDataResult<IValidator>> ValidationResults { get; set; }

        /// <summary>
        /// The log that the load writes to; null writes to the target storage context's log.
        /// </summary>
        public IEventLog EventLog { get; set; }
    }
}
