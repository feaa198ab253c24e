using System;
using System.Collections;
using System.Globalization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Plugin.Document.Scapi
{
    /// <summary>
    /// Orders shapes, items and diagrams by their sequence number: a shape by its item's or child
    /// diagram's number, an entity by its own. Entries without a number come last, in their order.
    /// </summary>
    internal sealed class SequenceNumberComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            int? left = GetSequenceNumber(x);
            int? right = GetSequenceNumber(y);
            if (left == null || right == null)
            {
                return left == null && right == null ? 0 : left == null ? 1 : -1;
            }

            return left.Value.CompareTo(right.Value);
        }

        private static int? GetSequenceNumber(object entry)
        {
            if (entry is IShape shape)
            {
                return shape.GetSequenceNo();
            }

            object value = (entry as IEntity)?.GetAttribute(StorageAttributes.SEQUENCENUMBER, CultureInfo.InvariantCulture)?.Value;
            return value == null ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
    }
}
