/*
 * Renders a translation view for a Facet, with one property-grid block per culture inside a single
 * container div. The primary culture comes first, then each secondary culture, all read from
 * ViewBag. Each block sets its text direction from the culture, shows the culture's name, and
 * emits a pz-property-grid-container element that carries the facet name, view key and LCID.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Web.Mvc;
using System.Web.WebPages;
using System.Web.WebPages.Instrumentation;

using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;

namespace ASP {

    [PageVirtualPath("~/Areas/BasePlugin/Views/Facet/Translate.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_Translate_cshtml : WebViewPage<Facet> {

        public _Areas_BasePlugin_Views_Facet_Translate_cshtml() {
        }

        public override void Execute() {
            WriteLiteral("\r\n");
            // ViewBag is dynamic, so these typed assignments convert at runtime and fail if the
            // values have other types.
            CultureInfo culture = ViewBag.PrimaryCulture;
            IEnumerable<CultureInfo> secondaryCultures = ViewBag.SecondaryCultures;

            WriteLiteral("\r\n\r\n\r\n<div class=\"pz-translate-propertygrid-container\">\r\n");
            WritePropertyGridItem(culture);
            // An empty secondary sequence renders only the primary block.
            foreach (CultureInfo secondaryCulture in secondaryCultures) {
                WritePropertyGridItem(secondaryCulture);
            }
            WriteLiteral("</div>\r\n\r\n");
        }

        private void WritePropertyGridItem(CultureInfo culture) {
            WriteLiteral("    <div class=\"pz-translate-propertygrid-item\"");
            // The "direction:" fragment is passed as literal and written raw, while the computed
            // "rtl"/"ltr" is encoded; for ar-SA this yields style="direction:rtl".
            WriteAttribute("style",
                new PositionTagged<string>(" style=\"", 0),
                new PositionTagged<string>("\"", 0),
                new AttributeValue(new PositionTagged<string>(string.Empty, 0), new PositionTagged<object>("direction:", 0), true),
                new AttributeValue(new PositionTagged<string>(string.Empty, 0), new PositionTagged<object>(culture.TextInfo.IsRightToLeft ? "rtl" : "ltr", 0), false));
            WriteLiteral(">\r\n        <h2");
            // For de-DE the heading shows "Deutsch (Deutschland)" with the tooltip "German
            // (Germany)".
            WriteValueAttribute("title", culture.EnglishName);
            WriteLiteral(">");
            Write(culture.NativeName);
            WriteLiteral("</h2>\r\n        <pz-property-grid-container class=\"modal-propertygrid\"");
            WriteValueAttribute("facet-name", (object)ViewBag.FacetName);
            WriteValueAttribute("facet-view-key", (object)ViewBag.ViewDefinitionName);
            // The numeric culture id, for example 1033 for en-US, tells the grid which language it
            // edits.
            WriteValueAttribute("lcid", culture.LCID);
            WriteLiteral(" ></pz-property-grid-container>\r\n    </div>\r\n");
        }

        /// <summary>
        /// Writes ` name="value"` with its leading space, and passes the value as non-literal so it
        /// is HTML-attribute encoded.
        /// </summary>
        private void WriteValueAttribute(string name, object value) {
            WriteAttribute(name,
                new PositionTagged<string>(" " + name + "=\"", 0),
                new PositionTagged<string>("\"", 0),
                new AttributeValue(new PositionTagged<string>(string.Empty, 0), new PositionTagged<object>(value, 0), false));
        }

    }

}
