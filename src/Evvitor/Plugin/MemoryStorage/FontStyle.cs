/*
 * Implements a font-style entity that maps cultures to font settings in the in-memory storage.
 * Fonts are stored in a dictionary keyed by the culture's LCID. Each change replaces the whole
 * dictionary with an edited copy and records the old and new instances with TrackValueChange, so
 * undo only has to put the old reference back. Lookups return FontInfo.Empty for cultures without
 * an entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Evvitor.Base.Framework;

namespace Evvitor.Plugin.MemoryStorage
{
    [Serializable]
    [DebuggerDisplay("FontStyle (...)")]
    internal sealed class FontStyle : Entity, IFontStyle
    {
        private const string CultureFontsHint = "FontStyle._cultureFonts";

        /// <summary>
        /// Keyed by CultureInfo.LCID, e.g. 1033 for en-US; treated as immutable once replaced, so
        /// tracked originals stay intact.
        /// </summary>
        private Dictionary<int, FontInfo> _cultureFonts;

        internal FontStyle(MemoryStorage storage, MemoryPrimaryKey primaryKey, bool isTransient,
            string originApp, string originKey)
            : base(storage, primaryKey, isTransient, originApp, originKey)
        {
            _cultureFonts = new Dictionary<int, FontInfo>();
        }

        #region IFontStyle Members

        public FontInfo GetCultureFont(CultureInfo culture)
        {
            lock (Storage)
            {
                if (culture == null)
                    throw new ArgumentNullException("culture");

                // A culture without an entry yields FontInfo.Empty instead of throwing.
                return HasCultureFont(culture) ? _cultureFonts[culture.LCID] : FontInfo.Empty;
            }
        }

        /// <summary>
        /// Rebuilds CultureInfo objects from the stored LCIDs; the order follows the dictionary's
        /// keys.
        /// </summary>
        public IEnumerable<CultureInfo> GetCultures()
        {
            var result = new List<CultureInfo>();
            foreach (var key in _cultureFonts.Keys)
            {
                result.Add(CultureInfo.GetCultureInfo(key));
            }
            return result;
        }

        public bool HasCultureFont(CultureInfo culture)
        {
            lock (Storage)
            {
                if (culture == null)
                    throw new ArgumentNullException("culture");

                return _cultureFonts.ContainsKey(culture.LCID);
            }
        }

        public void SetCultureFont(CultureInfo culture, FontInfo font)
        {
            lock (Storage)
            {
                if (culture == null)
                    throw new ArgumentNullException("culture");

                // Copy-on-write: the old dictionary is kept unchanged as the undo value and only
                // the new copy is edited.
                var originalValue = _cultureFonts;
                _cultureFonts = new Dictionary<int, FontInfo>(_cultureFonts);
                // An empty font removes the culture's entry, so HasCultureFont reports false
                // afterwards.
                if (font.IsEmpty)
                {                    
                    _cultureFonts.Remove(culture.LCID);
                }
                else
                {                    
                    _cultureFonts[culture.LCID] = font;
                }
                // Records old and new dictionary instances, so one undo step restores the whole
                // culture map.
                Storage.TrackValueChange(this, CultureFontsHint, originalValue, _cultureFonts);
            }
        }

        #endregion

        internal override void UndoValueChange(string hint, object originalValue, object changedValue)
        {
            lock (Storage)
            {
                if (hint == CultureFontsHint)
                {
                    // Undo swaps the previous dictionary reference back in; no per-culture work is
                    // needed.
                    _cultureFonts = (Dictionary<int, FontInfo>) originalValue;
                    return;
                }

                base.UndoValueChange(hint, originalValue, changedValue);
            }
        }
    }
}
