/*
 * Moves an item's feedback category from ATX_FEEDBACK_TYPE into ATX_FEEDBACK_ACTION_TYPE and
 * clears the old attribute, renaming AVTX_FEEDBACK_TYPE_OTHER to AVTX_FEEDBACK_TYPE_IDEA_HINT on
 * the way.
 */
using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class RepairFeedbackActions : CustomEntityOperationBase
    {
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            IItem item = entity as IItem;

            if (item == null)
            {
                return false;
            }

            string feedbackActionType = item.GetAttributeValue<string>(
                "ATX_FEEDBACK_ACTION_TYPE", CultureInfo.InvariantCulture);
            // A non-empty action type means the item is already converted, so running the
            // operation again on it returns false and changes nothing.
            if (!string.IsNullOrEmpty(feedbackActionType))
            {
                return false;
            }

            // The action-type check above reads the proxy, but from here on reads and writes go to
            // the origin item when the entity is an ItemProxy.
            item = (item as ItemProxy)?.OriginItem ?? item;

            string feedbackType = item.GetAttributeValue<string>(
                "ATX_FEEDBACK_TYPE", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(feedbackType))
            {
                return false;
            }

            // Example: AVTX_FEEDBACK_TYPE_OTHER is stored as AVTX_FEEDBACK_TYPE_IDEA_HINT, while
            // any other value is copied unchanged.
            if ("AVTX_FEEDBACK_TYPE_OTHER".Equals(feedbackType))
            {
                feedbackType = "AVTX_FEEDBACK_TYPE_IDEA_HINT";
            }

            item.SetAttributeValue(
                "ATX_FEEDBACK_ACTION_TYPE", CultureInfo.InvariantCulture, feedbackType);
            // The old attribute is cleared only after the value has been copied.
            item.SetAttributeValue(
                "ATX_FEEDBACK_TYPE", CultureInfo.InvariantCulture, null);

            // True reports that this item was changed.
            return true;
        }
    }
}
