/*
 * Supplies an object's display name for a given culture.
 */
using System.Globalization;

namespace Evvitor.Base.Framework
{
    public interface IDisplayName
    {
        string GetDisplayName(CultureInfo culture);
    }
}
