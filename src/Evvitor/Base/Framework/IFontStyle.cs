/*
 * A font style entity that keeps one FontInfo per culture. That font can be set, checked for, read
 * per culture, and the cultures can be listed.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework
{
    public interface IFontStyle : IEntity, IStorable
    {
        FontInfo GetCultureFont(CultureInfo culture);

        IEnumerable<CultureInfo> GetCultures();

        bool HasCultureFont(CultureInfo culture);

        void SetCultureFont(CultureInfo culture, FontInfo font);
    }
}
