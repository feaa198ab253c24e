using System;
using System.Collections;
using System.Globalization;

namespace Evvitor.Plugin.Document.Scapi
{
    /// <summary>
    /// Orders list entries by their text in the current culture, as the template's stringcomparer
    /// function hands it to listsort. Null entries come first.
    /// </summary>
    internal sealed class StringComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            return string.Compare(Convert.ToString(x, CultureInfo.CurrentCulture), Convert.ToString(y, CultureInfo.CurrentCulture), StringComparison.CurrentCulture);
        }
    }
}
