using System;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Class StorageCopyExceptionOriginalChanged.
    /// </summary>
    public class StorageCopyExceptionOriginalChanged:Exception
    {
        /// <summary>
        /// Maps null to "(null)" for every value placed in the message.
        /// </summary>
        private static readonly Func<object, string> ToDisplay = o => o?.ToString() ?? STR_NULL;
        private const string STR_NULL = "(null)";
        /// <summary>
        /// Initializes a new instance of the <see cref="StorageCopyExceptionOriginalChanged"/> class.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="attributeType">Type of the attribute.</param>
        /// <param name="orignalVal">The orignal value.</param>
        /// <param name="targetVal">The target value.</param>
        /// <param name="sourceVal">The source value.</param>
        public StorageCopyExceptionOriginalChanged(IEntity entity, string attributeType,
            object orignalVal, object targetVal, object sourceVal) : base(
            $"At the entity {ToDisplay(entity == null ? null : StorageUtility.GetDebuggingName(entity, true))} (OriginKey {ToDisplay(entity?.OriginKey)} the attribute value for type {ToDisplay(attributeType)} was changed from {ToDisplay( orignalVal )} to {ToDisplay(targetVal)}. So the new value {ToDisplay(sourceVal)} could not be imported.")
        {
        }
    }
}
