/*
 * Holds one FontInfo per culture, keyed by LCID in a sorted dictionary, so cultures come back in
 * ascending LCID order. GetAllFontStyleData turns the table into BulkFontStyleData rows for
 * serialization. Lookups with a null culture report no font, and SetCultureFont ignores a null
 * culture.
 */
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    public class BulkFontStyle : BulkEntity, IFontStyle
    {
        private readonly SortedDictionary<int, FontInfo> _cultureFonts = new();

        public BulkFontStyle()
        {
        }

        public BulkFontStyle(BulkData bulkData)
            : base(bulkData)
        {
        }


        public IEnumerable<BulkFontStyleData> GetAllFontStyleData()
        {
            // Lazily yields one row per stored culture, paired with its font.
            foreach (var c in GetCultures())
                if (HasCultureFont(c))
                    yield return new BulkFontStyleData(this, c, GetCultureFont(c));
        }

        public FontInfo GetCultureFont(CultureInfo culture)
        {
            // A null or unknown culture gets default(FontInfo) instead of an exception.
            return HasCultureFont(culture) ? _cultureFonts[culture.LCID] : default;
        }

        public IEnumerable<CultureInfo> GetCultures()
        {
            var result = new List<CultureInfo>();
            foreach (var lcid in _cultureFonts.Keys) result.Add(CultureInfo.GetCultureInfo(lcid));
            return result;
        }

        public bool HasCultureFont(CultureInfo culture)
        {
            if (culture == null) return false;
            return _cultureFonts.ContainsKey(culture.LCID);
        }

        public void SetCultureFont(CultureInfo culture, FontInfo font)
        {
            if (culture == null) return;
            // Adds or replaces, so setting a culture twice keeps only the last font.
            if (_cultureFonts.ContainsKey(culture.LCID))
                _cultureFonts[culture.LCID] = font;
            else
                _cultureFonts.Add(culture.LCID, font);
        }


        internal override void PrepareDelete()
        {
            base.PrepareDelete();
        }
    }
}
