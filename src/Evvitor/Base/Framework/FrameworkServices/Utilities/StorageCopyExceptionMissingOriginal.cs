using System;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Class StorageCopyExceptionMissingOriginal.
    /// </summary>
    public class StorageCopyExceptionMissingOriginal:Exception
    {
        /// <summary>
        /// Maps null to "(null)" so the message text still reads when the entity or key is missing.
        /// </summary>
        private static readonly Func<object, string> ToDisplay = o => o?.ToString() ?? STR_NULL;
        private const string STR_NULL = "(null)";
        /// <summary>
        /// Initializes a new instance of the <see cref="StorageCopyExceptionMissingOriginal"/> class.
        /// </summary>
        /// <param name="sourceEntity">The source entity.</param>
        public StorageCopyExceptionMissingOriginal(IEntity sourceEntity) : base($"For the entity {ToDisplay(sourceEntity == null ? null : StorageUtility.GetDebuggingName(sourceEntity, true))} (OriginKey {ToDisplay(sourceEntity?.OriginKey)} an matching target entity was found but no entity in original storage.")
        {
        }
    }
}
