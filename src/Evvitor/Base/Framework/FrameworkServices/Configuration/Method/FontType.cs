using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
    // A FontType defines a font for the method.

    public sealed class FontType : MethodEntry, IFontType
    {
        /// <summary>
        /// The text key embeds the name, so a font type named "Title" looks up "FontType.Title".
        /// </summary>
        public override string DefaultTextKey => string.Format("FontType.{0}", this.Name);

        // Storable collection for associated fonts.
        [XmlIgnore] public IEnumerable<CultureFont> Fonts { get; private set; }

        // Storable collection for the associated fonts to appear in order.
        [XmlElement("Font", Order = 0)]
        public CultureFont[] SerializableFonts { get => Fonts?.ToArray(); set => Fonts = value; }
    }
}
