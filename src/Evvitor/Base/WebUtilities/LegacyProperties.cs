using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using FrameworkServices = Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Base.WebUtilities
{
    /// <summary>
    /// A class which provides backwards comptible interface.
    /// </summary>
    public class LegacyProperties
    {
        #region Private fields

        /// <summary>
        /// Getters are kept rather than values so that every property read sees the current storage
        /// context, site configuration and culture at call time.
        /// </summary>
        private readonly Func<CultureInfo> _currentCultureGetter;
        private readonly Func<KeyValueConfigurationCollection> _sitePropertiesGetter;
        private readonly Func<IContext> _storageContextGetter;

        #endregion

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="LegacyProperties"/> class.
        /// </summary>
        /// <param name="storageContextGetter">The storage context getter.</param>
        /// <param name="sitePropertiesGetter">The site properties getter.</param>
        /// <param name="currentCultureGetter">The current culture getter.</param>
        public LegacyProperties(
            Func<IContext> storageContextGetter,
            Func<KeyValueConfigurationCollection> sitePropertiesGetter,
            Func<CultureInfo> currentCultureGetter)
        {
            // No null checks are made here; GetProperty tolerates a null context or site
            // configuration, and AllKeys tolerates both as well.
            _storageContextGetter = storageContextGetter;
            _sitePropertiesGetter = sitePropertiesGetter;
            _currentCultureGetter = currentCultureGetter;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the SelectionFilterElements. If this Property is not null only the given Items should be exported
        /// </summary>
        /// <value>
        /// The selection filter elements.
        /// </value>
        public List<IEntity> SelectionFilterElements { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a single selection filter element was selected for this export
        /// </summary>
        /// <value>
        ///   <c>true</c> if [single filter operation performed]; otherwise, <c>false</c>.
        /// </value>
        public bool SingleFilterOperationPerformed { get; set; }

        /// <summary>
        /// Gets the tool bar header link.
        /// </summary>
        /// <value>The tool bar header link.</value>
        public string ToolbarHeaderLink
        {
            // No fallback is given, so this returns null when no source defines the key.
            get { return this.GetProperty("ToolbarHeaderLink"); }
        }

        /// <summary>
        /// Gets or sets a custom text inserted in the toolbar.
        /// </summary>
        /// <value>The toolbar custom text.</value>
        public string ToolbarCustomText { get; set; }

        /// <summary>
        /// Gets or sets a custom array of text inserted in the toolbar in order.
        /// </summary>
        /// <value>The toolbar custom texts.</value>
        public static SortedDictionary<int, string> ToolbarCustomTexts { get; set; }

        /// <summary>
        /// Gets the Activate ne wstart page.
        /// </summary>
        /// <value>The Activate ne wstart page.</value>
        public bool ActivateNewStartPage
        {
            // A missing or unparsable value yields true, so the new start page is on unless a
            // source says "false".
            get { return this.GetPropertyBoolean("ActivateNewStartPage", true); }
        }

        /// <summary>
        /// Gets an the presentation properties in every storage.
        /// </summary>
        public IEnumerable<string> AllKeys
        {
            get
            {
                // Both getters are called before the validity check, so a getter that throws fails
                // even when the context is invalid.
                var context = _storageContextGetter();
                var siteProperties = _sitePropertiesGetter();

                // An invalid context yields no keys at all, even though GetProperty would still
                // find site and external values for such a context.
                if (context == null || !context.IsValid)
                    return Enumerable.Empty<string>();

                // Keys from the external fallback source are not listed here. Union already
                // removes duplicates; the comparison is ordinal, so keys differing only in case
                // appear twice.
                return (siteProperties?.AllKeys ?? Enumerable.Empty<string>()).Union(context.Properties.Properties.Keys).Distinct();
            }
        }

        /// <summary>
        /// Gets the alternative feedback in toolbar.
        /// </summary>
        /// <value>The alternative feedback in toolbar.</value>
        public string AlternativeFeedbackInToolbar
        {
            get { return this.GetProperty("AlternativeFeedbackInToolbar", string.Empty); }
        }

        /// <summary>
        /// Gets the alternative feedback in toolbar title.
        /// </summary>
        /// <value>The alternative feedback in toolbar title.</value>
        public string AlternativeFeedbackInToolbarTitle
        {
            get { return this.GetProperty("AlternativeFeedbackInToolbarTitle", string.Empty); }
        }

        /// <summary>
        /// Gets the base portal path.
        /// </summary>
        /// <value>The base portal path.</value>
        public string BasePortalPath
        {
            get { return this.GetProperty("BasePortalPath", string.Empty); }
        }

        /// <summary>
        /// A missing or unparsable value means empty diagrams are kept before export.
        /// </summary>
        public bool BeforeExportRemoveEmptyDiagrams
        {
            get { return this.GetPropertyBoolean("BeforeExportRemoveEmptyDiagrams", false); }
        }

        /// <summary>
        /// Gets the breadcrumb ignore symbol types list.
        /// </summary>
        /// <value>The breadcrumb ignore symbol types list.</value>
        public string BreadcrumbIgnoreCustomSymbolTypesList
        {
            get { return this.GetProperty("BreadcrumbIgnoreCustomSymbolTypesList", string.Empty); }
        }

        /// <summary>
        /// Gets the breadcrumb ignore models list.
        /// </summary>
        /// <value>The breadcrumb ignore models list.</value>
        public string BreadcrumbIgnoreModelsList
        {
            get { return this.GetProperty("BreadcrumbIgnoreModelsList", string.Empty); }
        }

        /// <summary>
        /// Gets the breadcrumb ignore symbol types list.
        /// </summary>
        /// <value>The breadcrumb ignore symbol types list.</value>
        public string BreadcrumbIgnoreSymbolTypesList
        {
            get { return this.GetProperty("BreadcrumbIgnoreSymbolTypesList", string.Empty); }
        }

        /// <summary>
        /// Gets the character per line in diagram.
        /// </summary>
        /// <value>The character per line in diagram.</value>
        public int CharacterPerLineInDiagram
        {
            get { return this.GetPropertyInteger("CharacterPerLineInDiagram", 0); }
        }

        /// <summary>
        /// Gets the chart series color.
        /// </summary>
        /// <value>The chart series color.</value>
        public string ChartSeriesColor
        {
            // The colour strings are returned as stored; nothing checks that they are valid colour
            // values.
            get { return this.GetProperty("ChartSeriesColor", "#02619A"); }
        }

        /// <summary>
        /// Gets the chart series hover color.
        /// </summary>
        /// <value>The chart series hover color.</value>
        public string ChartSeriesHoverColor
        {
            get { return this.GetProperty("ChartSeriesHoverColor", "#0381cc"); }
        }

        /// <summary>
        /// Gets a value indicating whether [consider group path for breadcrumb].
        /// </summary>
        /// <value>
        /// <c>true</c> if [consider group path for breadcrumb]; otherwise, <c>false</c>.
        /// </value>
        public bool ConsiderGroupPathForBreadcrumb
        {
            // Uses the boolean fallback of false, so the group path is ignored unless a source
            // holds "true".
            get { return this.GetPropertyBoolean("ConsiderGroupPathForBreadcrumb"); }
        }

        /// <summary>
        /// Gets a value indicating whether [create description].
        /// </summary>
        /// <value><c>true</c> if [create description]; otherwise, <c>false</c>.</value>
        public bool CreateDescription
        {
            get { return this.GetPropertyBoolean("CreateDescription", true); }
        }

        /// <summary>
        /// Gets a value indicating whether [create graphic].
        /// </summary>
        /// <value><c>true</c> if [create graphic]; otherwise, <c>false</c>.</value>
        public bool CreateGraphic
        {
            get { return this.GetPropertyBoolean("CreateGraphic", true); }
        }

        /// <summary>
        /// Gets a value indicating whether [create qr code].
        /// </summary>
        /// <value><c>true</c> if [create qr code]; otherwise, <c>false</c>.</value>
        public bool CreateQrCode
        {
            get { return this.GetPropertyBoolean("CreateQrCode", false); }
        }

        /// <summary>
        /// Gets a value indicating whether [create word handbook].
        /// </summary>
        /// <value><c>true</c> if [create word handbook]; otherwise, <c>false</c>.</value>
        [Obsolete("Evvitor Presentation no longer generates handbooks. Use Evvitor Document for this feature.")]
        public bool CreateWordHandbook
        {
            get { return this.GetPropertyBoolean("CreateWordHandbook", false); }
        }

        /// <summary>
        /// Gets the detail content custom HTML.
        /// </summary>
        /// <value>The detail content custom HTML.</value>
        public string DetailContentCustomHtml
        {
            get { return this.GetProperty("DetailContentCustomHtml", string.Empty); }
        }

        /// <summary>
        /// Gets the detail content meta tag1.
        /// </summary>
        /// <value>The detail content meta tag1.</value>
        public Tuple<string, string> DetailContentMetaTag1
        {
            get
            {
                // Any value that is not exactly one comma-separated pair falls back to two empty
                // strings; for example "name, content" gives ("name", "content"), while "a,b,c"
                // gives ("", "").
                var detailContentMetaTag1 = new Tuple<string, string>(string.Empty, string.Empty);
                var metaTagInfo1 = this.GetProperty("DetailContentMetaTag1", string.Empty).Split(',');
                if (metaTagInfo1.Length == 2)
                    detailContentMetaTag1 = new Tuple<string, string>(metaTagInfo1[0].Trim(), metaTagInfo1[1].Trim());

                return detailContentMetaTag1;
            }
        }

        /// <summary>
        /// Gets the detail content meta tag2.
        /// </summary>
        /// <value>The detail content meta tag2.</value>
        public Tuple<string, string> DetailContentMetaTag2
        {
            get
            {
                // Same rule as DetailContentMetaTag1: exactly two comma-separated parts, each
                // trimmed, or else two empty strings.
                var detailContentMetaTag2 = new Tuple<string, string>(string.Empty, string.Empty);
                var metaTagInfo2 = this.GetProperty("DetailContentMetaTag2", string.Empty).Split(',');
                if (metaTagInfo2.Length == 2)
                    detailContentMetaTag2 = new Tuple<string, string>(metaTagInfo2[0].Trim(), metaTagInfo2[1].Trim());

                return detailContentMetaTag2;
            }
        }

        /// <summary>
        /// Gets the diagram attribute display.
        /// </summary>
        /// <value>The diagram attribute display.</value>
        public DiagramDisplayFlags? DiagramAttributeDisplay
        {
            // Returns null when the key is missing or holds a value other than the four recognised
            // tokens.
            get { return this.GetPropertyDiagramDisplayFlags("DiagramAttributeDisplay"); }
        }

        /// <summary>
        /// Gets the extra breadcrumb link.
        /// </summary>
        /// <value>The extra breadcrumb link.</value>
        public string ExtraBreadcrumbLink
        {
            get { return this.GetProperty("ExtraBreadcrumbLink", ""); }
        }

        /// <summary>
        /// Gets the favorite delete URL.
        /// </summary>
        /// <value>The favorite delete URL.</value>
        public string FavoriteDeleteUrl
        {
            // The key is read as "FavoriteDeletetUrl" with this spelling, so a configuration entry
            // named "FavoriteDeleteUrl" is not found here.
            get { return this.GetProperty("FavoriteDeletetUrl", "cookies"); }
        }

        /// <summary>
        /// Gets the favorite export URL.
        /// </summary>
        /// <value>The favorite export URL.</value>
        public string FavoriteExportUrl
        {
            get { return this.GetProperty("FavoriteExportUrl", "cookies"); }
        }

        /// <summary>
        /// Gets the favorite import URL.
        /// </summary>
        /// <value>The favorite import URL.</value>
        public string FavoriteImportUrl
        {
            get { return this.GetProperty("FavoriteImportUrl", "cookies"); }
        }

        /// <summary>
        /// Gets the favorite roles export URL.
        /// </summary>
        /// <value>The favorite roles export URL.</value>
        public string FavoriteRolesExportUrl
        {
            get { return this.GetProperty("FavoriteRolesExportUrl", "cookies"); }
        }

        /// <summary>
        /// Gets the favorite roles import URL.
        /// </summary>
        /// <value>The favorite roles import URL.</value>
        public string FavoriteRolesImportUrl
        {
            get { return this.GetProperty("FavoriteRolesImportUrl", "cookies"); }
        }

        /// <summary>
        /// Gets the feedback fallback e mail.
        /// </summary>
        /// <value>The feedback fallback e mail.</value>
        public string FeedbackFallbackEMail
        {
            get { return this.GetProperty("FeedbackFallbackEMail", string.Empty); }
        }

        /// <summary>
        /// Gets the file extension.
        /// </summary>
        /// <value>The file extension.</value>
        public string FileExtension
        {
            get { return this.GetProperty("FileExtension", "html"); }
        }

        /// <summary>
        /// Gets a value indicating whether [flip breadcrumb display order].
        /// </summary>
        /// <value>
        /// <c>true</c> if [flip breadcrumb display order]; otherwise, <c>false</c>.
        /// </value>
        public bool FlipBreadcrumbDisplayOrder
        {
            get { return this.GetPropertyBoolean("FlipBreadcrumbDisplayOrder", false); }
        }

        /// <summary>
        /// Gets the name of the gauge one attribute.
        /// </summary>
        /// <value>The name of the gauge one attribute.</value>
        public string GaugeOneAttributeName
        {
            get { return this.GetProperty("GaugeOneAttributeName", "AT_STATE_1"); }
        }

        /// <summary>
        /// Gets the gauge one attribute value.
        /// </summary>
        /// <value>The gauge one attribute value.</value>
        public string GaugeOneAttributeValue
        {
            get { return this.GetProperty("GaugeOneAttributeValue", "AVT_RELEASED"); }
        }

        /// <summary>
        /// Gets the name of the gauge three attribute.
        /// </summary>
        /// <value>The name of the gauge three attribute.</value>
        public string GaugeThreeAttributeName
        {
            get { return this.GetProperty("GaugeThreeAttributeName", "AT_STATE_1"); }
        }

        /// <summary>
        /// Gets the gauge three attribute value.
        /// </summary>
        /// <value>The gauge three attribute value.</value>
        public string GaugeThreeAttributeValue
        {
            get { return this.GetProperty("GaugeThreeAttributeValue", "AVTX_NEW"); }
        }

        /// <summary>
        /// Gets the name of the gauge two attribute.
        /// </summary>
        /// <value>The name of the gauge two attribute.</value>
        public string GaugeTwoAttributeName
        {
            get { return this.GetProperty("GaugeTwoAttributeName", "AT_STATE_1"); }
        }

        /// <summary>
        /// Gets the gauge two attribute value.
        /// </summary>
        /// <value>The gauge two attribute value.</value>
        public string GaugeTwoAttributeValue
        {
            get { return this.GetProperty("GaugeTwoAttributeValue", "AVT_IN_PROC"); }
        }

        /// <summary>
        /// Gets the type of the graphic popup.
        /// </summary>
        /// <value>The type of the graphic popup.</value>
        public string GraphicPopupType
        {
            get { return this.GetProperty("GraphicPopupType", "png"); }
        }

        /// <summary>
        /// Gets the handbook file extension.
        /// </summary>
        /// <value>The handbook file extension.</value>
        public string HandbookFileExtension
        {
            get { return this.GetProperty("HandbookFileExtension", "doc"); }
        }

        /// <summary>
        /// Gets the header image link.
        /// </summary>
        /// <value>The header image link.</value>
        public string HeaderImageLink
        {
            get { return this.GetProperty("HeaderImageLink", "javascript:NavToStartPage();"); }
        }

        /// <summary>
        /// Gets a value indicating whether [hide assignment symbols].
        /// </summary>
        /// <value><c>true</c> if [hide assignment symbols]; otherwise, <c>false</c>.</value>
        public bool HideAssignmentSymbols
        {
            get { return this.GetPropertyBoolean("HideAssignmentSymbols", false); }
        }

        /// <summary>
        /// Gets the detail content attributes and values to hide.
        /// </summary>
        /// <value>The detail content attributes and values to hide.</value>
        public string HideDetailContentAttributeAndValues
        {
            get { return this.GetProperty("HideDetailContentAttributeAndValues"); }
        }

        /// <summary>
        /// Gets a value indicating whether [hide empty diagrams].
        /// </summary>
        /// <value><c>true</c> if [hide empty diagrams]; otherwise, <c>false</c>.</value>
        public bool HideEmptyDiagrams
        {
            get { return this.GetPropertyBoolean("HideEmptyDiagrams", true); }
        }

        /// <summary>
        /// Gets the attribute marking hidden empty diagrams.
        /// </summary>
        /// <value>The attribute marking hidden empty diagrams.</value>
        public string HideEmptyDiagramsAttribute
        {
            // This is a constant attribute name and not a configurable property.
            get { return "application/x-attribute.is-hidden-element"; }
        }

        /// <summary>
        /// Gets the high border.
        /// </summary>
        /// <value>The high border.</value>
        [Obsolete("Use HighlightBorderColor instead")]
        public string HighBorder
        {
            get { return HighlightBorderColor; }
        }

        /// <summary>
        /// Gets the highlight.
        /// </summary>
        /// <value>The highlight.</value>
        [Obsolete("Use HighlightColor instead.")]
        public string Highlight
        {
            get { return HighlightColor; }
        }

        /// <summary>
        /// Gets the highlight border color.
        /// </summary>
        /// <value>The highlight border color.</value>
        public string HighlightBorderColor
        {
            // The new key wins; the obsolete "HighBorder" key is read only when
            // "HighlightBorderColor" resolves to null.
            get { return GetProperty("HighlightBorderColor") ?? GetProperty("HighBorder"); }
        }

        /// <summary>
        /// Gets the color of the highlight.
        /// </summary>
        /// <value>The color of the highlight.</value>
        public string HighlightColor
        {
            // The obsolete "Highlight" key is consulted only when "HighlightColor" is null in
            // every source.
            get { return GetProperty("HighlightColor") ?? GetProperty("Highlight"); }
        }

        /// <summary>
        /// Gets the color of the highlight text.
        /// </summary>
        /// <value>The color of the highlight text.</value>
        public string HighlightTextColor
        {
            get { return GetProperty("HighlightTextColor"); }
        }

        /// <summary>
        /// Gets the hov border.
        /// </summary>
        /// <value>The hov border.</value>
        [Obsolete("Use HoverBorderColor instead.")]
        public string HovBorder
        {
            get { return HoverBorderColor; }
        }

        /// <summary>
        /// Gets the hover.
        /// </summary>
        /// <value>The hover.</value>
        [Obsolete("Use HoverColor instead.")]
        public string Hover
        {
            get { return HoverColor; }
        }

        /// <summary>
        /// Gets the hover border color.
        /// </summary>
        /// <value>The hover border color.</value>
        public string HoverBorderColor
        {
            // Unlike the other colour pairs, this property has no fallback to the obsolete
            // "HovBorder" key.
            get { return GetProperty("HoverBorderColor"); }
        }

        /// <summary>
        /// Gets the color of the hover.
        /// </summary>
        /// <value>The color of the hover.</value>
        public string HoverColor
        {
            // The obsolete "Hover" key is read only when "HoverColor" resolves to null.
            get { return GetProperty("HoverColor") ?? GetProperty("Hover"); }
        }

        /// <summary>
        /// Gets the color of the hover text.
        /// </summary>
        /// <value>The color of the hover text.</value>
        public string HoverTextColor
        {
            get { return GetProperty("HoverTextColor"); }
        }

        /// <summary>
        /// Gets the color of the inactive border.
        /// </summary>
        /// <value>The color of the inactive border.</value>
        public string InactiveBorderColor
        {
            get { return GetProperty("InactiveBorderColor"); }
        }

        /// <summary>
        /// Gets the color of the inactive.
        /// </summary>
        /// <value>The color of the inactive.</value>
        public string InactiveColor
        {
            get { return GetProperty("InactiveColor"); }
        }

        /// <summary>
        /// Gets the color of the inactive font.
        /// </summary>
        /// <value>The color of the inactive font.</value>
        public string InactiveFontColor
        {
            get { return GetProperty("InactiveFontColor"); }
        }

        /// <summary>
        /// Gets the index page pattern.
        /// </summary>
        /// <value>The index page pattern.</value>
        public string IndexPagePattern
        {
            // The "{lcid}" placeholder is returned literally; callers are expected to substitute
            // the culture's LCID.
            get { return this.GetProperty("IndexPagePattern", "Index_{lcid}.html"); }
        }

        /// <summary>
        /// Gets the lane relevant item types.
        /// </summary>
        /// <value>The lane relevant item types.</value>
        public SortedDictionary<string, List<Tuple<string, string, int>>> LaneRelevantItemTypes
        {
            get
            {
                // The format is "type:conn model,conn model;type:...". For example, "T1:C1 M1,C2
                // M2" gives T1 → [(C1,M1,MaxValue),(C2,M2,MaxValue)].
                var types = this.GetProperty("LaneRelevantItemTypes")?.Split(';');

                var laneRelevantItemTypeApplicabilities = new SortedDictionary<string, List<Tuple<string, string, int>>>();

                // When the key is missing, types is null; CheckNull presumably turns that into an
                // empty sequence.
                foreach (var type in types.CheckNull())
                {
                    // Entries without a colon are skipped silently. Text after a second colon is
                    // ignored, because only typeInfo[1] is used.
                    if (!type.Contains(':')) continue;

                    var typeInfo = type.Split(':');

                    foreach (var connectionAndModelInfo in typeInfo[1].Split(','))
                    {
                        // Pairs without a space are skipped. Only the first two space-separated
                        // tokens are used, so a doubled space yields an empty model name.
                        if (!connectionAndModelInfo.Contains(' ')) continue;

                        var info = connectionAndModelInfo.Split(' ');

                        // Repeated types accumulate into one list instead of overwriting each
                        // other; the SortedDictionary keeps the types in ordinal key order.
                        if (! laneRelevantItemTypeApplicabilities.ContainsKey(typeInfo[0]))
                            laneRelevantItemTypeApplicabilities[typeInfo[0]] = new List<Tuple<string, string, int>>();

                        // The third tuple item is always int.MaxValue; no value for it is read
                        // from the configuration.
                        laneRelevantItemTypeApplicabilities[typeInfo[0]].Add(Tuple.Create(info[0], info[1], int.MaxValue));
                    }
                }

                return laneRelevantItemTypeApplicabilities;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [multi assignment popup display model type].
        /// </summary>
        /// <value>
        /// <c>true</c> if [multi assignment popup display model type]; otherwise, <c>false</c>.
        /// </value>
        public bool MultiAssignmentPopupDisplayModelType
        {
            get { return this.GetPropertyBoolean("MultiAssignmentPopupDisplayModelType", false); }
        }

        /// <summary>
        /// Gets a value indicating whether to [open ext link if exist by on click].
        /// </summary>
        /// <value>
        /// <c>true</c> if [open ext link if exist by on click]; otherwise, <c>false</c>.
        /// </value>
        public bool OpenExtLinkIfExistByOnClick
        {
            get { return this.GetPropertyBoolean("OpenExtLinkIfExistByOnClick", false); }
        }

        /// <summary>
        /// Gets the pop up diagram max length.
        /// </summary>
        /// <value>The pop up diagram max length.</value>
        public int PopUpDiagramMaxLength
        {
            // A missing or non-integer value gives 300.
            get { return this.GetPropertyInteger("PopUpDiagramMaxLength", 300); }
        }

        /// <summary>
        /// Gets the name of the pop up diagram object attribute type.
        /// </summary>
        /// <value>The name of the pop up diagram object attribute type.</value>
        public string PopUpDiagramObjectAttributeTypeName
        {
            get { return this.GetProperty("PopUpDiagramObjectAttributeTypeName"); }
        }

        /// <summary>
        /// Gets the print folder path.
        /// </summary>
        /// <value>The print folder path.</value>
        public string PrintFolderPath
        {
            get { return this.GetProperty("PrintFolderPath", "Print"); }
        }

        /// <summary>
        /// Gets the print graphic file extension.
        /// </summary>
        /// <value>The print graphic file extension.</value>
        public string PrintGraphicFileExtension
        {
            get { return this.GetProperty("PrintGraphicFileExtension", "docx"); }
        }

        /// <summary>
        /// Gets the print graphic folder path.
        /// </summary>
        /// <value>The print graphic folder path.</value>
        public string PrintGraphicFolderPath
        {
            get { return this.GetProperty("PrintGraphicFolderPath", "Print"); }
        }

        /// <summary>
        /// Gets the name of the process objects without diagrams sub category.
        /// </summary>
        /// <value>The name of the process objects without diagrams sub category.</value>
        public string ProcessObjectsWithoutDiagramsSubCategory
        {
            get { return this.GetProperty("ProcessObjectsWithoutDiagramsSubCategory"); }
        }

        /// <summary>
        /// Gets a value indicating whether [remove line breaks].
        /// </summary>
        /// <value><c>true</c> if [remove line breaks]; otherwise, <c>false</c>.</value>
        public bool RemoveLineBreaks
        {
            get { return this.GetPropertyBoolean("RemoveLineBreaks", false); }
        }

        /// <summary>
        /// Gets the server assistes search marker.
        /// </summary>
        /// <value>The server assistes search marker.</value>
        public string ServerAssistedSearchMarker
        {
            get { return this.GetProperty("ServerAssistedSearchMarker", string.Empty); }
        }

        /// <summary>
        /// Gets a value indicating whether [show backward button in breadcrumb].
        /// </summary>
        /// <value>
        /// <c>true</c> if [show backward button in breadcrumb]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowBackwardButtonInBreadcrumb
        {
            get
            {
                // Prefers the correctly spelled key and falls back to the misspelled
                // "ShowBackwordButtonInBreadcrumb", so existing configurations keep working.
                if (this.DoesPropertyExist("ShowBackwardButtonInBreadcrumb"))
                    return this.GetPropertyBoolean("ShowBackwardButtonInBreadcrumb");
                else
                    return this.GetPropertyBoolean("ShowBackwordButtonInBreadcrumb");
            }
        }

        /// <summary>
        /// Gets a value indicating whether [show breadcrumb creation link].
        /// </summary>
        /// <value>
        /// <c>true</c> if [show breadcrumb creation link]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowBreadcrumbCreationLink
        {
            get { return this.GetPropertyBoolean("ShowBreadcrumbCreationLink"); }
        }

        /// <summary>
        /// Gets a value indicating whether [show chart].
        /// </summary>
        /// <value><c>true</c> if [show chart]; otherwise, <c>false</c>.</value>
        public bool ShowChart
        {
            get { return this.GetPropertyBoolean("ShowChart", true); }
        }

        /// <summary>
        /// Gets a value indicating whether [show detail name attribute as palette in editor mode].
        /// </summary>
        /// <value>
        /// <c>true</c> if [show detail name attribute as palette in editor mode]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowDetailNameAttributeAsPaletteInEditorMode { get { return this.GetPropertyBoolean("ShowDetailNameAttributeAsPaletteInEditorMode"); } }

        /// <summary>
        /// Gets a value indicating whether [show diagram view mode in toolbar].
        /// </summary>
        /// <value><c>true</c> if [show diagram view mode in toolbar]; otherwise, <c>false</c>.</value>
        public bool ShowDiagramViewModeInToolbar
        {
            get { return this.GetPropertyBoolean("ShowDiagramViewModeInToolbar", true); }
        }

        /// <summary>
        /// Gets a value indicating whether [show edit in toolbar].
        /// </summary>
        /// <value><c>true</c> if [show edit in toolbar]; otherwise, <c>false</c>.</value>
        public bool ShowEditInToolbar
        {
            get { return this.GetPropertyBoolean("ShowEditInToolbar", false); }
        }

        /// <summary>
        /// Gets a value indicating whether [show favorites in detail content].
        /// </summary>
        /// <value><c>true</c> if [show favorites in detail content]; otherwise, <c>false</c>.</value>
        public bool ShowFavoritesInDetailContent
        {
            get { return this.GetPropertyBoolean("ShowFavoritesInDetailContent", false); }
        }

        /// <summary>
        /// Gets a value indicating whether [show favorites in toolbar].
        /// </summary>
        /// <value><c>true</c> if [show favorites in toolbar]; otherwise, <c>false</c>.</value>
        public bool ShowFavoritesInToolbar
        {
            get { return this.GetPropertyBoolean("ShowFavoritesInToolbar", false); }
        }

        /// <summary>
        /// Gets a value indicating whether [show feedback in toolbar].
        /// </summary>
        /// <value><c>true</c> if [show feedback in toolbar]; otherwise, <c>false</c>.</value>
        public bool ShowFeedbackInToolbar
        {
            get { return this.GetPropertyBoolean("ShowFeedbackInToolbar", true); }
        }

        /// <summary>
        /// Gets a value indicating whether [show gauge one].
        /// </summary>
        /// <value><c>true</c> if [show gauge one]; otherwise, <c>false</c>.</value>
        public bool ShowGaugeOne
        {
            get { return this.GetPropertyBoolean("ShowGaugeOne", true); }
        }

        /// <summary>
        /// Gets a value indicating whether [show gauge three].
        /// </summary>
        /// <value><c>true</c> if [show gauge three]; otherwise, <c>false</c>.</value>
        public bool ShowGaugeThree
        {
            get { return this.GetPropertyBoolean("ShowGaugeThree", true); }
        }

        /// <summary>
        /// Gets a value indicating whether [show gauge two].
        /// </summary>
        /// <value><c>true</c> if [show gauge two]; otherwise, <c>false</c>.</value>
        public bool ShowGaugeTwo
        {
            get { return this.GetPropertyBoolean("ShowGaugeTwo", true); }
        }

        /// <summary>
        /// Gets a value indicating whether [show general link button].
        /// </summary>
        /// <value><c>true</c> if [show general link button]; otherwise, <c>false</c>.</value>
        public bool ShowGeneralLinkButton
        {
            get { return this.GetPropertyBoolean("ShowGeneralLinkButton", false); }
        }

        /// <summary>
        /// Gets a value indicating whether [show graphic popup in toolbar].
        /// </summary>
        /// <value><c>true</c> if [show graphic popup in toolbar]; otherwise, <c>false</c>.</value>
        public bool ShowGraphicPopupInToolbar
        {
            get { return this.GetPropertyBoolean("ShowGraphicPopupInToolbar", false); }
        }

        /// <summary>
        /// Gets a value indicating whether [show help button in toolbar].
        /// </summary>
        /// <value><c>true</c> if [show help button in toolbar]; otherwise, <c>false</c>.</value>
        public bool ShowHelpButtonInToolbar
        {
            get { return this.GetPropertyBoolean("ShowHelpButtonInToolbar", false); }
        }

        /// <summary>
        /// Gets a value indicating whether [show home button in toolbar].
        /// </summary>
        /// <value><c>true</c> if [show home button in toolbar]; otherwise, <c>false</c>.</value>
        public bool ShowHomeButtonInToolbar
        {
            get { return this.GetPropertyBoolean("ShowHomeButtonInToolbar", false); }
        }

        /// <summary>
        /// Gets a value indicating whether [show language in toolbar].
        /// </summary>
        /// <value><c>true</c> if [show language in toolbar]; otherwise, <c>false</c>.</value>
        public bool ShowLanguageInToolbar
        {
            get { return this.GetPropertyBoolean("ShowLanguageInToolbar", false); }
        }

        /// <summary>
        /// Gets a value indicating whether [show PDF button in toolbar].
        /// </summary>
        /// <value><c>true</c> if [show PDF button in toolbar]; otherwise, <c>false</c>.</value>
        public bool ShowPDFButtonInToolbar
        {
            get { return this.GetPropertyBoolean("ShowPDFButtonInToolbar", true); }
        }

        /// <summary>
        /// Gets a value indicating whether [show print popup in toolbar].
        /// </summary>
        /// <value><c>true</c> if [show print popup in toolbar]; otherwise, <c>false</c>.</value>
        public bool ShowPrintPopupInToolbar
        {
            get { return this.GetPropertyBoolean("ShowPrintPopupInToolbar", false); }
        }

        /// <summary>
        /// Gets a value indicating whether [show publishing date in toolbar].
        /// </summary>
        /// <value><c>true</c> if [show publishing date in toolbar]; otherwise, <c>false</c>.</value>
        public bool ShowPublishingDateInToolbar
        {
            get { return this.GetPropertyBoolean("ShowPublishingDateInToolbar", false); }
        }

        /// <summary>
        /// Gets a value indicating whether [show share point edit in toolbar].
        /// </summary>
        /// <value><c>true</c> if [show share point edit in toolbar]; otherwise, <c>false</c>.</value>
        public bool ShowSharePointEditInToolbar
        {
            get { return this.GetPropertyBoolean("ShowSharePointEditInToolbar", false); }
        }

        /// <summary>
        /// Gets a value indicating whether [show tile title in tile].
        /// </summary>
        /// <value><c>true</c> if [show tile title in tile]; otherwise, <c>false</c>.</value>
        public bool ShowTileTitleInTile
        {
            get { return this.GetPropertyBoolean("ShowTileTitleInTile", false); }
        }

        /// <summary>
        /// Gets a value indicating whether [standard accordion icons enabled].
        /// </summary>
        /// <value>
        /// <c>true</c> if [standard accordion icons enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool StandardAccordionIconsEnabled
        {
            get { return this.GetPropertyBoolean("StandardAccordionIconsEnabled", true); }
        }

        /// <summary>
        /// Gets the stop breadcrumb evaluation at model attribute.
        /// </summary>
        /// <value>The stop breadcrumb evaluation at model attribute.</value>
        public string StopBreadcrumbEvaluationAtModelAttribute
        {
            get { return this.GetProperty("StopBreadcrumbEvaluationAtModelAttribute", string.Empty); }
        }

        /// <summary>
        /// Gets the toggle details text.
        /// </summary>
        /// <value>The toggle details text.</value>
        public string ToggleDetailsText
        {
            // The key carries the culture's LCID, so the text is looked up per language, for
            // example "ToggleDetailsText:1033". There is no fallback to a language-neutral key.
            get { return this.GetProperty("ToggleDetailsText:" + _currentCultureGetter().LCID); }
        }

        /// <summary>
        /// Gets the toggle navigation text.
        /// </summary>
        /// <value>The toggle navigation text.</value>
        public string ToggleNavigationText
        {
            get { return this.GetProperty("ToggleNavigationText:" + _currentCultureGetter().LCID); }
        }

        /// <summary>
        /// Gets the toolbar header image.
        /// </summary>
        /// <value>The toolbar header image.</value>
        public string ToolbarHeaderImage
        {
            get { return this.GetProperty("ToolbarHeaderImage"); }
        }

        /// <summary>
        /// Gets the toolbar header title.
        /// </summary>
        /// <value>The toolbar header title.</value>
        public string ToolbarHeaderTitle
        {
            get { return this.GetProperty("ToolbarHeaderTitle"); }
        }

        /// <summary>
        /// Gets the toolbar header title2.
        /// </summary>
        /// <value>The toolbar header title2.</value>
        public string ToolbarHeaderTitle2
        {
            get { return this.GetProperty("ToolbarHeaderTitle2"); }
        }

        /// <summary>
        /// Gets the toolbar evvitor process path.
        /// </summary>
        /// <value>The toolbar evvitor process path.</value>
        public string ToolbarEvvitorProcessPath
        {
            get { return this.GetProperty("ToolbarEvvitorProcessPath", string.Empty); }
        }

        /// <summary>
        /// Gets a value indicating whether [use integrated start page].
        /// </summary>
        /// <value><c>true</c> if [use integrated start page]; otherwise, <c>false</c>.</value>
        public bool UseIntegratedStartPage
        {
            get { return this.GetPropertyBoolean("UseIntegratedStartPage", false); }
        }

        /// <summary>
        /// Gets the color of the watermark.
        /// </summary>
        /// <value>The color of the watermark.</value>
        public string WatermarkColor
        {
            get { return this.GetProperty("WatermarkColor"); }
        }

        /// <summary>
        /// Gets the color of the watermark hover.
        /// </summary>
        /// <value>The color of the watermark hover.</value>
        public string WatermarkHoverColor
        {
            get { return this.GetProperty("WatermarkHoverColor"); }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Determines whether the specified MetaInformation has key.
        /// </summary>
        /// <param name="propertyKey">The property key.</param>
        /// <returns><c>true</c> if the specified propertyKey has key; otherwise, <c>false</c>.</returns>
        public bool DoesPropertyExist(string propertyKey)
        {
            // A key counts as existing when any source, including the external fallback, yields a
            // non-null value. A stored empty string does not count in the storage, but it does
            // count in the site configuration.
            return propertyKey != null && this.GetProperty(propertyKey) != null;
        }

        /// <summary>
        /// Gets the property.
        /// </summary>
        /// <param name="propertyKey">The property key.</param>
        /// <param name="fallback">The fallback.</param>
        /// <returns>An instance of <see cref="string"/>.</returns>
        public string GetProperty(string propertyKey, string fallback = null)
        {
            // Lookup order is: storage context properties, then the external fallback service,
            // then the site configuration, and finally the caller's fallback.
            var context = _storageContextGetter();
            var siteProperties = _sitePropertiesGetter();

            if (context != null && context.IsValid)
            {
                var properties = context.Properties;

                if (properties != null)
                {
                    var property = properties[propertyKey];
                    // Empty storage values are treated as absent, so an empty string stored in the
                    // storage cannot override the lower sources.
                    if (!string.IsNullOrEmpty(property))
                        return property;
                }
            }

            var returnVal = FrameworkServices.ExternalServices.GetFallbackProperty(propertyKey);

            // The site configuration is consulted only when the external source returns null. An
            // empty string from the external source therefore wins over the site configuration.
            if (returnVal == null)
            {
                try
                {
                    // Indexing the configuration collection can throw, for example while
                    // configuration is loading; the exception is logged and the caller's fallback
                    // is used.
                    if (siteProperties != null && siteProperties[propertyKey] != null)
                        returnVal = siteProperties[propertyKey].Value;
                }
                #region Exception handling

                catch (Exception ex)
                {
                    FrameworkServices.Utilities.LoggingUtility.LogException(ex);
                }

                #endregion
            }

            return returnVal ?? fallback;
        }

        /// <summary>
        /// Gets the property boolean.
        /// </summary>
        /// <param name="propertyKey">The property key.</param>
        /// <param name="fallback">if set to <c>true</c> [fallback].</param>
        /// <returns>
        ///   <c>true</c> if [the specified property key contains property and its boolean]; otherwise, <c>false</c>.
        /// </returns>
        public bool GetPropertyBoolean(string propertyKey, bool fallback = false)
        {
            // Passing an empty fallback keeps TryParse away from null. Parsing accepts only "true"
            // or "false", in any case and with surrounding whitespace trimmed; anything else, such
            // as "1" or "yes", gives the fallback.
            var property = this.GetProperty(propertyKey, string.Empty);

            bool val;

            if (bool.TryParse(property, out val))
                return val;

            return fallback;
        }

        /// <summary>
        /// Gets the property diagram display flag.
        /// </summary>
        /// <param name="propertyKey">The property key.</param>
        /// <param name="fallback">The fallback.</param>
        /// <returns>Returns an instance of <see cref="DiagramDisplayFlags"/>.</returns>
        public DiagramDisplayFlags? GetPropertyDiagramDisplayFlags(string propertyKey, DiagramDisplayFlags? fallback = null)
        {
            // The match is exact and case-sensitive; "overlap" or " OVERLAP" returns the fallback.
            // A null value also falls through to the fallback.
            switch (this.GetProperty(propertyKey))
            {
                case "OVERLAP":
                    return DiagramDisplayFlags.AttributesOverlapShape;
                case "BREAK":
                    return DiagramDisplayFlags.AttributesAutoLineBreak;
                case "SHORTEN":
                    return DiagramDisplayFlags.AttributesShortened;
                case "ADJUST":
                    return DiagramDisplayFlags.AttributesResizeShape;
            }

            return fallback;
        }

        /// <summary>
        /// Gets the property integer.
        /// </summary>
        /// <param name="propertyKey">The property key.</param>
        /// <param name="fallback">The fallback.</param>
        /// <returns>Returns an instance of <see cref="Int32"/>.</returns>
        public int GetPropertyInteger(string propertyKey, int fallback = 0)
        {
            var str = this.GetProperty(propertyKey);

            int val;

            // Parses with the current culture. Non-numeric values, null, and values outside the
            // int range return the fallback.
            if (int.TryParse(str, out val))
                return val;

            return fallback;
        }

        /// <summary>
        /// Gets the property list.
        /// </summary>
        /// <param name="propertyKey">The property key.</param>
        /// <param name="separator">The separator.</param>
        /// <returns>Returns an instance of <see cref="List{String}"/>.</returns>
        public List<string> GetPropertyList(string propertyKey, char separator = ' ')
        {
            var str = this.GetProperty(propertyKey);

            // Returns null, not an empty list, when the value is missing or blank. Split keeps
            // empty entries, so "a  b" gives three items.
            if (string.IsNullOrWhiteSpace(str))
                return null;

            return str.Split(separator).ToList();
        }

        /// <summary>
        /// Gets the xml app setting property.
        /// </summary>
        /// <param name="propertyKey">The property key.</param>
        /// <param name="fallback">The fallback.</param>
        /// <returns>The xml app setting property.</returns>
        public string GetSiteProperty(string propertyKey, string fallback)
        {
            // Reads only the site configuration and bypasses the storage and the external source.
            string val = null;

            try
            {
                var properties = _sitePropertiesGetter();

                val = properties?[propertyKey]?.Value;
            }
            #region Exception handling

            catch (Exception ex)
            {
                FrameworkServices.Utilities.LoggingUtility.LogException(ex);
            }

            #endregion

            return val ?? fallback;
        }

        /// <summary>
        /// Tests the or interpret property.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// The parameter if it does not contain a placeholder, otherwise determines the value of the property defined in the placeholder..
        /// </returns>
        /// <remarks>Request property placeholder:
        /// <example>
        /// value = " {Property: customer }" the value is expanded to:"Big Company"
        /// value = "simple value" the value remains unchanged
        /// </example>
        /// </remarks>
        public string TestInterpretProperty(string value)
        {
            if (value == null)
                return value;

            var val = value.Trim();
            // The shortest accepted form is "{Property:x}", which is 12 characters. Trimmed
            // strings shorter than 11 characters are returned unchanged, and that also guards the
            // Substring calls below.
            if (val.Length < 11)
                return value;

            // The prefix comparison is case-sensitive and ordinal.
            if (!val.Substring(0, "{Property:".Length).Equals("{Property:"))
                return value;

            if (!val.Substring(val.Length - 1).Equals("}"))
                return value;

            // Takes the text between the prefix and the closing brace and trims it, so "{Property:
            // customer }" gives the key "customer".
            var keyName = val.Substring("{Property:".Length, val.Length - 1 - "{Property:".Length).Trim();

            // If the key cannot be resolved, the original, untrimmed placeholder text is returned
            // as the fallback.
            return GetProperty(keyName, value);
        }

        #endregion
    }
}
