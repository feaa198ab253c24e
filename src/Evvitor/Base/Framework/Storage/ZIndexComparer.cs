using System.Collections.Generic;

namespace Evvitor.Base.Framework.Storage;

/// <summary>
///     Comparer class for shapes comparison based on <see cref="IShape.ZIndex" />.
/// </summary>
public sealed class ZIndexComparer : Comparer<IShape> {
    /// <inheritdoc />
    public override int Compare(IShape x, IShape y) {
        // Null shapes sort after every non-null shape, so a sorted list draws them last.
        if (x == null && y == null) {
            return 0;
        }

        if (x == null) {
            return 1;
        }

        if (y == null) {
            return -1;
        }

        // Equal ZIndex values return 0, so their relative order depends on the sort used.
        return x.ZIndex.CompareTo(y.ZIndex);
    }
}
