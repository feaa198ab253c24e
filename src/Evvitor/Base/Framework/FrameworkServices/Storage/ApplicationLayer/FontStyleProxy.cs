/*
 * Presents a font style to the application layer in one of two modes: wrapping an existing
 * IFontStyle, where calls are forwarded to it, or standing in for a font type, built with no
 * origin entity. In font-type mode the style reads the type's fonts by culture, takes the type's
 * Key as its origin key, has no origin app and ignores writes. It identifies itself through the
 * nested FontStyleProxyPrimaryKey, which compares proxies by that key and loads back to the proxy
 * itself. Members check OriginFontStyle first, then the font type, then fall back to an empty
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    internal class FontStyleProxy : EntityProxy, IFontStyle
    {
        /// <summary>
        /// Set only by the public constructor; when both it and OriginFontStyle are null, the proxy
        /// reports no key, no cultures and a default font.
        /// </summary>
        private readonly IFontType _fontType;

        public FontStyleProxy(ApplicationLayerStorage storage, IFontType fontType) : base(storage, null)
        {
            _fontType = fontType;
        }

        internal FontStyleProxy(ApplicationLayerStorage storage, IFontStyle fontStyle) : base(storage, fontStyle)
        {
            OriginFontStyle = fontStyle;
        }

        string IEntity.OriginApp
        {
            // Resolves to the inherited OriginApp member; a font-type proxy has no origin app and
            // drops writes.
            get { return OriginFontStyle != null ? OriginApp : null; }
            set
            {
                if (OriginFontStyle != null) OriginApp = value;
            }
        }

        string IEntity.OriginKey
        {
            // In font-type mode the font type's Key becomes the origin key, which
            // FontStyleProxyPrimaryKey compares and prints.
            get { return OriginFontStyle != null ? OriginKey : _fontType != null ? _fontType.Key : null; }
            set
            {
                if (OriginFontStyle != null) OriginKey = value;
            }
        }

        IPrimaryKey IStorable.PrimaryKey
        {
            get
            {
                // Each read in font-type mode builds a new key object, so keys match by OriginKey,
                // not by reference.
                return OriginFontStyle != null
                    ? PrimaryKey
                    : _fontType != null
                        ? new FontStyleProxyPrimaryKey(this)
                        : null;
            }
        }

        internal IFontStyle OriginFontStyle { get; }

        public FontInfo GetCultureFont(System.Globalization.CultureInfo culture)
        {
            if (OriginFontStyle != null) return OriginFontStyle.GetCultureFont(culture);

            // Exact LCID match first, then the invariant culture: for a German culture with only
            // English and invariant fonts, the invariant font is used; with neither,
            // default(FontInfo) is returned.
            var cultureFont =
                _fontType?.Fonts.FirstOrDefault(f => f.Culture.LCID.Equals(culture.LCID)) ??
                _fontType?.Fonts.FirstOrDefault(f => f.Culture.LCID.Equals(System.Globalization.CultureInfo.InvariantCulture.LCID));
            return cultureFont != null ? cultureFont.CreateFontInfo() : default(FontInfo);
        }

        public IEnumerable<System.Globalization.CultureInfo> GetCultures()
        {
            return OriginFontStyle != null
                ? OriginFontStyle.GetCultures()
                : _fontType != null
                    ? _fontType.Fonts.Select(f => f.Culture)
                    : Enumerable.Empty<System.Globalization.CultureInfo>();
        }

        public bool HasCultureFont(System.Globalization.CultureInfo culture)
        {
            return OriginFontStyle != null
                ? OriginFontStyle.HasCultureFont(culture)
                : _fontType != null &&
                  _fontType.Fonts.Any(f => f.Culture.LCID.Equals(culture.LCID));
        }

        public void SetCultureFont(System.Globalization.CultureInfo culture, FontInfo font)
        {
            // Without an origin style there is nowhere to write, so the call does nothing.
            if (OriginFontStyle != null) OriginFontStyle.SetCultureFont(culture, font);
        }

        internal class FontStyleProxyPrimaryKey : IPrimaryKey
        {
            private readonly FontStyleProxy _fontStyleProxy;

            internal FontStyleProxyPrimaryKey(FontStyleProxy fontStyleProxy)
            {
                _fontStyleProxy = fontStyleProxy;
            }

            public IStorage Storage
            {
                get { return _fontStyleProxy.Storage; }
            }

            public int CompareTo(IPrimaryKey other)
            {
                var o = other as FontStyleProxyPrimaryKey;
                // Any key that is not a FontStyleProxyPrimaryKey, null included, makes this key
                // sort after it; otherwise origin keys are compared ordinally, where a null key
                // sorts before any string.
                return o == null ? 1 : string.CompareOrdinal((_fontStyleProxy as IEntity)?.OriginKey, (o._fontStyleProxy as IEntity)?.OriginKey);
            }

            public int CompareTo(object obj)
            {
                return CompareTo(obj as IPrimaryKey);
            }

            public bool Equals(IPrimaryKey other)
            {
                return CompareTo(other) == 0;
            }

            /// <summary>
            /// The key hands back the proxy that created it, with no storage lookup.
            /// </summary>
            public IStorable Load()
            {
                return _fontStyleProxy;
            }

            public string ToKeyString()
            {
                // A null origin key yields only the prefix.
                return "FontStyleProxyPrimaryKey-" + (_fontStyleProxy as IEntity)?.OriginKey;
            }
        }
    }
}
