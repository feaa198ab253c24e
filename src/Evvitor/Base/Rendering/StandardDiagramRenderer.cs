/*
 * Renders a diagram onto an ICanvas by turning each visible shape into a canvas symbol: a
 * connection line, a graphic, a text host, an embedded metafile image or a method-defined symbol
 * type. It then adds attribute labels, lanes, optional shape numbers and inactive colours, and
 * sorts all symbols by z-index. The static Render entry point builds a worker, renders, moves the
 * bounds to the origin, optionally inflates them and saves the image. Saving goes through the
 * nested SavingDelegatesContainer, which PrepareForNextRun resets at the start of each run. For
 * SVG output only, the container writes clickable rectangles, toggle scripts and group bookkeeping
 * into the output stream as each symbol is saved, so a run must be prepared before it saves.
 */
using Evvitor;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Syncfusion.Compression.Zip;
using Syncfusion.Licensing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// Each instance keeps a cloned options object, the context and release behaviour resolved at
    /// construction, and one saving container that is reused and reset by every instance Render
    /// call.
    /// </summary>
    public sealed class StandardDiagramRenderer : IDiagramRenderer
    {
        /// <summary>
        /// Runs once per AppDomain before the type is first used, so the Syncfusion license is
        /// registered before GetImage opens a Syncfusion ZipArchive.
        /// </summary>
        static StandardDiagramRenderer()
        {

            SyncfusionLicenseProvider.RegisterLicense(
      "YOUR-SYNCFUSION-LICENSE-KEY");
        }

        /// <summary>
        /// Passing null means the context is taken from the service locator and a default
        /// RenderingOptions is created.
        /// </summary>
        public StandardDiagramRenderer() : this(null) { }

        /// <summary>
        /// The context is resolved first from the options' context token and otherwise from the
        /// current IContextService. If neither yields one, _context and _releaseBehaviour stay
        /// null, and release-cycle tailoring in RenderSubStep3_ApplyTailoring is skipped.
        /// </summary>
        public StandardDiagramRenderer(RenderingOptions options)
        {
            _context = options?.ContextToken?.Context ??
                ServiceLocator.Current.GetService<IContextService>()?.Current;

            // The release behaviour is captured once here, so changes to the context after
            // construction do not reach tailoring.
            _releaseBehaviour = _context?.Behaviours?.ReleaseBehaviour;

            // Options are cloned because Render assigns Options.Method. Without the clone, that
            // assignment would write into the caller's options object.
            this.Options = options != null ? options.Clone() : new RenderingOptions();
            // One container per renderer. Render calls PrepareForNextRun on it before every run,
            // and the private SaveImage depends on that prepared state.
            _sdc = new SavingDelegatesContainer();
        }
        #region  Variables

        /// <summary>
        /// Used as the class part of the source string in every log entry written here.
        /// </summary>
        private const string CLASS_NAME = "StandardDiagramRenderer";
        /// <summary>
        /// Attribute type key under which an OLE shape keeps its zipped metafile blob, read by
        /// GetImage with the invariant culture.
        /// </summary>
        private const string MimeAttrAmlMetaFileBlob = "application/x-attribute.aml.metafile-blob";
        /// <summary>
        /// Lock object for the instance Render, so overlapping calls on one renderer cannot mix the
        /// shared Options and _sdc state.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly IContext _context;
        /// <summary>
        /// Null when no context or behaviours were found. IsInactive then returns false for every
        /// shape, and the release checks in tailoring are skipped.
        /// </summary>
        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;
        /// <summary>
        /// Holds per-run saving state such as the z-index counter, per-item shape counts and group
        /// maps. That state stays valid only until the next PrepareForNextRun.
        /// </summary>
        private readonly SavingDelegatesContainer _sdc;
        /// <summary>
        /// A nullable cache, so the first DefaultFont read builds the font and later reads return
        /// the stored value.
        /// </summary>
        private static FontInfo? _defaultFont;

        #endregion

        #region IDiagramRenderer Members

        /// <summary>
        /// Read in Render's catch block, where its context's event log is preferred over the system
        /// event log.
        /// </summary>
        public ContextToken ContextToken { get; set; }

        public bool NeedsPrecalculatedLayout => throw new NotImplementedException();

        /// <summary>
        /// The property itself cannot be reassigned, but the clone it refers to can be changed, as
        /// Render does when it sets Method.
        /// </summary>
        public RenderingOptions Options { get; }

        /// <summary>
        /// Gets the default font used when no font is given.
        /// </summary>
        internal static FontInfo DefaultFont
        {
            // Builds a FontInfo from a GDI+ Arial 10 font, forces the colour to black, and caches
            // the result in _defaultFont for all later reads.
            get
            {
                if (!_defaultFont.HasValue)
                {
                    FontInfo defaultFont;
                    // The GDI+ Font is disposed right after FromFont, so the cached FontInfo must
                    // not depend on the Font object staying alive.
                    using (Font font = new Font("Arial", 10f))
                    {
                        defaultFont = FontInfo.FromFont(font);
                        // FontInfo is a value type, so the colour is set on the local copy before
                        // it is stored in the cache.
                        defaultFont.Color = Color.Black;
                    }
                    _defaultFont = defaultFont;
                }

                // The fallback to FontInfo.Empty only applies when the cache is still unset after
                // the block above.
                return _defaultFont ?? FontInfo.Empty;
            }
        }

        /// <summary>
        /// Gets the role used to retrieve the items.
        /// </summary>
        private Role Role => (Options?.IsInEditingMode ?? false) ? Role.Editor : Role.Viewer;

        /// <summary>
        /// Builds a worker from the options, renders, and on success saves the canvas area from the
        /// origin to the diagram's far edge, plus any inflation. It returns the saved area in
        /// pixels. The canvas is disposed in the finally block whether rendering succeeds, fails or
        /// throws, so callers must not use it afterwards.
        /// </summary>
        public static bool Render(ICanvas canvas, IDiagram diagram, IMethod method, FontInfo font, CultureInfo culture, bool isVerticalLayout, RenderingOptions options, Stream stream, ImageFormat format, Encoding encoding, float scaling, SizeF? inflation, out System.Drawing.RectangleF canvasPixelBounds)
        {
            // The out value is set before the try block, so it holds RectangleF.Empty whenever the
            // method returns false or throws.
            canvasPixelBounds = RectangleF.Empty;
            try
            {
                var worker = new StandardDiagramRenderer(options);
                // The layout result is discarded. An empty font is replaced by DefaultFont inside
                // the instance Render, and that call also prepares worker._sdc, which SaveImage
                // below uses.
                if (worker.Render(canvas, diagram, method, font, culture, isVerticalLayout, out IDiagramLayoutControlling _))
                {
                    // Bounds
                    RectangleF bounds = canvas.Bounds;

                    // Make sure that the bounds start at the origin. Otherwise the
                    // image would lack the range in front of the diagram.
                    if (bounds.X > 0)
                    {
                        // Example: bounds X=50 and Width=300 become X=0 and Width=350. The margin
                        // left of the diagram stays in the image. A negative X is left unchanged.
                        bounds.Width += bounds.X;
                        bounds.X = 0;
                    };
                    // Same rule for the vertical axis. Y=40 and Height=200 become Y=0 and
                    // Height=240.
                    if (bounds.Y > 0)
                    {
                        bounds.Height += bounds.Y;
                        bounds.Y = 0;
                    };

                    // Inflate bounds
                    if (inflation != null)
                    {
                        // RectangleF.Inflate grows the rectangle on both sides. Inflation (10,20)
                        // turns 0,0,350,240 into -10,-20,370,280.
                        bounds.Inflate(inflation.Value);
                    }

                    // Save image
                    worker.SaveImage(canvas, stream, scaling, bounds);
                    // Converts the saved region from canvas units to pixels for the caller, after
                    // SaveImage has already written the image to the stream.
                    canvasPixelBounds = GraphicUtility.ToPixel(bounds);

                    return true;
                }

                // Reached when the instance Render returned false. That happens when the custom
                // renderer reported failure, or when an exception was caught because
                // Options.ThrowsExceptions is off.
                return false;
            }
            finally
            {
                (canvas as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Saves an already rendered canvas without a renderer instance. The saving container is
        /// built from the given options instead of a previous Render run. Null options become
        /// defaults, so no tailoring or assignment symbols are configured.
        /// </summary>
        public static void SaveImage(
            ICanvas canvas,
            Stream stream,
            float scaling,
            RectangleF clipBounds,
            IDiagram referenceDiagram,
            CultureInfo referenceCulture,
            RenderingOptions options)
        {
            // Checked explicitly because the canvas is the only argument this method dereferences
            // itself. The other arguments go on to PrepareForNextRun or canvas.SaveImage.
            if (canvas == null)
            {
                throw new ArgumentNullException("canvas");
            }

            if (options == null)
            {
                options = new RenderingOptions();
            }

            // Both flags go to canvas.SaveImage, which passes them back to
            // HandleSymbolSavingAction through SymbolSavingArgs.
            bool noAssignmentSymbol = options.NoAssignmentSymbol;
            bool isInEditingMode = options.IsInEditingMode;

            // A fresh container per call, so its render call counter is 1 and all click area ids
            // of this save start with "G1_". Group ids are never shared with any other save.
            var sdc = new SavingDelegatesContainer();
            sdc.PrepareForNextRun(
                referenceDiagram,
                referenceCulture,
               options.AssignmentSymbolPort,
                 options.RelativeAssignmentSymbolPath,
                options.AssignmentSymbolPixelSize,
                 options.IgnoredAssignmentModelTypes,
                options.OleImageAbsoluteSavePath,
                options.OleImageRelativeLinkPath,
                options.OpenExternalLinkInsteadOfDetailContentIfNoAssigmentExists,
                options.MultiAssignmentPopupDisplayModelType,
                options.AllowToggleAndDetailContentLink,
                options.CloseAllControlledAreas,
                options.ExportableDiagramPredicate,
                options.TailoringAttributeType,
                options.TailoringAttributeValue,
                options.InactiveColor,
                options.Method,
                options.TailorIfModelIsEmpty,
                options.TailoringEmptyModelWhitelist,
                options.InactiveBorderColor,
                options.InactiveFontColor,
                options.ContextToken);

            // The canvas calls HandleSymbolSavingAction for the symbols it writes. The handler
            // writes SVG fragments into this same stream with the encoding found in the args.
            canvas.SaveImage(stream, scaling, clipBounds, sdc.HandleSymbolSavingAction, noAssignmentSymbol, isInEditingMode, referenceDiagram);
        }

        /// <summary>
        /// Adjusts label to attribute.
        /// </summary>
        /// <param name="method">The <see cref="IMethod"/>.</param>
        /// <param name="attributeDisplay">The <see cref="IAttributeDisplay"/>.</param>
        /// <param name="image">The <see cref="Image"/>.</param>
        /// <param name="canvas">The <see cref="ICanvas"/>.</param>
        /// <param name="label">The <see cref="ILabel"/>.</param>
        /// <param name="position">The <see cref="PointF"/>.</param>
        /// <param name="size">The <see cref="SizeF"/>.</param>
        /// <param name="diagram">The <see cref="IDiagram"/>.</param>
        /// <param name="shape">The <see cref="IShape"/>.</param>
        /// <returns><c>true</c> if the label was adjusted; otherwise <c>false</c>.</returns>
        private static bool AdjustImageDisplay(
            IMethod method,
            IAttributeDisplay attributeDisplay,
            Image image,
            ICanvas canvas,
            ILabel label,
            PointF position,
            SizeF size,
            IDiagram diagram,
            IShape shape)
        {
            // Returns false when any input is missing or the method does not define the display's
            // attribute type. RenderLabel then removes the label it created. A null
            // attributeDisplay would throw at the Type access.
            if (method == null || image == null || string.IsNullOrEmpty(attributeDisplay.Type) || canvas == null || label == null ||
                !method.AttributeTypes.ContainsKey(attributeDisplay.Type))
            {
                return false;
            }
            else
            {
                // Position is absolute in canvas units, already computed from the display port and
                // label offset by RenderLabel. Size is the display's own size.
                label.CreateImage(image, position, size);
                return true;
            }
        }

        /// <summary>
        /// Adjusts label to symbol.
        /// </summary>
        /// <param name="method">The <see cref="IMethod"/>.</param>
        /// <param name="attributeDisplay">The <see cref="IAttributeDisplay"/>.</param>
        /// <param name="attribute">The <see cref="IAttribute"/>.</param>
        /// <param name="canvas">The <see cref="ICanvas"/>.</param>
        /// <param name="label">The <see cref="ILabel"/>.</param>
        /// <param name="diagram">The <see cref="IDiagram"/>.</param>
        /// <param name="shape">The <see cref="IShape"/>.</param>
        /// <param name="culture">The <see cref="CultureInfo"/>.</param>
        /// <param name="role">The <see cref="Role"/>.</param>
        /// <param name="defaultFont">The <see cref="FontInfo"/>.</param>
        /// <param name="removeLinebreaks">A value indicating whether to remove linebreaks.</param>
        /// <param name="autoLinebreakCharacterCount">A char count describing if a new line is needed.</param>
        /// <param name="diagramDisplayFlags">The <see cref="DiagramDisplayFlags"/>.</param>
        /// <param name="overwriteAttributeColor">A value indicating whether to overwrite the attribute color.</param>
        /// <param name="options">The <see cref="RenderingOptions"/>.</param>
        /// <returns><c>true</c> if the label was adjusted; otherwise <c>false</c>.</returns>
        private static bool AdjustSymbolDisplay(
            IMethod method,
            IAttributeDisplay attributeDisplay,
            IAttribute attribute,
            ICanvas canvas,
            ILabel label,
            IDiagram diagram,
            IShape shape,
            CultureInfo culture,
            Role role,
            FontInfo defaultFont,
            bool removeLinebreaks,
            int? autoLinebreakCharacterCount,
            DiagramDisplayFlags? diagramDisplayFlags,
            bool overwriteAttributeColor,
            RenderingOptions options)
        {
            // Same guard as AdjustImageDisplay, plus a null attribute. Any failing check makes
            // RenderLabel remove the empty label.
            if (method == null || attribute == null || string.IsNullOrEmpty(attributeDisplay.Type) || canvas == null || label == null ||
                !method.AttributeTypes.ContainsKey(attributeDisplay.Type))
            {
                return false;
            }
            else
            {
                // The method's attribute type maps the attribute's value to a pictogram. A null
                // result means this value has no pictogram, so no symbol label is kept.
                IAttributeSymbol attrSymbol = method.AttributeTypes[attributeDisplay.Type].GetSymbol(attribute);

                if (attrSymbol == null)
                {
                    return false;
                }

                // Create symbol type in canvas if it doesn't exist yet.
                ISymbolType symbolType = canvas.CreateSymbolType(attrSymbol);
                // CreateSymbolType registers the pictogram as a symbol type on the canvas. A null
                // result means the canvas could not provide one.
                if (symbolType == null)
                {
                    return false;
                }

                // Create symbol
                ISymbol symbol = label.CreateSymbol(symbolType);

                // Render symbol labels
                if (attrSymbol.DefaultAttributeDisplay != null)
                {
                    // Each default attribute display of the pictogram becomes a label on the
                    // nested symbol. It goes back through RenderLabel with the same shape, so the
                    // shape must be a RenderShape here as well.
                    foreach (AttributeDisplay attrDisplay in attrSymbol.DefaultAttributeDisplay)
                    {
                        // The AttributeDisplayWraper class that we use to render attribute displays from the method
                        // throws exceptions if you try to call most of the methods of AttributeDisplay. So we simply create
                        // this wrapper as a storable object (which is sometimes required by IFontStyle object) and carry
                        // the actual AttributeDisplay object with us.
                        AttributeDisplayWraper attrDisplayReady = new AttributeDisplayWraper(diagram.Storage, method, attrDisplay);
                        // A default display flagged ValueAsSymbol would lead back into this method
                        // through RenderLabel, one level deeper.
                        RenderLabel(diagram, shape, culture, role, symbol, method, canvas, defaultFont, removeLinebreaks, autoLinebreakCharacterCount, diagramDisplayFlags, attrDisplayReady, options, overwriteAttributeColor);
                    }
                }

                // True even when the pictogram has no default attribute displays. The label then
                // only hosts the symbol.
                return true;
            }
        }

        /// <summary>
        /// Gets display name for the item.
        /// </summary>
        /// <param name="storage">The <see cref="IStorage"/>.</param>
        /// <param name="method">The <see cref="IMethod"/>.</param>
        /// <param name="attributeType">The attribute type.</param>
        /// <param name="culture">The <see cref="CultureInfo"/>.</param>
        /// <returns>The display name.</returns>
        /// <exception cref="ParameterException">storage, method or culture is <c>null</c>.<para>- Or -</para><para>attributeType is empty.</para></exception>
        private static string GetDisplayName(IStorage storage, IMethod method, string attributeType, CultureInfo culture)
        {
            // Each null argument or a blank attribute type throws a ParameterException that names
            // the argument. Callers in RenderLabel rely on diagram.Storage being set.
            if (storage == null)
            {
                throw new ParameterException("storage", "GetDisplayName");
            }
            if (method == null)
            {
                throw new ParameterException("method", "GetDisplayName");
            }
            if (string.IsNullOrWhiteSpace(attributeType))
            {
                throw new ParameterException("attributeType", "GetDisplayName");
            }
            if (culture == null)
            {
                throw new ParameterException("culture", "GetDisplayName");
            }

            // An attribute type unknown to the method gives an empty name. A TypeName label then
            // reads ": value".
            if (!method.AttributeTypes.ContainsKey(attributeType))
            {
                return string.Empty;
            }

            if (method.AttributeTypes.TryGetValue(attributeType, out IAttributeType at))
            {
                // The name is localised for the given culture in the standard variant.
                return FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(at, storage, culture, CultureVariant.Standard);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets font info.
        /// </summary>
        /// <param name="method">The <see cref="IMethod"/>.</param>
        /// <param name="display">The <see cref="IAttributeDisplay"/>.</param>
        /// <param name="culture">The <see cref="CultureInfo"/>.</param>
        /// <param name="defaultFont">The default <see cref="FontInfo"/>.</param>
        /// <returns>The <see cref="FontInfo"/>.</returns>
        private static FontInfo GetFontInfo(IMethod method, IAttributeDisplay display, CultureInfo culture, FontInfo defaultFont)
        {
            // Font lookup order: the font for the requested culture, then the invariant culture
            // font, then the default. Example: with a German culture and only an invariant font
            // defined, the invariant font is used.
            FontInfo font;
            // display is dereferenced here before any null-conditional access below, so callers
            // must pass a display.
            IFontStyle fs = display.FontStyle;

            // Get font
            if (fs != null && fs.HasCultureFont(culture))
            {
                font = fs.GetCultureFont(culture);
            }
            else if (fs != null && fs.HasCultureFont(CultureInfo.InvariantCulture))
            {
                font = fs.GetCultureFont(CultureInfo.InvariantCulture);
            }
            else
            {
                font = defaultFont;
            }

            // Get font color
            if (display?.Shape?.Item != null)
            {
                // If the display's shape has an item whose type the method knows, an HTML colour
                // in its ATX_FONT_COLOR attribute replaces the font colour. AttributeDisplayWraper
                // returns a null Shape, so pictogram labels never get this override.
                if (method.ItemTypes.TryGetValue(display?.Shape?.Item.Type, out IItemType it))
                {
                    // The lambda assigns to the captured local, so the returned FontInfo carries
                    // the new colour. Because FontInfo is a value type, the caller's default font
                    // is not changed.
                    TryGetColor(it, display?.Shape?.Item, "ATX_FONT_COLOR", c =>
                    {
                        font.Color = c;
                    });
                }
            }

            return font;
        }

        /// <summary>
        /// Loads the attribute image from item.
        /// </summary>
        /// <param name="shape">The shape.</param>
        /// <returns><c>The image</c> if exists; otherwise <c>null</c>.</returns>
        private static Metafile GetImage(IShape shape)
        {
            // The blob may be stored either as raw bytes or as a Base64 string. Both forms are
            // turned into a byte array before unzipping.
            object value = StorageUtility.GetAttributeValue(shape.Item, MimeAttrAmlMetaFileBlob, CultureInfo.InvariantCulture);
            if (null != value)
            {
                try
                {
                    byte[] contents = value as byte[];
                    if (contents == null)
                    {
                        // Any non-byte value is converted through ToString, so the attribute must
                        // hold valid Base64 text. Otherwise the catch below returns null.
                        contents = Convert.FromBase64String(value.ToString());
                    }

                    // The bytes hold a zip archive. The metafile is read from one fixed entry by
                    // name.
                    using (MemoryStream s = new MemoryStream(contents))
                    {
                        using (ZipArchive zipArchive = new ZipArchive())
                        {
                            zipArchive.Open(s, false);
                            // The Metafile is built from the entry's data stream while the archive
                            // is still open.
                            return new Metafile(zipArchive["aris.dat"].DataStream);
                        }
                    }
                }
                catch { }
            }

            // Returned when the attribute is missing or any step of decoding, unzipping or
            // metafile creation threw. The OLE case of standard rendering then creates no symbol
            // for the shape.
            return null;
        }

        /// <summary>
        /// Gets verified shape type key.
        /// </summary>
        /// <param name="method">The <see cref="IMethod"/>.</param>
        /// <param name="shape">The <see cref="IShape"/>.</param>
        /// <param name="log">The <see cref="IEventLog"/>.</param>
        /// <returns>Verified shape type key.</returns>
        private static string GetVerifiedShapeTypeKey(IMethod method, IShape shape, IEventLog log)
        {
            // Prefers the custom shape type from GetSymbolGuid when the method knows it. Otherwise
            // it falls back to the shape's own type and logs a warning that names both keys. Both
            // keys are upper-cased first, so lookups only hit keys stored upper-case in
            // method.ShapeTypes or in a case-insensitive dictionary.
            string result = string.Empty;
            var shapeType = shape.Type?.ToUpper();
            var customShapeType = (GetSymbolGuid(shape) ?? string.Empty).ToUpper();

            // Example: a custom type "x1" unknown to the method and shape type "st_a" give the
            // result "ST_A", with a warning that names X1 and ST_A.
            if (!string.IsNullOrEmpty(customShapeType))
            {
                if (method.ShapeTypes.ContainsKey(customShapeType))
                {
                    result = customShapeType;
                }
                else
                {
                    log?.LogEvent(
                            AssemblyInfo.MyAssembly.AssemblyTitle + $".{CLASS_NAME}.GetVerifiedShapeTypeKey",
                            TraceEventType.Warning,
                            0,
                            Resources.MSG_UNKNOWN_SHAPE_TYPE,
                            customShapeType,
                            shapeType);

                    result = shapeType;
                }
            }
            else
            {
                result = shapeType;
            }

            // A second warning when even the final key is unknown. The caller then fails to find
            // the shape type as well, so no symbol is created.
            if (!string.IsNullOrEmpty(result) && !method.ShapeTypes.ContainsKey(result))
            {
                log?.LogEvent(AssemblyInfo.MyAssembly.AssemblyTitle + $":{CLASS_NAME}.GetVerifiedShapeTypeKey", TraceEventType.Warning, 0, Resources.MSG_NO_SHAPE_TYPE_FOUND);
            }

            // result is null when the shape has no type and no custom type. It is then turned into
            // an empty string, which the caller's dictionary lookups can take.
            return result ?? string.Empty;
        }

        /// <summary>
        /// Gets z index value for given shape.
        /// </summary>
        /// <param name="shape">The shape we obtained from renderer.</param>
        /// <returns>z index value.</returns>
        private static int GetZIndex(ISymbol shape, bool isRight, ref int renderedShapePreference)
        {
            // short.MinValue marks a symbol whose tag gives no z-index. Since SortSymbols compares
            // by difference, such symbols come before every symbol with a real z-index.
            const int NotProvided = short.MinValue;
            int result = NotProvided;

            //---////
            // Case 1: HotZone creates a IZIndexed internaly and we can get it that way...
            if (shape?.Tag is IZIndexed zIndexed)
            {
                // Tags that carry their own z-index take precedence over everything else.
                result = zIndexed.ZIndex;
            }
            else
            {
                IShape shapeFromIShape = shape?.Tag as IShape;

                if (shapeFromIShape == null)
                {
                    //---////
                    // Case 2: So called rendered shapes, overwrites IZIndexed.ZIndex
                    // We have to do one more step, getting the original shape through IRenderedShape and then the IZIndexed.
                    // Unfortunatly the original shape could be the same...
                    if (shape?.Tag is IRenderedShape renderedShape)
                    {
                        // Only the rendered-shape case touches the shared counter. The left symbol
                        // increments it and the right symbol decrements it. If both are rendered
                        // shapes the effects cancel to 0. If only the left one is, the value
                        // becomes +1.
                        if (isRight)
                            renderedShapePreference--;
                        else
                            renderedShapePreference++;

                        // The z-index then comes from the original shape behind the rendered
                        // shape, through the final step below.
                        shapeFromIShape = renderedShape.OriginalShape;
                    }
                    //---////
                    // Case 3: Hardcoded stuff, used by groups.
                    else if (shape?.Tag is int assignedShapeZIndex)
                    {
                        // Integer tags are taken as a z-index directly and skip the final IShape
                        // step.
                        result = assignedShapeZIndex;
                    }
                }

                //---////
                // Final step, we have IShape because...
                // Case 1: Not a symbol and not a IRenderedShape
                // Case 2: Original shape out of IRenderedShape
                if (shapeFromIShape != null)
                    result = shapeFromIShape.ZIndex;
            }

            // With a plain IShape tag the shape's ZIndex is used. Tags of any other type keep the
            // NotProvided marker.
            return result;
        }

        /// <summary>
        /// Determines whether is item inactive.
        /// </summary>
        /// <param name="type">The <see cref="ReleaseCycleElementType"/>.</param>
        /// <param name="releaseBehaviour">The <see cref="ReleaseCycleBehaviourBase"/>.</param>
        /// <param name="item">The <see cref="IItem"/>.</param>
        /// <param name="token">The <see cref="ContextToken"/>.</param>
        /// <returns><c>true</c> if item is inactive; otherwise <c>false</c>.</returns>
        private static bool IsInactive(ReleaseCycleElementType type, ReleaseCycleBehaviourBase releaseBehaviour, IItem item, ContextToken token)
        {
            // Any missing input counts as active, so a renderer without a release behaviour never
            // greys out shapes through this check.
            if (type == null || releaseBehaviour == null || item == null || token == null)
            {
                return false;
            }

            IEntity entity = item;
            // Render items are unwrapped to their base entity, so the checks below run against the
            // stored entity rather than the render wrapper.
            if (item is RenderItem renderItem)
            {
                entity = renderItem.BaseEntity ?? item;
            }

            // A version entity is inactive exactly when the release behaviour reports its state as
            // expired. Role and release checks do not apply to it.
            if (type.SupportsVersions && entity.Type == type.VersionType)
            {
                return releaseBehaviour.IsInStateExpired(entity);
            }

            // Apart from versions, only element containers of this release-cycle type can be
            // inactive.
            if (entity.Type != type.ElementContainerType)
            {
                return false;
            }

            // Only the Access and Viewer roles see inactivity. For any other role, such as Editor,
            // the shape stays active.
            if (!token.Role.In(Role.Access, Role.Viewer))
            {
                return false;
            }

            var recyType = releaseBehaviour.GetReleaseCycleElementType(entity);

            if (recyType == null)
            {
                return false;
            }

            // With variants, the shape is inactive only if none of its version containers has a
            // released version visible to the token's role and user. Example: two containers where
            // one has a released version give an active shape.
            if (recyType.SupportsVariants)
            {
                foreach (IItem version in releaseBehaviour.GetVersionContainers(entity))
                {
                    if (releaseBehaviour.GetLatestReleasedVersionEntity(version, token.Role, token.User) != null)
                        return false;
                }

                return true;
            }
            // Without variants, the container itself is inactive when it has no released version
            // for this role and user.
            return releaseBehaviour.GetLatestReleasedVersionEntity(entity, token.Role, token.User) == null;
        }

        /// <summary>
        /// Removes AML line breaks but leaves Windows line breaks.
        /// </summary>
        /// <param name="value">The value which have to be replaced.</param>
        /// <returns>The result string.</returns>
        private static string RemoveLineBreaks(string value)
        {
            // Null and empty values are returned unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Hyphenated breaks are removed before the plain breaks are turned into spaces.
            // Example: "Pro-\r\ncess\nstep" becomes "Process step". If plain breaks were replaced
            // first, "-\r\n" would end as "- ".
            value = value.Replace("-\r\n", string.Empty);
            value = value.Replace("-\n", string.Empty);
            value = value.Replace("-\r", string.Empty);

            // "\r\n" is replaced before the single characters, so a Windows break becomes one
            // space rather than two.
            value = value.Replace("\r\n", " ");
            value = value.Replace("\n", " ");
            value = value.Replace("\r", " ");

            return value;
        }

        /// <summary>
        /// Renders the lanes in the canvas.
        /// </summary>
        /// <param name="canvas">The <see cref="ICanvas"/> where the lanes have to be rendered.</param>
        /// <param name="diagram">The source <see cref="IDiagram"/>.</param>
        /// <param name="lanePen">The lane pen.</param>
        /// <param name="useLaneColors">Value indicating whether to use lane colors.</param>
        private static void RenderLanes(ICanvas canvas, IDiagram diagram, PenInfo lanePen, bool useLaneColors)
        {
            // Lanes come from the diagram as passed to this method, which in standard rendering is
            // the laid-out diagram.
            var lanes = diagram.GetLanes();

            // Render lanes
            if (lanes.Skip(2).IsNotEmpty())
            {
                // oldStyle is never set to false, so the clipping logic in both loops always runs.
                bool oldStyle = true;
                RectangleF bounds = canvas.Bounds;
                // Stays Floating until a lane of type LT_DEFAULT is seen. It is then set to the
                // direction opposite to that lane's orientation and decides which extent the
                // second loop clips. range is the margin in canvas units allowed past the diagram
                // bounds.
                LaneOrientation laneOrientation = LaneOrientation.Floating;
                float range = 200;
                List<ISymbol> symbols = new List<ISymbol>();

                foreach (ILane lane in lanes)
                {
                    if (oldStyle)
                    {
                        // Is horizontal?
                        if (lane.Orientation == LaneOrientation.RowLike)
                        {
                            // Lane width is layout specific
                            if (lane.Type == "LT_DEFAULT")
                            {
                                laneOrientation = LaneOrientation.ColumnLike;
                            }
                            // Row-like lanes that start below the diagram bounds captured before
                            // the loop get no symbol.
                            if (lane.Position.Y > bounds.Bottom)
                            {
                                continue;
                            }
                        }
                        // Is vertical?
                        else if (lane.Orientation == LaneOrientation.ColumnLike)
                        {
                            // Lane width is layout specific
                            if (lane.Type == "LT_DEFAULT")
                            {
                                laneOrientation = LaneOrientation.RowLike;
                            }
                            // Column-like lanes that start right of the bounds are skipped in the
                            // same way.
                            if (lane.Position.X > bounds.Right)
                            {
                                continue;
                            }
                        }
                    }

                    // Created with empty pen and brush, which are replaced below.
                    ISymbol symbol = canvas.CreateRectangle(lane.Position, lane.Size, SizeF.Empty, PenInfo.Empty, BrushInfo.Empty);
                    // The lane becomes the symbol's tag, so later steps that read symbol tags see
                    // an ILane rather than a shape.
                    symbol.Tag = lane;

                    if (useLaneColors)
                    {
                        // The lane's own pen is sanitized against the single lanePen. An empty
                        // lane pen becomes lanePen, and a pen with no colour keeps its style and
                        // width but takes lanePen's colour.
                        symbol.Pens = SanitizePens(new PenInfo[] { lane.Pen },
                                    new[] { lanePen }.ToList().AsReadOnly(), false);
                        symbol.Brushes = new BrushInfo[] { lane.Brush };
                    }
                    else
                    {
                        symbol.Pens = new[] { lanePen };
                        // Without persistent lane colours, lanes get the common pen and a
                        // transparent fill, so shapes behind them stay visible.
                        symbol.Brushes = new BrushInfo[] { BrushInfo.FromBrush(Brushes.Transparent) };
                    }

                    symbols.Add(symbol);
                }

                foreach (var x in symbols)
                {
                    // A zero or negative extent becomes the full canvas width or height, as
                    // canvas.Bounds reports them at this point.
                    x.Size = new SizeF(x.Size.Width <= 0.0f ? canvas.Bounds.Width : x.Size.Width, x.Size.Height <= 0.0f ? canvas.Bounds.Height : x.Size.Height);

                    if (oldStyle)
                    {
                        if (laneOrientation == LaneOrientation.ColumnLike)
                        {
                            // Example: bounds.Bottom 1000 and a lane at Y=100 with height 5000
                            // exceed 1200, so the height is cut to 1100 and the lane ends 200
                            // units below the diagram.
                            if (x.Position.Y + x.Size.Height > bounds.Bottom + range)
                            {
                                x.Size = new SizeF(x.Size.Width, bounds.Bottom + range - x.Position.Y);
                            }
                        }
                        else if (laneOrientation == LaneOrientation.RowLike)
                        {
                            // Same clipping horizontally. With bounds.Right 800, a lane at X=50
                            // and width 3000 gets width 950.
                            if (x.Position.X + x.Size.Width > bounds.Right + range)
                            {
                                x.Size = new SizeF(bounds.Right + range - x.Position.X, x.Size.Height);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renders the shape numbers.
        /// </summary>
        /// <param name="canvas">The <see cref="ICanvas"/> on which the <see cref="IShape"/>s should be rendered.</param>
        /// <param name="font">The <see cref="FontInfo"/>.</param>
        /// <param name="isVerticalLayout">Value indicating the layout orientation.</param>
        private static void RenderSubStep2_CalculateShapeNumbersAndShowAsLabels(ICanvas canvas, FontInfo font, bool isVerticalLayout)
        {
            // remember dictionary of canvas symbols to diagram shapes
            var symbolToShape = canvas.Symbols
                .Where(x =>
                {
                    // Keeps symbols tagged with a structure-building shape, or with a rendered
                    // shape whose original shape is structure-building. Symbols with any other tag
                    // are not numbered.
                    var xShape = x.Tag as IShape;

                    if (xShape == null || !xShape.IsStructureBuilding())
                    {
                        var xRenderedShape = x.Tag as IRenderedShape;

                        if (xRenderedShape != null)
                        {
                            var xRenderedShapeOriginalShape = xRenderedShape.OriginalShape;

                            if (xRenderedShapeOriginalShape == null)
                                return false;

                            return xRenderedShapeOriginalShape.IsStructureBuilding();
                        }

                        return false;
                    }

                    return true;
                })
                .ToDictionary(x =>
                {
                    // The dictionary maps each shape to its symbol. ToDictionary throws
                    // ArgumentException if two kept symbols resolve to the same shape, so each
                    // such shape may appear on only one kept symbol.
                    var xShape = x.Tag as IShape;

                    if (xShape == null)
                        return ((IRenderedShape)x.Tag).OriginalShape;

                    return xShape;
                });

            // sort shapes in diagram top-down or left-to-right
            var shapesSorter = new DiagramShapesSorter(symbolToShape.Keys.ToList(), isVerticalLayout);

            var symbolsInLayoutOrder = symbolToShape.OrderBy(kvp => kvp.Key, shapesSorter);

            // go through measurement processes in layout order
            int shapeNumber = 1;
            foreach (var (shape, symbol) in symbolsInLayoutOrder)
            {
                if (shape.IsStructureBuilding())
                {
                    // add tag telling the shape number
                    var label = symbol.CreateLabel();
                    // Numbers are consecutive from 1 in sorted order. Example: three
                    // structure-building shapes get "1", "2" and "3".
                    label.PlainText = string.Format("{0}", shapeNumber++);
                    label.Port = AttributeDisplayPort.InsideTopRight;
                    // With port InsideTopRight, an x offset of the symbol width and right
                    // alignment, the number sits 5 units below the top edge.
                    label.Offset = new PointF(symbol.Size.Width, 5.0f);
                    var shapeNumberFont = font;
                    // FontInfo is a value type, so colouring this copy black leaves the caller's
                    // font untouched.
                    shapeNumberFont.Color = Color.Black;
                    label.Font = shapeNumberFont;
                    label.Alignment = AttributeDisplayAlignment.Right;
                }
            }
        }

        /// <summary>
        /// Renders the sorted symbols.
        /// </summary>
        /// <param name="canvas">The <see cref="ICanvas"/> where the symbols have to be sorted.</param>
        private static void RenderSubStep4_SortSymbols(ICanvas canvas)
        {
            // The comparer gives a negative result when left belongs before right.
            // Foreground-fixed symbols go after all non-foreground symbols. Two symbols with the
            // same fixation class are ordered by z-index, and ties fall back to the rendered-shape
            // counter.
            canvas.SortSymbols((left, right) =>
            {
                // A new counter for each comparison. After both GetZIndex calls it is +1, 0 or -1,
                // depending on which side holds a rendered shape.
                int microZIndex = 0;
                int zIndexOfLeftSymbol = GetZIndex(left, false, ref microZIndex);   // ++
                int zIndexOfRightSymbol = GetZIndex(right, true, ref microZIndex);  // --

                // to ensure that fixation is always on top of other shapes we need
                // to modify comparison function for this two cases
                if (left is IFixed leftIsFixed)
                {
                    if (leftIsFixed.Fixation == Fixation.Foreground)
                    {
                        if (right is IFixed rightIsFixed)
                        {
                            if (rightIsFixed.Fixation == Fixation.Foreground)
                            {
                                if (zIndexOfLeftSymbol != zIndexOfRightSymbol)
                                {
                                    // Example: two foreground symbols with z-index 5 and 3 give 2,
                                    // so the left symbol comes after the right one.
                                    return zIndexOfLeftSymbol - zIndexOfRightSymbol;
                                }
                                else
                                {
                                    return microZIndex;
                                }
                            }
                            else
                            {
                                // A foreground left symbol always comes after a non-foreground
                                // right symbol, whatever the z-indices.
                                return 1;
                            }
                        }
                        else
                        {
                            return 1;
                        }
                    }
                }
                if (right is IFixed rightIsFixed2)
                {
                    if (rightIsFixed2.Fixation == Fixation.Foreground)
                    {
                        if (left is IFixed leftIsFixed2)
                        {
                            if (leftIsFixed2.Fixation == Fixation.Foreground)
                            {
                                if (zIndexOfLeftSymbol != zIndexOfRightSymbol)
                                {
                                    return zIndexOfLeftSymbol - zIndexOfRightSymbol;
                                }
                                else
                                {
                                    return microZIndex;
                                }
                            }
                            else
                            {
                                // The mirror case: a non-foreground left symbol comes before a
                                // foreground right symbol.
                                return -1;
                            }
                        }
                        else
                        {
                            return -1;
                        }
                    }
                }
                if (left is IFixed leftIsFixed3)
                {
                    // Reached only when neither side is foreground-fixed. Background and Default
                    // fixation count as the same class here.
                    if (leftIsFixed3.Fixation.In(Fixation.Background, Fixation.Default))
                    {
                        if (right is IFixed rightIsFixed3)
                        {
                            if (rightIsFixed3.Fixation.In(Fixation.Background, Fixation.Default))
                            {
                                if (zIndexOfLeftSymbol != zIndexOfRightSymbol)
                                {
                                    return zIndexOfLeftSymbol - zIndexOfRightSymbol;
                                }
                                else
                                {
                                    return microZIndex;
                                }
                            }
                            else
                            {
                                return 1;
                            }
                        }
                        else
                        {
                            // A Background- or Default-fixed left symbol against a right symbol
                            // outside that class returns 1, which places the left symbol later.
                            return 1;
                        }
                    }
                }
                if (right is IFixed rightIsFixed4)
                {
                    if (rightIsFixed4.Fixation.In(Fixation.Background, Fixation.Default))
                    {
                        if (left is IFixed leftIsFixed4)
                        {
                            if (leftIsFixed4.Fixation.In(Fixation.Background, Fixation.Default))
                            {
                                if (zIndexOfLeftSymbol != zIndexOfRightSymbol)
                                {
                                    return zIndexOfLeftSymbol - zIndexOfRightSymbol;
                                }
                                else
                                {
                                    return microZIndex;
                                }
                            }
                            else
                            {
                                return -1;
                            }
                        }
                        else
                        {
                            // The mirror of the case above returns -1.
                            return -1;
                        }
                    }
                }

                // Neither side is fixed at this point. With equal z-indices, a TypedSymbol comes
                // after any other symbol. Two symbols of the same kind are decided by the
                // rendered-shape counter.
                if (zIndexOfLeftSymbol == zIndexOfRightSymbol)
                {
                    if (left is TypedSymbol && !(right is TypedSymbol))
                    {
                        return 1;
                    }
                    if (right is TypedSymbol && !(left is TypedSymbol))
                    {
                        return -1;
                    }
                    // Example: equal z-index 4, left tagged with a rendered shape and right with a
                    // plain shape give +1, so the rendered shape comes after its plain neighbour.
                    return microZIndex;
                }
                else
                {
                    // Z-indices come from short-range values or shape ZIndex properties, and their
                    // difference is the comparison result.
                    return zIndexOfLeftSymbol - zIndexOfRightSymbol;
                }
            });
        }

        /// <summary>
        /// Removes default pens.
        /// </summary>
        /// <param name="pens">The <see cref="IEnumerable{PenInfo}"/>.</param>
        /// <param name="defaultPens">The default <see cref="IReadOnlyCollection{PenInfo}"/>.</param>
        /// <param name="forceDefaultMethodSymbols">Renders diagram with default colors.</param>
        /// <returns>The <see cref="PenInfo"/> array with empty pens filled with default ones.</returns>
        /// <exception cref="ArgumentNullException">pens is <c>null</c>.</exception>
        private static PenInfo[] SanitizePens(PenInfo[] pens, ReadOnlyCollection<PenInfo> defaultPens, bool forceDefaultMethodSymbols = false)
        {
            // Without forcing, each empty pen takes the default at the current output index, and a
            // pen without colour keeps its style and width but takes the default colour (black if
            // there is none). Example: pens [red, Empty, Empty] with defaults [D0, D1] give [red,
            // D1]. The third pen finds no default left, and the loop stops.
            if (pens == null)
            {
                throw new ArgumentNullException("pens");
            }

            List<PenInfo> result = new List<PenInfo>();
            foreach (PenInfo pen in pens)
            {
                // Skip check for default symbols cause they could be induvidually set in their logic
                if (!forceDefaultMethodSymbols)
                {
                    if (pen.IsEmpty)
                    {
                        if (defaultPens == null || defaultPens.Count <= result.Count)
                        {
                            // The break drops every later pen, not only this one. With null
                            // defaults, output ends at the first empty pen.
                            break;
                        }
                        result.Add(defaultPens[result.Count]);
                    }
                    else if (pen.Color.IsEmpty)
                    {
                        Color color = defaultPens != null && defaultPens.Count > result.Count ?
                            defaultPens[result.Count].Color : Color.Black;
                        result.Add(new PenInfo(pen.Style, pen.Width, color));
                    }
                    else
                    {
                        result.Add(pen);
                    }
                }
                else
                {
                    // When forced, a default at the current index is added first. A pen with no
                    // colour then adds a second entry, so the output can hold more pens than the
                    // input.
                    if (defaultPens != null && defaultPens.Count > result.Count)
                    {
                        result.Add(defaultPens[result.Count]);
                    }
                    if (pen.Color.IsEmpty)
                    {
                        Color color = defaultPens != null && defaultPens.Count > result.Count ?
                            defaultPens[result.Count].Color : Color.Black;
                        result.Add(new PenInfo(pen.Style, pen.Width, color));
                    }
                }
            }

            // A null-valued pen is added only when nothing was collected and there are no
            // defaults, so callers that read pens[0] get an element in that case.
            if (result.Count == 0 && defaultPens == null)
            {
                result.Add(new PenInfo(null, null, null));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Determines whether to show the clickable area or not
        /// </summary>
        /// <param name="shape">The shape to check</param>
        /// <returns>A value indicating whether to show the clickable area or not</returns>
        private static bool ShowClickableArea(IShape shape)
        {
            // Only object, application and system items get a clickable area. Notes and other
            // non-item shapes are excluded, and HandleSymbolSavingAction writes no click area for
            // them.
            if (!shape.Item.IsObjectItem() && !shape.Item.IsApplicationItem() && !shape.Item.IsSystemItem())
            {
                // We shouldn't have a mouse event on all of the shapes in case they don't refer to an item (if up until
                // now the user was able to retrieve additional information when a shape is selected this behavior is
                // still available for other shapes i.e. notes)
                return false;
            }

            // Rule items are excluded even though they pass the item-kind check above.
            if (shape.Item.Type == "OT_RULE")
            {
                return false;
            }

            // Item types ending in "_LANE" are excluded with an ordinal, case-sensitive
            // comparison.
            if (shape.Item.Type.EndsWith("_LANE", StringComparison.Ordinal))
            {
                // do not add lanes
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries to get color from item
        /// </summary>
        /// <param name="itemType">The <see cref="IItemType"/>.</param>
        /// <param name="item">The <see cref="IItem"/>.</param>
        /// <param name="attrType">The Attribute type.</param>
        /// <param name="action">Action to apply color.</param>
        private static void TryGetColor(IItemType itemType, IItem item, string attrType, Action<Color> action)
        {
            // Returns without calling the action when an input is missing, when the item type does
            // not define the attribute, or when the attribute has no string value.
            if (itemType == null || item == null || action == null || string.IsNullOrWhiteSpace(attrType))
            {
                return;
            }

            if (!itemType.AttributeTypes.TryGetValue(attrType, out IAttributeType at))
            {
                return;
            }

            // Only string values are used. A value of any other type casts to null and is ignored.
            var colorString = StorageUtility.GetAttributeValue(item, at) as string;
            if (string.IsNullOrWhiteSpace(colorString))
            {
                return;
            }

            // ColorTranslator.FromHtml takes "#RRGGBB" or named colours and throws on other text.
            // That exception leaves this method and is handled by the caller's exception handling.
            Color c = ColorTranslator.FromHtml(colorString);
            if (action != null)
            {
                action(c);
            }
        }

        #endregion

        #region Render Methods

        #region Complex Object Render Methods

        /// <summary>
        /// Creates complete canvas.
        /// </summary>
        /// <param name="canvas">The <see cref="ICanvas"/>.</param>
        /// <param name="diagram">The <see cref="IDiagram"/>.</param>
        /// <param name="method">The <see cref="IMethod"/>.</param>
        /// <param name="font">The <see cref="FontInfo"/>.</param>
        /// <param name="culture">The <see cref="CultureInfo"/>.</param>
        /// <param name="isVerticalLayout">A value indicating whether to render vertical layout.</param>
        /// <param name="layoutedDiagram">The rendered <see cref="IDiagram"/>.</param>
        /// <param name="renderingOptions">The rendering options.</param>
        /// <returns><c>true</c> if rendering was successful; otherwise <c>false</c>.</returns>
        public bool Render(ICanvas canvas, IDiagram diagram, IMethod method, FontInfo font, CultureInfo culture, bool isVerticalLayout, out IDiagramLayoutControlling layoutedDiagram, RenderingOptions renderingOptions)
            => Render(canvas, diagram, method, font, culture, isVerticalLayout, out layoutedDiagram, false, false);

        /// <summary>
        /// Validates the inputs, stores the method in Options, prepares the saving container, then
        /// runs the steps: shapes (standard or custom), shape numbers, tailoring, and z-sorting.
        /// Every exception is logged. It is rethrown only when Options.ThrowsExceptions is set;
        /// otherwise the method returns false with a null layout.
        /// </summary>
        public bool Render(ICanvas canvas, IDiagram diagram, IMethod method, FontInfo font, CultureInfo culture, bool isVerticalLayout, out IDiagramLayoutControlling layoutedDiagram, bool forceDefaultMethodSymbols = false, bool overwriteAttributeColor = false)
        {
            // Holding the lock for the whole run keeps Options.Method and the _sdc state from
            // being overwritten by a second call on the same renderer.
            lock (_syncRoot)
            {
                if (canvas == null)
                {
                    throw new ArgumentNullException("canvas");
                }

                if (diagram == null)
                {
                    throw new ArgumentNullException("diagram");
                }

                if (culture == null)
                {
                    throw new ArgumentNullException("culture");
                }

                // Throws before Options is changed when method is null. Otherwise Options.Method
                // is set so that PrepareForNextRun and tailoring use the same method as the
                // rendering.
                method = Options.Method = method ?? throw new ArgumentNullException("method");

                // An empty font means the static Arial 10 black default. Labels and shape numbers
                // take this font.
                if (font.IsEmpty)
                {
                    font = DefaultFont;
                }

                // Changed only by the custom renderer's result or by the catch block. Standard
                // rendering keeps it true even when single shapes failed and were only logged.
                bool succeeded = true;

                // Must run before any saving. SaveImage and HandleSymbolSavingAction later read
                // the diagram, culture, token, tailoring values and counters set here.
                _sdc.PrepareForNextRun(
                diagram,
                culture,
                Options.AssignmentSymbolPort,
                Options.RelativeAssignmentSymbolPath,
                Options.AssignmentSymbolPixelSize,
                Options.IgnoredAssignmentModelTypes,
                Options.OleImageAbsoluteSavePath,
                Options.OleImageRelativeLinkPath,
                Options.OpenExternalLinkInsteadOfDetailContentIfNoAssigmentExists,
                Options.MultiAssignmentPopupDisplayModelType,
                Options.AllowToggleAndDetailContentLink,
                Options.CloseAllControlledAreas,
                Options.ExportableDiagramPredicate,
                Options.TailoringAttributeType,
                Options.TailoringAttributeValue,
                Options.InactiveColor,
                Options.Method,
                Options.TailorIfModelIsEmpty,
                Options.TailoringEmptyModelWhitelist,
                Options.InactiveBorderColor,
                Options.InactiveFontColor,
                Options.ContextToken);
                try
                {
                    // Set backgorund color
                    canvas.Background = new BrushInfo(BrushType.Solid, null, Options.BackgroundColor ?? diagram.BackColor);

                    // The custom path may replace diagram with a laid-out or render diagram and
                    // reports success itself. The standard path replaces diagram through ref when
                    // it computes a layout.
                    if (Options.CustomRenderer != null)
                        diagram = RenderSubStep1_DoCustomShapeRendering(canvas, diagram, method, culture, isVerticalLayout, out layoutedDiagram, out succeeded);
                    else
                        layoutedDiagram = RenderSubStep1_DoStandardShapeRendering(canvas, ref diagram, method, font, culture, forceDefaultMethodSymbols, overwriteAttributeColor, nameof(Render));

                    // Runs after the symbols exist and before sorting, so the number labels are
                    // attached to symbols that are then ordered.
                    if (Options.ShowShapeNumbers)
                        RenderSubStep2_CalculateShapeNumbersAndShowAsLabels(canvas, font, isVerticalLayout);

                    // Tailoring runs after all symbols and labels exist, so the inactive font
                    // colour reaches every label.
                    RenderSubStep3_ApplyTailoring(canvas, culture);

                    // Sort all symbols according to their z-index properties
                    RenderSubStep4_SortSymbols(canvas);
                }
                catch (Exception exce)
                {
                    (ContextToken?.Context?.EventLog ?? ExternalServices.SystemEventLog)
                        .LogEvent(AssemblyInfo.MyAssembly.AssemblyTitle + $":{CLASS_NAME}.Render",
                            TraceEventType.Error, 0,
                            exce.Message);

                    // A bare throw keeps the original stack trace. The context or system log entry
                    // above has already been written.
                    if (Options.ThrowsExceptions)
                        throw;

                    // Without rethrow, the message and the stack trace also go to the options log,
                    // at Error and Verbose level.
                    Options.Log?.LogEvent(AssemblyInfo.MyAssembly.AssemblyTitle + $":{CLASS_NAME}.Render",
                        TraceEventType.Error, 0,
                        exce.Message);

                    Options.Log?.LogEvent(AssemblyInfo.MyAssembly.AssemblyTitle + $":{CLASS_NAME}.Render",
                        TraceEventType.Verbose, 0,
                        exce.StackTrace);

                    // A failed run reports no layout even if the first step had produced one.
                    layoutedDiagram = null;
                    succeeded = false;
                }
                return succeeded;
            }
        }

        /// <summary>
        /// The custom shape type from ShapeUtility, which GetVerifiedShapeTypeKey prefers over the
        /// shape's own type.
        /// </summary>
        internal static string GetSymbolGuid(IShape shape) => ShapeUtility.GetCustomType(shape);

        /// <summary>
        /// Renders the connection.
        /// </summary>
        /// <param name="shapePoints">The <see cref="PointF"/>.</param>
        /// <param name="connectionType">The type of connection.</param>
        /// <param name="sourceArrow">The source <see cref="ArrowheadInfo"/>.</param>
        /// <param name="targetArrow">The target <see cref="ArrowheadInfo"/>.</param>
        /// <param name="method">The <see cref="IMethod"/>.</param>
        /// <param name="canvas">The <see cref="ICanvas"/>.</param>
        /// <param name="pens">The <see cref="PenInfo"/> values.</param>
        /// <param name="rounding">The rounding.</param>
        /// <param name="forceDefaultMethodSymbols">Renders diagram with default colors.</param>
        /// <returns>The <see cref="ISymbol"/> for the connection.</returns>
        internal static ISymbol RenderConnection(PointF[] shapePoints, string connectionType, ArrowheadInfo sourceArrow, ArrowheadInfo targetArrow, IMethod method, ICanvas canvas, PenInfo[] pens, SizeF rounding, IDiagram diagram, bool forceDefaultMethodSymbols, string cxnShapeId)
        {
            // A null type, method or canvas throws an ArgumentNullException without a parameter
            // name. An empty type passes this check but skips the type lookups and ends at the
            // fallback shape type.
            if (connectionType == null || method == null || canvas == null)
            {
                throw new ArgumentNullException();
            }

            ISymbol symbol = null;

            // Fewer than two points give a null symbol. The caller then attaches no labels for the
            // connection.
            if (shapePoints != null && shapePoints.Length >= 2)
            {
                // The shape's pens are kept if any one of them is non-empty. Only when all are
                // empty are the shape type's default pens used.
                var useDefaultPen = true;

                foreach (var pen in pens)
                {
                    if (!pen.IsEmpty)
                    {
                        useDefaultPen = false;
                        break;
                    }
                }

                IShapeType shapeType = null;
                IItemType itemType;
                IShapeType shapeTypeFromMethod;

                if (!string.IsNullOrEmpty(connectionType))
                {
                    // The item type lookup gives the shape type for this diagram. A shape type
                    // registered under the same key in method.ShapeTypes then overrides it.
                    if (method.ItemTypes.TryGetValue(connectionType, out itemType))
                        shapeType = method.FindShapeType(itemType, diagram);

                    if (method.ShapeTypes.TryGetValue(connectionType, out shapeTypeFromMethod))
                        shapeType = shapeTypeFromMethod;
                }

                // Connections with an unknown type are drawn with the "ETX_INVALID" shape type, if
                // the method has one.
                if (shapeType == null)
                    shapeType = MethodHelper.GetShapeType(method, "ETX_INVALID");

                if (useDefaultPen && shapeType != null)
                {
                    pens = shapeType.DefaultPens.ToArray();
                }

                // Sanitizing with no defaults stops at the first empty pen. Example: [Empty,
                // Empty, Empty] gives one null-valued pen. The result always has at least one
                // element for pens[0] below.
                pens = SanitizePens(pens, null, false);

                ArrowheadInfo sanitizedSourceArrow = sourceArrow;
                ArrowheadInfo sanitizedTargetArrow = targetArrow;
                // A missing source arrow takes the shape type's default arrow. It is drawn with
                // the first pen even when no shape type was found.
                if (sanitizedSourceArrow.Type == ArrowheadType.None)
                {
                    if (shapeType != null)
                        sanitizedSourceArrow = shapeType.DefaultSourceArrow;
                    sanitizedSourceArrow.Pen = pens == null || pens.Length == 0 ? PenInfo.Empty : pens[0];
                }
                // The target arrow follows the same rule.
                if (sanitizedTargetArrow.Type == ArrowheadType.None)
                {
                    if (shapeType != null)
                        sanitizedTargetArrow = shapeType.DefaultTargetArrow;
                    sanitizedTargetArrow.Pen = pens == null || pens.Length == 0 ? PenInfo.Empty : pens[0];
                }

                // Only the first pen draws the line. Pens after it do not reach the connection.
                symbol = canvas.CreateLines(shapePoints, pens[0],
                    sanitizedSourceArrow, sanitizedTargetArrow, cxnShapeId);

                // Rounding is set by reflection on that one concrete canvas symbol type, matched
                // by full type name. Line symbols of other canvases keep their own rounding.
                if (symbol.GetType().FullName == "Evvitor.Base.Canvas.LinesSymbol")
                    symbol.GetType().InvokeMember("Rounding", BindingFlags.SetProperty, null, symbol, new object[] { rounding });
            }

            return symbol;
        }

        /// <summary>
        /// Renders the label.
        /// </summary>
        /// <param name="diagram">The diagram where the symbol should be rendered on.</param>
        /// <param name="shape">The source shape.</param>
        /// <param name="culture">The culture in which we want to draw the label.</param>
        /// <param name="role">The role that dictates which item we want to retrieve.</param>
        /// <param name="symbol">The symbol where we want to add the label to.</param>
        /// <param name="method">The <see cref="IMethod"/>.</param>
        /// <param name="canvas">The <see cref="ICanvas"/>.</param>
        /// <param name="defaultFont">The <see cref="FontInfo"/>.</param>
        /// <param name="removeLinebreaks">A value indicating whether to remove linebreaks.</param>
        /// <param name="autoLinebreakCharacterCount">A char count describing if a new line is needed.</param>
        /// <param name="diagramDisplayFlags">The display flags.</param>
        /// <param name="attributeDisplay">The attribute display.</param>
        /// <param name="options">The rendering options.</param>
        /// <param name="overwriteAttributeColor">A value indicating whether to overwrite the attribute color.</param>
        internal static void RenderLabel(IDiagram diagram, IShape shape, CultureInfo culture, Role role, ISymbol symbol, IMethod method, ICanvas canvas, FontInfo defaultFont, bool removeLinebreaks, int? autoLinebreakCharacterCount,
            DiagramDisplayFlags? diagramDisplayFlags, IAttributeDisplay attributeDisplay, RenderingOptions options, bool overwriteAttributeColor = false)
        {
            // Supports only RenderShape, which resolves the attribute value for the role and
            // reports the entity it came from. Any other shape type throws
            // InvalidOperationException, which RenderLabels logs per display.
            var attrType = attributeDisplay.Type;
            object value = null;
            IEntity specificRole;

            // The render shape retrieves the attributes taken into account the item and the specific role
            if (shape is RenderShape renderShape)
                value = renderShape.GetDisplayAttributeValue(attrType, culture, role, out specificRole);
            else
                throw new InvalidOperationException("You must use a render diagram/render shape to render a label!");

            // If the attribute value is set, prefer the title of link attributes.
            if (value != null)
            {
                object propertyAttrValue = null;
                // For the four link attribute types, a title attribute on the item (AT_TITL1 to
                // AT_TITL4) replaces the link text. This only happens when the link itself has a
                // value and the title is set.
                switch (attrType)
                {
                    case "AT_EXT_1":
                        propertyAttrValue = StorageUtility.GetAttributeValue(shape.Item,
                                                "AT_TITL1", culture);
                        break;
                    case "AT_EXT_2":
                        propertyAttrValue = StorageUtility.GetAttributeValue(shape.Item,
                                                "AT_TITL2", culture);
                        break;
                    case "AT_EXT_3":
                        propertyAttrValue = StorageUtility.GetAttributeValue(shape.Item,
                                                "AT_TITL3", culture);
                        break;
                    case "AT_LINK":
                        propertyAttrValue = StorageUtility.GetAttributeValue(shape.Item,
                                                "AT_TITL4", culture);
                        break;
                    default: break;
                }
                if (propertyAttrValue != null)
                {
                    value = propertyAttrValue;
                }
            }

            // We can only render pictures via labels
            #region
            if ((attributeDisplay.DisplayFlags & AttributeDisplayFlags.Image) == AttributeDisplayFlags.Image)
            {
                // Images are placed only for displays that implement IAttributeDisplay2, because
                // only those carry a size. Other displays with the Image flag produce no label.
                if (value is Image image)
                {
                    // This can be null, we need to check below
                    if (attributeDisplay is IAttributeDisplay2 attributeDisplay2)
                    {
                        // Adjust position based on attribute port
                        float x = 0, y = 0;
                        // x and y are absolute. Example: shape at (100,50) with size 200x80,
                        // display size 40x20 and port Center give x=100+(200-40)/2=180 and
                        // y=50+(80-20)/2=80. A port outside these nine leaves a coordinate at 0.
                        if (attributeDisplay2.Port == AttributeDisplayPort.LowerLeft ||
                            attributeDisplay2.Port == AttributeDisplayPort.UpperLeft ||
                            attributeDisplay2.Port == AttributeDisplayPort.Left)
                        {
                            x = shape.Position.X;
                        }
                        if (attributeDisplay2.Port == AttributeDisplayPort.LowerMiddle ||
                            attributeDisplay2.Port == AttributeDisplayPort.UpperMiddle ||
                            attributeDisplay2.Port == AttributeDisplayPort.Center)
                        {
                            // Center align
                            x = shape.Position.X + (shape.Size.Width - attributeDisplay2.Size.Width) / 2;
                        }
                        if (attributeDisplay2.Port == AttributeDisplayPort.LowerRight ||
                            attributeDisplay2.Port == AttributeDisplayPort.UpperRight ||
                            attributeDisplay2.Port == AttributeDisplayPort.Right)
                        {
                            x = shape.Position.X + shape.Size.Width - attributeDisplay2.Size.Width;
                        }

                        if (attributeDisplay2.Port == AttributeDisplayPort.UpperLeft ||
                            attributeDisplay2.Port == AttributeDisplayPort.UpperRight ||
                            attributeDisplay2.Port == AttributeDisplayPort.UpperMiddle)
                        {
                            y = shape.Position.Y;
                        }
                        if (attributeDisplay2.Port == AttributeDisplayPort.Left ||
                            attributeDisplay2.Port == AttributeDisplayPort.Right ||
                            attributeDisplay2.Port == AttributeDisplayPort.Center)
                        {
                            // Center align
                            y = shape.Position.Y + (shape.Size.Height - attributeDisplay2.Size.Height) / 2;
                        }
                        if (attributeDisplay2.Port == AttributeDisplayPort.LowerRight ||
                            attributeDisplay2.Port == AttributeDisplayPort.LowerLeft ||
                            attributeDisplay2.Port == AttributeDisplayPort.LowerMiddle)
                        {
                            y = shape.Position.Y + shape.Size.Height - attributeDisplay2.Size.Height;
                        }
                        // The label is created before the image is known to be valid and is
                        // removed again when AdjustImageDisplay rejects it.
                        ILabel label = symbol.CreateLabel();
                        label.Port = attributeDisplay.Port;
                        label.Offset = attributeDisplay.Offset;
                        label.Alignment = attributeDisplay.Alignment;

                        // The label offset is added to the port position, so an offset of (5,5)
                        // moves the image 5 units right and down.
                        if (!AdjustImageDisplay(method, attributeDisplay, image, canvas, label, new PointF(
                            x + label.Offset.X, y + label.Offset.Y), attributeDisplay2.Size, diagram, shape))
                        {
                            symbol.RemoveLabel(label);
                        }
                    }
                }
            }
            #endregion
            // Symbols (Pictograms)
            else if ((attributeDisplay.DisplayFlags & AttributeDisplayFlags.ValueAsSymbol) == AttributeDisplayFlags.ValueAsSymbol)
            {
                // Pictogram labels are created first and removed when no pictogram can be built.
                ILabel label = symbol.CreateLabel();
                label.Port = attributeDisplay.Port;
                label.Offset = attributeDisplay.Offset;
                label.Alignment = attributeDisplay.Alignment;

                // The attribute is looked up on the role-specific entity first, then on the item,
                // then on the shape itself.
                IAttribute attribute = specificRole?.GetAttribute(
                    attrType, culture) ?? shape?.Item?.GetAttribute(attrType,
                    culture) ?? shape?.GetAttribute(attrType, culture);

                if (!AdjustSymbolDisplay(method, attributeDisplay, attribute, canvas, label, diagram, shape, culture, role, defaultFont, removeLinebreaks, autoLinebreakCharacterCount, diagramDisplayFlags, overwriteAttributeColor, options))
                {
                    symbol.RemoveLabel(label);
                }
            }
            else
            {
                // Only non-empty strings produce a text label. Values of other types, such as
                // numbers or dates, are not shown in this branch.
                if (value is string content && !string.IsNullOrEmpty(content))
                {
                    bool displayAttributeName = (attributeDisplay.DisplayFlags & AttributeDisplayFlags.TypeName) == AttributeDisplayFlags.TypeName;
                    bool noteStyle = (attributeDisplay.DisplayFlags & AttributeDisplayFlags.PostItNote) == AttributeDisplayFlags.PostItNote;

                    if (displayAttributeName)
                    {
                        // Prefixes the localised attribute type name and a colon. Example: type
                        // name "Name" and value "Order" give "Name: Order".
                        content = value != null
                            ? GetDisplayName(diagram.Storage, method, attrType, culture) + ": " + content
                            : GetDisplayName(diagram.Storage, method, attributeDisplay.Type, culture) + ": " + content;
                    }
                    FontInfo font = GetFontInfo(method, attributeDisplay, culture, defaultFont);
                    // With overwriteAttributeColor, the default font's colour replaces both the
                    // font style colour and an ATX_FONT_COLOR override.
                    if (overwriteAttributeColor)
                    {
                        font.Color = defaultFont.Color;
                    }

                    ILabel label = symbol.CreateLabel();
                    label.Port = attributeDisplay.Port;
                    label.Offset = attributeDisplay.Offset;
                    label.PlainText = content;
                    label.Alignment = attributeDisplay.Alignment;
                    label.Font = font;

                    // Rotation
                    IAttributeDisplay2 attributeDisplay2 = attributeDisplay as IAttributeDisplay2;
                    if (attributeDisplay2 != null)
                    {
                        label.Rotation = attributeDisplay2.Rotation;
                    }

                    if (noteStyle)
                    {
                        // Post-it style labels get a thin grey-olive border and a pale yellow
                        // fill.
                        label.NotePen = new PenInfo(DashStyle.Solid, 0.1f, Color.FromArgb(127, 127, 112));
                        label.NoteBrush = new BrushInfo(BrushType.Solid, null, Color.FromArgb(255, 255, 225));
                    }

                    if (removeLinebreaks)
                    {
                        label.PlainText = LayoutModule.ReplaceLinebreaks(label.PlainText);
                    }
                    // The character-count split is applied only when the text has no line breaks
                    // yet. In this branch the label gets no size limit, no tag and no AdjustLabel
                    // call.
                    if (autoLinebreakCharacterCount.HasValue && autoLinebreakCharacterCount.Value > 0)
                    {
                        if (!label.PlainText.Contains("\r") && !label.PlainText.Contains("\n"))
                        {
                            label.PlainText = LayoutModule.SplitString(label.PlainText, autoLinebreakCharacterCount.Value, false, true);
                        }
                    }
                    else
                    {
                        // With IgnoreLabelSize, the label is left unbounded and AdjustLabel below
                        // is skipped.
                        if (options.IgnoreLabelSize)
                        {
                            label.SizeLimit = Size.Empty;
                        }
                        else
                        {
                            if (attributeDisplay is IAttributeDisplay2 ad)
                            {
                                // An empty display size falls back to the symbol's size, except on
                                // port LowerMiddle, where the empty size is kept.
                                label.SizeLimit = ad.Size.IsEmpty && ad.Port != AttributeDisplayPort.LowerMiddle
                                    ? symbol.Size
                                    : ad.Size;
                            }
                        }

                        // The display is kept on the label for later code that needs the label's
                        // source.
                        label.Tag = attributeDisplay;

                        // Display flags come from the argument, then from the diagram, then None.
                        if (!options.IgnoreLabelSize)
                            LayoutModule.AdjustLabel(label, diagramDisplayFlags ?? diagram?.DisplayFlags ?? DiagramDisplayFlags.None, symbol.Size);
                    }
                }
            }
        }

        /// <summary>
        /// Renders each additional text information as label according to the selected item
        /// display type mask.
        /// </summary>
        /// <param name="diagram">The diagram where the symbol should be rendered on.</param>
        /// <param name="shape">The source shape.</param>
        /// <param name="culture">The culture in which we want to draw the label.</param>
        /// <param name="role">The role that dictates which item we want to retrieve.</param>
        /// <param name="symbol">The symbol where we want to add the label to.</param>
        /// <param name="method">The <see cref="IMethod"/>.</param>
        /// <param name="canvas">The <see cref="ICanvas"/>.</param>
        /// <param name="defaultFont">The <see cref="FontInfo"/>.</param>
        /// <param name="removeLinebreaks">A value indicating whether to remove linebreaks.</param>
        /// <param name="autoLinebreakCharacterCount">A char count describing if a new line is needed.</param>
        /// <param name="diagramDisplayFlags">The display flags.</param>
        /// <param name="options">The rendering options.</param>
        /// <param name="overwriteAttributeColor">A value indicating whether to overwrite the attribute color.</param>
        internal static void RenderLabels(IDiagram diagram, IShape shape, CultureInfo culture, Role role, ISymbol symbol, IMethod method, ICanvas canvas, FontInfo defaultFont, bool removeLinebreaks, int? autoLinebreakCharacterCount, DiagramDisplayFlags? diagramDisplayFlags, RenderingOptions options, bool overwriteAttributeColor = false)
        {
            // The outer catch swallows any failure, including one while creating the attribute
            // displays, so one shape's labels can never stop rendering of the diagram.
            try
            {
                // Ensure standard symbols
                List<IAttributeDisplay> attributeDisplays =
                    RenderingHelper.CreateAttributeDisplays(method, shape.Storage, shape,
                        AttributeDisplayCreationMode.Default).ToList();

                #region
                // Add implicit condition attributes
                List<IAttributeDisplay> existingAttributeDisplays = new List<IAttributeDisplay>(shape.GetAttributeDisplays(null));
                // Labels are created in ascending OrderNum. List.Sort does not keep the original
                // order of displays with equal OrderNum.
                existingAttributeDisplays.Sort((a1, a2) => a1.OrderNum.CompareTo(a2.OrderNum));
                foreach (IAttributeDisplay attributeDisplay in existingAttributeDisplays)
                {
                    try
                    {
                        // Find the culture we want to render the labels in.
                        var labelCulture = culture;
                        // Attribute types marked invariant are read in the invariant culture
                        // whatever the requested culture is.
                        if (method.AttributeTypes.ContainsKey(attributeDisplay.Type))
                        {
                            labelCulture = method.AttributeTypes[attributeDisplay.Type].IsInvariantCulture ? CultureInfo.InvariantCulture : culture;
                        }

                        // Render the actual label
                        RenderLabel(diagram, shape, labelCulture, role, symbol, method, canvas, defaultFont, removeLinebreaks, autoLinebreakCharacterCount, diagramDisplayFlags, attributeDisplay, options, overwriteAttributeColor);
                    }
                    catch (Exception exce)
                    {
                        // A failing display is logged as a warning plus the exception, and the
                        // remaining displays are still rendered.
                        LoggingUtility.LogWarning(StorageUtility.GetEventLog(diagram, null), 0, "An attribute display could not be created.");
                        LoggingUtility.LogException(StorageUtility.GetEventLog(diagram, null), exce, 0, null, TraceEventType.Error, false);
                    }
                }
                #endregion
            }
            catch
            {
            }

        }

        /// <summary>
        /// Gets the inactive param colors
        /// </summary>
        private void GetInactiveColors(out Color inactiveColor, out Color inactiveBorderColor, out Color inactiveFontColor)
        {
            // Colours that stay Color.Empty are not applied by SetInactiveColors. An empty option
            // string also gives Color.Empty through FromHtml.
            inactiveColor = Color.Empty;
            inactiveBorderColor = Color.Empty;
            inactiveFontColor = Color.Empty;

            // The three conversions run in order inside one try block. If the inactive border
            // colour cannot be parsed, the font colour stays empty even when its own value is
            // valid.
            try
            {
                inactiveColor = ColorTranslator.FromHtml(Options.InactiveColor);
                inactiveBorderColor = ColorTranslator.FromHtml(Options.InactiveBorderColor);
                inactiveFontColor = ColorTranslator.FromHtml(Options.InactiveFontColor);
            }
            catch (Exception exce)
            {
                LoggingUtility.LogException(ExternalServices.SystemEventLog, exce, 0, null, TraceEventType.Error, false);
            }
        }

        private IDiagram RenderSubStep1_DoCustomShapeRendering(ICanvas canvas, IDiagram diagram, IMethod method, CultureInfo culture, bool isVerticalLayout, out IDiagramLayoutControlling layoutedDiagram, out bool renderingSucceeded)
        {
            // A custom renderer that needs a precalculated layout receives the laid-out diagram.
            // Otherwise it receives the diagram wrapped in a RenderDiagram, unless it is one
            // already.
            if (Options.CustomRenderer.NeedsPrecalculatedLayout)
            {
                diagram = diagram.GetLayoutedDiagram(Options.ContextToken, null);
            }
            else if (!(diagram is RenderDiagram))
            {
                diagram = new RenderDiagram(diagram, method, diagram.Type, Options.ContextToken);
            }
            // FontInfo.Empty is passed so the custom renderer picks its own default font. Its
            // return value becomes the run's success flag.
            renderingSucceeded = Options.CustomRenderer.Render(canvas, diagram, method, FontInfo.Empty, culture, isVerticalLayout, out layoutedDiagram, Options);
            return diagram;
        }

        /// <summary>
        /// Lays out the diagram when the method keeps no persistent layout for it and the diagram
        /// has a type. It then creates one symbol per visible shape, attaches labels, and finally
        /// adds lanes. The laid-out diagram is handed back through ref so the caller keeps working
        /// on it.
        /// </summary>
        private IDiagramLayoutControlling RenderSubStep1_DoStandardShapeRendering(ICanvas canvas, ref IDiagram diagram, IMethod method, FontInfo font, CultureInfo culture, bool forceDefaultMethodSymbols, bool overwriteAttributeColor, string MethodName)
        {
            if (!method.HasPersistentLayout(diagram) && !string.IsNullOrWhiteSpace(diagram.Type))
                diagram = diagram.GetLayoutedDiagram(Options.ContextToken);

            // Null when the diagram does not support layout control.
            var layoutedDiagram = diagram as IDiagramLayoutControlling;

            // Each shape has its own try block, so a failing shape is logged and skipped, unless
            // ThrowsExceptions is set.
            foreach (var shape in diagram.GetShapes())
            {
                try
                {
                    if (shape == null)
                        continue;

                    // Dont render if shape is invisible
                    if (!shape.IsVisible)
                        continue;

                    ISymbol symbol = null;

                    // Three slots, with the shape's own pen and brush first. The empty slots 2 and
                    // 3 are then filled from the symbol type's defaults during sanitizing.
                    PenInfo[] pens = new[] { shape.Pen, PenInfo.Empty, PenInfo.Empty };
                    BrushInfo[] brushes = new[] { shape.Brush, BrushInfo.Empty, BrushInfo.Empty };

                    // Items of all other kinds are rendered with the symbol types of the method
                    bool renderAsSymbolType = false;

                    #region render
                    switch (shape.Item.Kind)
                    {
                        case ItemKind.CXN:
                            ArrowheadInfo sourceArrow = shape.SourceArrow;
                            ArrowheadInfo targetArrow = shape.TargetArrow;

                            // Rounding
                            SizeF rounding = Options.Rounding.IsEmpty ? diagram.CurvatureSize : Options.Rounding;

                            // A non-empty Rounding option overrides the diagram's curvature. The
                            // shape's origin key is set first and becomes the line's id.
                            symbol = RenderConnection(
                                shape.Points, shape.Item.Type, sourceArrow, targetArrow,
                                method, canvas, pens, rounding, diagram, forceDefaultMethodSymbols,
                                shape.EnsureOriginKey().OriginKey);
                            break;
                        // Graphic shapes are sanitized without defaults, so every pen after the
                        // first empty one is dropped.
                        case ItemKind.GFX:
                            // Remove empty pens and brushes
                            pens = SanitizePens(pens, null, forceDefaultMethodSymbols);

                            // Check if shape is polygon
                            switch (shape.Type)
                            {

                                case "POLYGON":
                                case "Polygon":
                                    PointF[] p = shape.Points;
                                    // Closed point lists, where the first point equals the last,
                                    // become filled polygons. Open lists become lines with the
                                    // shape's arrows. Zero or one point gives no symbol.
                                    if (p.Length > 1)
                                    {
                                        if (p[0].X == p[p.Length - 1].X && p[0].Y == p[p.Length - 1].Y)
                                        {
                                            symbol = canvas.CreatePolygon(p, pens[0], brushes[0]);
                                        }
                                        else
                                        {
                                            // Open polygons are rendered as lines
                                            symbol = canvas.CreateLines(p, pens[0], shape.SourceArrow, shape.TargetArrow, shape.EnsureOriginKey().OriginKey);
                                        }
                                    }
                                    break;
                                case "ROUNDED_RECTANGLE":
                                case "RoundedRectangle":
                                case "ROUNDEDRECTANGLE":
                                // Any other graphic type, named or not, becomes a rectangle. The
                                // first point, read as a size, gives the corner radii. Example:
                                // (12,12) gives 12x12 rounded corners. Any error while reading
                                // points leaves square corners.
                                default:
                                    SizeF cornerRadius = new SizeF(0, 0);
                                    try
                                    {
                                        if (shape.Points != null && shape.Points.Length != 0)
                                        {
                                            cornerRadius = new SizeF(shape.Points[0]);
                                        }
                                    }
                                    catch { }
                                    symbol = canvas.CreateRectangle(shape.Position, shape.Size, cornerRadius, pens[0], brushes[0]);
                                    break;
                            }
                            break;
                        case ItemKind.TXT:
                            // Text shapes get an invisible rectangle so that their labels have a
                            // symbol to attach to.
                            symbol = canvas.CreateRectangle(shape.Position, shape.Size, SizeF.Empty, new PenInfo(null, 0f, Color.Transparent), new BrushInfo(null, null, Color.Transparent));
                            break;
                        case ItemKind.OLE:
                            // OLE shapes become images with their own z-index. When the blob
                            // cannot be read, no symbol is created and the shape has no labels.
                            Metafile image = GetImage(shape);

                            if (image != null)
                                symbol = canvas.CreateImage(shape.Position, shape.Size, image, shape.ZIndex, true);

                            break;
                        default:
                            // Every other item kind is drawn with a symbol type of the method.
                            renderAsSymbolType = true;
                            break;
                    }

                    #endregion

                    if (renderAsSymbolType)
                    {
                        try
                        {
                            // Every failure in this block is swallowed by the empty catch. A shape
                            // can therefore end without a symbol and without a log entry beyond
                            // the key warnings.
                            string shapeTypeKey = GetVerifiedShapeTypeKey(method, shape, Options.Log);

                            // Create symbol type in canvas if it doesn't exist yet.
                            if (!canvas.SymbolTypes.ContainsKey(shapeTypeKey))
                            {
                                // The symbol type is created on the canvas only once per key. An
                                // unknown key is logged with "n/a" as the second value.
                                if (method.ShapeTypes.TryGetValue(shapeTypeKey, out IShapeType shapeType))
                                {
                                    canvas.CreateSymbolType(shapeType);
                                }
                                else
                                {
                                    Options.Log?.LogEvent(AssemblyInfo.MyAssembly.AssemblyTitle + $":{CLASS_NAME}.{MethodName}",
                                        TraceEventType.Warning, 0,
                                        Resources.MSG_UNKNOWN_SHAPE_TYPE,
                                        shapeTypeKey, "n/a");
                                }
                            }

                            if (canvas.SymbolTypes.TryGetValue(shapeTypeKey, out ISymbolType symbolType))
                            {
                                // Empty slots are filled from the symbol type's defaults before
                                // the symbol is created at the shape's position and size.
                                pens = SanitizePens(pens, LinqUtility.AsReadOnly(symbolType.DefaultPens), forceDefaultMethodSymbols);
                                brushes = SanitizeBrushes(brushes, LinqUtility.AsReadOnly(symbolType.DefaultBrushes), shape, culture, forceDefaultMethodSymbols);
                                symbol = canvas.CreateSymbol(shapeTypeKey, shape.Position, shape.Size, pens, brushes);
                            }

                            // WORKAROUND: layout is based on shape types but WMF graphic is based on item types
                            if (shape.Item != null && method.ItemTypes.TryGetValue(shape.Item.Type, out var it))
                            {
                                TryGetColor(it, shape.Item, "ATX_BRUSH_1", c =>
                                {
                                    symbol.Brushes = symbol.Brushes.ReplaceAt(0, BrushInfo.FromBrush(new SolidBrush(c)));
                                });
                                TryGetColor(it, shape.Item, "ATX_BRUSH_2", c =>
                                {
                                    symbol.Brushes = symbol.Brushes.ReplaceAt(1, BrushInfo.FromBrush(new SolidBrush(c)));
                                });
                                TryGetColor(it, shape.Item, "ATX_BRUSH_3", c =>
                                {
                                    symbol.Brushes = symbol.Brushes.ReplaceAt(2, BrushInfo.FromBrush(new SolidBrush(c)));
                                });

                                TryGetColor(it, shape.Item, "ATX_PEN_1", c =>
                                {
                                    symbol.Pens = symbol.Pens.ReplaceAt(0, PenInfo.FromPen(new Pen(c)));
                                });
                                TryGetColor(it, shape.Item, "ATX_PEN_2", c =>
                                {
                                    symbol.Pens = symbol.Pens.ReplaceAt(1, PenInfo.FromPen(new Pen(c)));
                                });
                                TryGetColor(it, shape.Item, "ATX_PEN_3", c =>
                                {
                                    symbol.Pens = symbol.Pens.ReplaceAt(2, PenInfo.FromPen(new Pen(c)));
                                });
                            }
                        }
                        catch { }
                    }

                    // Fixation and plane type are copied from the RenderShape, so the z-sort and
                    // the SVG CSS classes can read them from the symbol.
                    if (symbol != null)
                    {
                        if (shape is RenderShape renderShape)
                        {
                            if (symbol is IFixed iFixed)
                                iFixed.Fixation = renderShape.Fixation;

                            if (symbol is IPlane iPlane)
                                iPlane.PlaneType = renderShape.PlaneType;
                        }

                        // Has shadow
                        symbol.HasShadow = shape.HasShadow;

                        // An inactive shape is later painted in the inactive colours by tailoring.
                        symbol.IsActive = shape.IsActive;

                        // Attach shape to symbol
                        symbol.Tag = shape;

                        // The tag set just before this call is what shape numbering, tailoring,
                        // sorting and the SVG click areas use to find the shape behind each
                        // symbol.
                        RenderLabels(diagram, shape, culture, Role, symbol, method, canvas, font, Options.RemoveLinebreaks, Options.AutoLinebreakCharacterCount, Options.DiagramDisplayFlags, Options, overwriteAttributeColor);
                    }
                }
                catch (System.Exception exce)
                {
                    // Without ThrowsExceptions, the failure of a single shape is logged as a
                    // warning with its stack trace, and the loop continues with the next shape.
                    if (Options.ThrowsExceptions)
                        throw;

                    Options.Log?.LogEvent(AssemblyInfo.MyAssembly.AssemblyTitle + $":{CLASS_NAME}.{MethodName}",
                        TraceEventType.Warning, 0,
                        exce.Message);

                    Options.Log?.LogEvent(AssemblyInfo.MyAssembly.AssemblyTitle + $":{CLASS_NAME}.{MethodName}",
                        TraceEventType.Verbose, 0,
                        exce.StackTrace);
                }
            }
            // Lanes are added after all shapes, using the configured stroke colour or black.
            RenderLanes(canvas, diagram, Options.LaneStrokeColor.HasValue ? new PenInfo(null, null, Options.LaneStrokeColor)
                : PenInfo.FromPen(Pens.Black), Options.UsePersistentLaneColors);
            return layoutedDiagram;
        }

        /// <summary>
        /// Greys out a symbol in any of three cases: its structure-building shape's model matches
        /// the tailoring attribute filter, it is inactive in the release cycle or its model is
        /// empty, or the shape itself is inactive.
        /// </summary>
        private void RenderSubStep3_ApplyTailoring(ICanvas canvas, CultureInfo culture)
        {
            // Render inactive items
            string[] filterValues = string.IsNullOrWhiteSpace(Options.TailoringAttributeValue) ? new string[0] : Options.TailoringAttributeValue.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToArray();
            // Example: "Draft, Retired" splits on commas and spaces into ["Draft", "Retired"].
            foreach (ISymbol symbol in
                canvas.Symbols.Where(s => s.Tag != null && (s.Tag is IRenderedShape || s.Tag is IShape)))
            {
                IShape shape = ((symbol.Tag is IRenderedShape) ? ((IRenderedShape)symbol.Tag).OriginalShape : ((IShape)symbol.Tag));
                if (shape != null)
                {
                    // The entity checked for tailoring is the release version entity, or else the
                    // base entity of a RenderShape. It can be null.
                    IEntity itemForTailoring = shape.ReleaseVersionEntity ?? ((shape as RenderShape)?.BaseEntity);

                    // Options.Method is set by Render, so the storage's application layer context
                    // is only a fallback.
                    var method = Options.Method ?? shape.Item.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);

                    if (shape.IsStructureBuilding() && !string.IsNullOrEmpty(Options.TailoringAttributeType) && filterValues.Length > 0 && method != null)
                    {
                        // TailoringAttributeType must exist in method.AttributeTypes. Otherwise
                        // the indexer throws, and Render's catch ends the run.
                        CultureInfo attributeCulture = method.AttributeTypes[Options.TailoringAttributeType].IsInvariantCulture ? CultureInfo.InvariantCulture : culture;
                        // Without a tailoring entity, the first linked diagram is used, leaving
                        // out association and release-cycle diagrams.
                        var diagram = itemForTailoring ?? shape.Item.GetLinkedDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams().FirstOrDefault();
                        // Contains<object> compares the attribute value with each filter string
                        // through Equals, so only string values that match exactly count. A
                        // numeric 5 does not match "5".
                        if (shape.IsStructureBuilding() && diagram != null && filterValues.Contains<object>(StorageUtility.GetAttributeValue(diagram, Options.TailoringAttributeType, attributeCulture)))
                        {
                            SetInactiveColors(symbol);
                        }
                    }
                    // A release-inactive shape is greyed out. Otherwise an empty linked model is
                    // greyed out, unless its type is on the whitelist.
                    if (shape.IsStructureBuilding() && _releaseBehaviour != null)
                    {
                        ReleaseCycleElementType type = _releaseBehaviour.GetReleaseCycleElementType(shape.Item);
                        if (type != null && IsInactive(type, _releaseBehaviour, shape.Item, Options.ContextToken))
                        {
                            SetInactiveColors(symbol);
                        }
                        else
                        if (itemForTailoring != null && Options.TailorIfModelIsEmpty)
                        {
                            // Model is empty
                            if (itemForTailoring is IDiagram linkedDiagram &&
                                    linkedDiagram.GetShapes().IsEmpty())
                            {
                                if (Options.TailoringEmptyModelWhitelist == null ||
                                    !Options.TailoringEmptyModelWhitelist.Contains(itemForTailoring.Type))
                                {
                                    SetInactiveColors(symbol);
                                }
                            }
                        }
                    }

                    // A shape marked inactive is greyed out in every case, even when none of the
                    // checks above applied.
                    if (shape.IsActive == false)
                        SetInactiveColors(symbol);
                }
            }
        }

        /// <summary>
        /// Follows the same rules as SanitizePens, with white instead of black as the fallback
        /// colour. Example: [hatch brush without colour, Empty] with defaults [B0] give [hatch
        /// brush in B0's colour]. The second brush finds no default left, and the loop stops.
        /// </summary>
        private BrushInfo[] SanitizeBrushes(BrushInfo[] brushes, ReadOnlyCollection<BrushInfo> defaultBrushes, IShape shape, CultureInfo culture, bool forceDefaultMethodSymbols = false)
        {
            if (brushes == null)
            {
                throw new ArgumentNullException("brushes");
            }

            List<BrushInfo> result = new List<BrushInfo>();
            foreach (BrushInfo brush in brushes)
            {
                // Skip check for default symbols cause they could be induvidually set in their logic
                if (!forceDefaultMethodSymbols)
                {
                    if (brush.IsEmpty)
                    {
                        if (defaultBrushes == null || defaultBrushes.Count <= result.Count)
                        {
                            break;
                        }
                        result.Add(defaultBrushes[result.Count]);
                    }
                    else if (brush.Color.IsEmpty)
                    {
                        Color color = defaultBrushes != null && defaultBrushes.Count > result.Count ?
                            defaultBrushes[result.Count].Color : Color.White;
                        // A brush without colour keeps its type and hatch and takes the default's
                        // colour at the current output index.
                        result.Add(new BrushInfo(brush.Type, brush.Hatch, color, null));
                    }
                    else
                    {
                        result.Add(brush);
                    }
                }
                else
                {
                    if (defaultBrushes != null && defaultBrushes.Count > result.Count)
                    {
                        result.Add(defaultBrushes[result.Count]);
                    }
                    if (brush.Color.IsEmpty)
                    {
                        Color color = defaultBrushes != null && defaultBrushes.Count > result.Count ?
                            defaultBrushes[result.Count].Color : Color.White;
                        result.Add(new BrushInfo(brush.Type, brush.Hatch, color, null));
                    }
                }
            }

            // A null-valued brush is added only when there are no defaults, so symbol creation
            // always gets at least one brush in that case.
            if (result.Count == 0 && defaultBrushes == null)
            {
                result.Add(new BrushInfo(null, null, null, null));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Saves an image from the canvas to the stream.
        /// </summary>
        /// <param name="canvas">The <see cref="ICanvas"/> to be used.</param>
        /// <param name="stream">The <see cref="Stream"/> to be filled with the image.</param>
        /// <param name="scaling">The scaling to be used.</param>
        /// <param name="clipBounds">The region to be saved as image.</param>
        private void SaveImage(ICanvas canvas, Stream stream, float scaling, RectangleF clipBounds)
        {
            // Uses the container that the last Render on this instance prepared. This shorter
            // SaveImage overload passes no assignment symbol, editing mode or reference diagram.
            if (canvas == null)
            {
                throw new ArgumentNullException("canvas");
            }

            // The canvas calls back into HandleSymbolSavingAction while it writes each symbol.
            canvas.SaveImage(stream, scaling, clipBounds, _sdc.HandleSymbolSavingAction);
        }

        private void SetInactiveColors(ISymbol symbol)
        {
            // The replacement below keeps the brush and pen at index 1 where the symbol has one;
            // a symbol with a single brush or pen gets the inactive colour in that slot too.
            if (symbol == null || symbol.Brushes.Length == 0)
                return;

            // The colours are read from Options on every call, so a change to the options applies
            // to the next tailored symbol.
            GetInactiveColors(out Color inactiveColor, out Color inactiveBorderColor, out Color inactiveFontColor);

            if (inactiveColor != Color.Empty)
            {
                // Brush slots 0 and 2 always get the inactive colour, so a single-brush symbol
                // ends up with three brushes.
                symbol.Brushes = new BrushInfo[]
                {
                    new BrushInfo(null, null,inactiveColor),
                    symbol.Brushes.Length > 1 ? symbol.Brushes[1] : new BrushInfo(null, null,inactiveColor),
                    new BrushInfo(null, null,inactiveColor)
                };
            }

            if (inactiveBorderColor != Color.Empty)
            {
                // Pens follow the same three-slot rule with the border colour.
                symbol.Pens = new PenInfo[]
                {
                    new PenInfo(null,null, inactiveBorderColor),
                    symbol.Pens.Length > 1 ? symbol.Pens[1] : new PenInfo(null,null, inactiveBorderColor),
                    new PenInfo(null,null, inactiveBorderColor)
                };
            }

            if (inactiveFontColor != Color.Empty)
            {
                // FontInfo is a value type, so the changed copy must be assigned back to each
                // label.
                foreach (var label in symbol.Labels)
                {
                    var font = label.Font;
                    font.Color = inactiveFontColor;
                    label.Font = font;
                }
            }
        }

        #endregion

        #endregion

        #region Helper Classes

        #region AttributeDisplayWraper Class

        /// <summary>
        /// The AttributeDisplayWraper class that we use to render attribute displays from the method
        /// throws exceptions if you try to call most of the methods of AttributeDisplay. So we simply create
        /// this wrapper as a storable object (which is sometimes required by IFontStyle object) and carry
        /// the actual AttributeDisplay object with us.
        /// </summary>
        private class AttributeDisplayWraper : IAttributeDisplay2
        {
            /// <summary>
            /// The AttributeDisplay from method.
            /// </summary>
            private readonly AttributeDisplay _attributeDisplayFromMethod;

            /// <summary>
            /// The font style.
            /// </summary>
            private IFontStyle _fontStyle;

            /// <summary>
            /// Initializes a new instance of the <see cref="AttributeDisplayWraper" /> class.
            /// </summary>
            /// <param name="storage">The <see cref="IStorage" /> for binding</param>
            /// <param name="method">The <see cref="IMethod" /> to retrieve FontStyle data.</param>
            /// <param name="attributeDisplayFromMethod">The attribute display from method.</param>
            public AttributeDisplayWraper(IStorage storage, IMethod method, AttributeDisplay attributeDisplayFromMethod)
            {
                // The setters below write through to the method's AttributeDisplay object, so
                // changing the wrapper changes that shared method object too.
                _attributeDisplayFromMethod = attributeDisplayFromMethod;

                // Creates a transient font style from the method display's font and stores it
                // together with its dependencies, so that IFontStyle can be resolved through the
                // storage.
                var fontRelatedObjects = MethodHelper.CreateTransientFontStyle(
                    method, storage, attributeDisplayFromMethod.Font, out _fontStyle);

                storage.StoreWithDependencies(fontRelatedObjects);
            }

            #region IAttributeDisplay Members

            /// <summary>
            /// Gets or sets the alignment.
            /// </summary>
            /// <value>The alignment.</value>
            public AttributeDisplayAlignment Alignment
            {
                get
                {
                    return _attributeDisplayFromMethod.Alignment;
                }
                set
                {
                    _attributeDisplayFromMethod.Alignment = value;
                }
            }

            /// <summary>
            /// Gets or sets the display flags
            /// </summary>
            /// <value>The display flags.</value>
            public AttributeDisplayFlags DisplayFlags
            {
                get
                {
                    // ORs all flags of the method display's array. Example: [TypeName, PostItNote]
                    // gives TypeName|PostItNote. A null array gives None.
                    AttributeDisplayFlags displayFlags = AttributeDisplayFlags.None;

                    if (_attributeDisplayFromMethod.DisplayFlags != null)
                    {
                        for (int i = 0; i < _attributeDisplayFromMethod.DisplayFlags.Length; i++)
                            displayFlags = displayFlags | _attributeDisplayFromMethod.DisplayFlags[i];
                    }

                    return displayFlags;
                }
                set
                {
                    throw new NotImplementedException();
                }
            }

            /// <summary>
            /// Gets or sets the font style object.
            /// </summary>
            /// <value>The font style.</value>
            public IFontStyle FontStyle
            {
                get
                {
                    return _fontStyle;
                }
                set
                {
                    _fontStyle = value;
                }
            }

            /// <summary>
            /// Gets or sets the primary key for the font style object.
            /// </summary>
            /// <value>The font style primary key.</value>
            public IPrimaryKey FontStyleKey
            {
                get
                {
                    // The wrapper never holds a key itself. It reports the key of the transient
                    // font style.
                    return _fontStyle?.PrimaryKey;
                }
                set
                {
                    // Loads the object behind the key. A key that loads anything other than a font
                    // style leaves the style null.
                    _fontStyle = value?.Load() as IFontStyle;
                }
            }

            /// <summary>
            /// Gets a value indicating whether the storable object is persistent.
            /// </summary>
            /// <value><c>true</c> if this instance is persistent; otherwise, <c>false</c>.</value>
            public bool IsPersistent
            {
                get
                {
                    // The wrapper always reports itself as non-persistent and transient, with a
                    // null primary key, shape and storage. GetFontInfo therefore never applies an
                    // item colour to pictogram labels.
                    return false;
                }
            }

            /// <summary>
            /// Gets a value indicating whether the storable object is transient.
            /// </summary>
            /// <value><c>true</c> if this instance is transient; otherwise, <c>false</c>.</value>
            public bool IsTransient
            {
                get
                {
                    return true;
                }
            }

            /// <summary>
            /// Gets or sets the offset.
            /// </summary>
            /// <value>The offset.</value>
            public PointF Offset
            {
                get
                {
                    return _attributeDisplayFromMethod.Offset;
                }
                set
                {
                    _attributeDisplayFromMethod.Offset = value;
                }
            }

            /// <summary>
            /// Gets or sets the order num.
            /// </summary>
            /// <value>The order num.</value>
            public int OrderNum
            {
                get
                {
                    return _attributeDisplayFromMethod.OrderNum;
                }
                set
                {
                    _attributeDisplayFromMethod.OrderNum = value;
                }
            }

            /// <summary>
            /// Gets or sets the port.
            /// </summary>
            /// <value>The port.</value>
            public AttributeDisplayPort Port
            {
                get
                {
                    return _attributeDisplayFromMethod.Port;
                }
                set
                {
                    _attributeDisplayFromMethod.Port = value;
                }
            }

            /// <summary>
            /// Gets the primary key.
            /// </summary>
            /// <value>The primary key.</value>
            public IPrimaryKey PrimaryKey
            {
                get
                {
                    return null;
                }
            }

            /// <summary>
            /// Gets or sets the rotation.
            /// </summary>
            /// <value>The rotation in an angular range from 0° to 360°.</value>
            public float Rotation
            {
                get
                {
                    return _attributeDisplayFromMethod.Rotation;
                }
                set
                {
                    _attributeDisplayFromMethod.Rotation = value;
                }
            }

            /// <summary>
            /// Gets the shape object to which the current attribute display object is assigned.
            /// </summary>
            /// <value>The assigned shape.</value>
            public IShape Shape
            {
                get
                {
                    return null;
                }
            }

            /// <summary>
            /// Gets the primary key for the shape on which the attribute display is placed.
            /// </summary>
            /// <value>The assigned shape primary key.</value>
            public IPrimaryKey ShapeKey
            {
                get
                {
                    return null;
                }
            }

            /// <summary>
            /// Gets or sets the size.
            /// </summary>
            /// <value>The size.</value>
            public SizeF Size
            {
                get
                {
                    return _attributeDisplayFromMethod.Size;
                }
                set
                {
                    _attributeDisplayFromMethod.Size = value;
                }
            }

            /// <summary>
            /// Gets the storage object handling the current storable object.
            /// </summary>
            /// <value>The storage object handling the storable object.</value>
            public IStorage Storage
            {
                get
                {
                    return null;
                }
            }

            /// <summary>
            /// Gets the type.
            /// </summary>
            /// <value>The type.</value>
            public string Type
            {
                get
                {
                    return _attributeDisplayFromMethod.Type;
                }
            }
            #endregion
        }

        #endregion

        #region ControlledAreaDescriptor Class

        /// <summary>
        /// Describes the area controlled by a group and its generated id.
        /// </summary>
        private class ControlledAreaDescriptor
        {
            /// <summary>
            /// The last controlled area recorded for the group.
            /// </summary>
            internal RectangleF ControlledArea = RectangleF.Empty;

            /// <summary>
            /// A "G" followed by 32 hex digits from GetGroupId. It doubles as the script variable
            /// name in RegisterGroupMember.
            /// </summary>
            internal string InternalGroupId = string.Empty;
        }

        #endregion

        #region SavingDelegatesContainer Class

        /// <summary>
        /// Keeps the state that one saving run needs across the per-symbol callbacks: the counters
        /// used in ids, group maps, tailoring settings and the context token. PrepareForNextRun
        /// must run before the first callback of every run.
        /// </summary>
        private sealed class SavingDelegatesContainer
        {
            #region Template constants

            // In the format: DiagramIdString.PageName
            // Page Name = Name of the exported Page in the resulting .svg file.
            // Needed to make links on Pages in .svg-files
            private readonly string _pageName = "{1}";

            // In the format: GuidString
            // A guid specific for the matching diagram
            #pragma warning disable IDE0052 // Remove unread private members
            private const string DiagramIdString = "{0}";
            #pragma warning restore IDE0052 // Remove unread private members

            // In the format: GuidString
            // A guid specific for a shape in the .svg-file. Tag name <g> with attribute id
            private const string GuidString = "{0}";

            // In the format: GuidString-ZIndex-Counter
            // If Guid = System.Guid.Empty -> there is no specific guid
            // CliType and CliId are used to identify a shape/symbol in the event calls
            // Z-Index is used to identify the render-order
            // Avoid underscores in the format!
            private const string IdString = "G{0}_{1}_{2}";

            // In the format: ItemTypeString
            // Object type of a shape as defined in AML
            private const string ObjectType = "{0}";

            // SVG-Link-Command with formatable string as transparent clickable area
            private const string OnSvgClickFormat = "parent.Symbol_Click(this, {0});";

            // SVG-Link-Command with formatable string as double clickable area and various features
            private const string OnSvgDoubleClickExFormat = "parent.Symbol_DoubleClickEx2(this, evt.clientX, evt.clientY, {0}, {1});";

            // SVG-Link-Command with formatable string as double clickable area
            private const string OnSvgDoubleClickFormat = "parent.Symbol_DoubleClick(this, {0}, {1});";

            // SVG-Link-Command with formatable string to toggle a group
            private const string OnSvgGroupToggleClickFormat = "parent.Symbol_GroupToggleClick(this, {0}, {1}, {2}, {3}, {4});";

            // SVG-Link-Command with formatable string to prepare multi toggle clicks
            private const string OnSvgPrepareMultiToggleFormat = "parent.Symbol_PrepareMultiToggle(new Array({0}));";

            // In the format: ZIndex-Counter
            // Identification of a shape
            // Avoid underscores in the format!
            private const string ShapeIdString = "{0}";

            // Transparent clickable area in the .svg-file
            // Attribute order: id-, y-, x-, width-, height-text
            private const string SvgAddressableArea = "<rect id=\"{0}\" x=\"{2}\" y=\"{1}\" width=\"0\" height=\"0\" style=\"z-index:0; stroke:#000; stroke-opacity:0.0; fill:#000; fill-opacity:0.0;\"></rect>";

            // Transparent clickable area in the .svg-file
            // Attribute order: id-, y-, x-, width-, height-, z-index-, title-text
            private const string SvgApiClickArea = "<rect id=\"{0}\" onclick=\"{14}\" title=\"{6}\" data-pz-id=\"{7}\" data-pz-type=\"{8}\" data-pz-shape-id=\"{9}\" data-pz-diagram-id=\"{10}\" data-pz-facet=\"{12}\" class=\"{11}\" x=\"{2}\" y=\"{1}\" width=\"{4}\" height=\"{5}\" style=\"z-index:{3}; stroke:#000; stroke-opacity:0.0; fill:#000; fill-opacity:0.0; cursor:pointer;\"></rect>";

            // Transparent clickable area in the .svg-file
            // Attribute order: id-, y-, x-, width-, height-, z-index-, title-text
            private const string SvgClickArea = "<rect id=\"{0}\" onclick=\"{14}\" title=\"{6}\" data-pz-guid=\"{7}\" data-pz-type=\"{8}\" data-pz-shape-id=\"{9}\" data-pz-diagram-id=\"{10}\" class=\"{11}\" data-pz-grouped-shape-item-origin-keys=\"{13}\" x=\"{2}\" y=\"{1}\" width=\"{4}\" height=\"{5}\" style=\"z-index:{3}; stroke:#000; stroke-opacity:0.0; fill:#000; fill-opacity:0.0; cursor:pointer;\"></rect>";

            // Double clickable area in the .svg-file
            // Attribute order: href-, onclick-, y-, x-, z-index-, width;, height-text
            private const string SvgDoubleClickArea = "<g><image xmlns:xlink=\"http://www.w3.org/1999/xlink\" xlink:href=\"{0}\" onclick=\"{1}\" x=\"{3}\" y=\"{2}\" style=\"z-index:{4}; cursor:pointer;\" width=\"{5}\" height=\"{6}\" /></g>";

            #endregion

            #region Fields
            /// <summary>
            /// Set by PrepareForNextRun from the options.
            /// </summary>
            private bool _allowToggleAndDetailContentLink;

            private bool _closeAllControlledAreas;

            /// <summary>
            /// Turned on when the first controlled area is written, so the script object and load
            /// handler are declared only once per run.
            /// </summary>
            private bool _controlledAreaBoundsDefined;

            /// <summary>
            /// Slash-normalised link prefix for OLE images. Null when the save directory does not
            /// exist.
            /// </summary>
            private string _currentOleImageLinkPathPrefix;

            private DirectoryInfo _currentOleImageSaveDirectory;

            private Size _currentRenderAssignmentSymbolPixelSize;

            /// <summary>
            /// Decides whether the assignment symbol sits below the symbol or is centred on its
            /// right side.
            /// </summary>
            private AssignmentSymbolPort _currentRenderAssignmentSymbolPort;

            private CultureInfo _currentRenderCulture;

            private List<string> _currentRenderIgnoredAssignmentModelTypes;

            /// <summary>
            /// Counts saved click areas per item origin key, so several shapes of one item get
            /// distinct ids.
            /// </summary>
            private SortedDictionary<string, int> _currentRenderItemShapeCount;

            private string _currentRenderRelativeAssignmentSymbolPath;

            /// <summary>
            /// Starts at 10000 each run and grows by one for every written click area, assignment
            /// image or addressable area.
            /// </summary>
            private int _currentRenderZIndex;

            /// <summary>
            /// The rendered diagram. The handler reads its storage, and IsExportableAssignment
            /// compares assignments against it.
            /// </summary>
            private IDiagram _diagram;

            private Predicate<IDiagram> _exportableDiagramPredicate;

            /// <summary>
            /// Click area ids per group id, filled by RegisterGroupMember.
            /// </summary>
            private SortedDictionary<string, List<string>> _groupMembers;

            /// <summary>
            /// Maps group names to their generated id and last controlled area. The map is cleared
            /// each run, so ids change between runs.
            /// </summary>
            private SortedDictionary<string, ControlledAreaDescriptor> _groupNameMap;

            private string _inactiveBorderColor;

            private string _inactiveColor;

            private string _inactiveFontColor;

            private IMethod _method;

            private bool _multiAssignmentPopupDisplayModelType;

            private bool _openExternalLinkInsteadOfDetailContentIfNoAssigmentExists;

            /// <summary>
            /// Grows by one on each PrepareForNextRun and forms the first part of every generated
            /// id.
            /// </summary>
            private int _renderCallCount;


            /// <summary>
            /// Bounds per click area id. The first entry triggers the script object declaration in
            /// RegisterSymbolBounds.
            /// </summary>
            private SortedDictionary<string, RectangleF> _symbolBounds;

            // values used for tailoring (hiding inactive shapes)
            private bool _tailorIfModelIsEmpty;

            private string _tailoringAttributeType;

            /// <summary>
            /// Already split and trimmed filter values. The array is never null after a prepare.
            /// </summary>
            private string[] _tailoringAttributeValue;

            private List<string> _tailoringEmptyModelWhitelist;

            /// <summary>
            /// Dereferenced without a null check in HandleSymbolSavingAction, so a run that saves
            /// SVG needs a token with a context.
            /// </summary>
            private ContextToken _token;
            #endregion

            #region Constructor

            /// <summary>
            /// The item shape counts stay null until PrepareForNextRun, which therefore has to run
            /// before any symbol is saved.
            /// </summary>
            internal SavingDelegatesContainer()
            {
                _diagram = null;
                _renderCallCount = 0;
                _currentRenderZIndex = 0;
                _currentRenderCulture = null;
                _currentRenderItemShapeCount = null;
                _currentRenderRelativeAssignmentSymbolPath = null;
                _currentRenderAssignmentSymbolPixelSize = Size.Empty;
                _currentRenderIgnoredAssignmentModelTypes = new List<string>();
                _currentOleImageSaveDirectory = null;
                _currentOleImageLinkPathPrefix = null;
                _openExternalLinkInsteadOfDetailContentIfNoAssigmentExists = false;
                _multiAssignmentPopupDisplayModelType = false;
                _allowToggleAndDetailContentLink = false;
                _closeAllControlledAreas = false;
                _groupNameMap = new SortedDictionary<string, ControlledAreaDescriptor>();
                _groupMembers = new SortedDictionary<string, List<string>>();
                _symbolBounds = new SortedDictionary<string, RectangleF>();
                _controlledAreaBoundsDefined = false;
                _exportableDiagramPredicate = null;
            }

            #endregion

            #region Methods

            /// <summary>
            /// Writes the clickable areas and scripts of a symbol into an SVG output.
            /// </summary>
            /// <param name="args">The <see cref="SymbolSavingArgs"/>.</param>
            internal void HandleSymbolSavingAction(SymbolSavingArgs args)
            {
                // Non-SVG output gets no click areas or scripts.
                if (!args.IsSvgCanvas)
                {
                    return;
                }

                string fixationCssClass = string.Empty;
                string planeTypeCssClass = string.Empty;

                // The CSS class strings are computed before the saving state is checked.
                if (args.Symbol is IFixed fixedSymbol)
                {
                    fixationCssClass = GraphicUtility.GetFixationCssClass(fixedSymbol);
                }

                if (args.Symbol is IPlane planeSymbol)
                {
                    planeTypeCssClass = " " + GraphicUtility.GetPlaneTypeCssClass(planeSymbol);
                }

                // Output is written only once the symbol has been saved, so the rectangles and
                // scripts follow the symbol's own drawing in the stream.
                if (args.State != SavingState.Saved)
                {
                    return;
                }

                // With the RestApi filter the click area carries an id and a facet attribute;
                // otherwise it carries a guid and the grouped origin keys. Both templates use the
                // same positional arguments up to index 11, and index 14 for the click script.
                string clickAreaFormat = _token.Filters.Contains("RestApi") ? SvgApiClickArea : SvgClickArea;

                // Positions are rounded down and lengths rounded up in pixels, so a click area
                // never starts after or ends before the symbol it covers.
                string ToCoordinate(float value) => args.IsSvgCanvas
                    ? GraphicUtility.ToPixel(value * args.Scaling, GraphicUtility.RoundingType.Floor).ToString(CultureInfo.InvariantCulture)
                    : GraphicUtility.ToVmlPixel(value * args.Scaling, GraphicUtility.RoundingType.Floor);

                float ToLength(float value) => args.IsSvgCanvas
                    ? GraphicUtility.ToPixel(value * args.Scaling, GraphicUtility.RoundingType.Ceiling)
                    : GraphicUtility.Round(value, GraphicUtility.RoundingType.Ceiling);

                string ToVmlLength(float value) => GraphicUtility.ToVmlPixel(value * args.Scaling, GraphicUtility.RoundingType.Round);

                // Writes directly into the image stream with the canvas's encoding, between the
                // canvas's own output.
                void Write(string text)
                {
                    byte[] bytes = args.Encoding.GetBytes(text);
                    args.Stream.Write(bytes, 0, bytes.Length);
                }

                // With the RestApi filter, the element type's API name is used when the rule set
                // knows the entity. Otherwise the fallback type name is used.
                string GetItemTypeName(IEntity element, string fallbackType) =>
                    _token.Filters.Contains("RestApi") && _token.Context.RuleSet.TryGetElementType(element, out ElementType elementType)
                        ? FrameworkServicesLocalizationUtility.GetApiName(elementType, _token.Context.Storage)
                        : fallbackType;

                // Find the shape behind the symbol
                string hoverTitle = string.Empty;
                // A rendered shape gives its original shape and its hover title. A plain shape tag
                // leaves the hover title empty.
                IShape shape = args.Symbol.Tag as IShape;
                if (shape == null && args.Symbol.Tag is IRenderedShape renderedShape)
                {
                    shape = renderedShape.OriginalShape;
                    hoverTitle = renderedShape.HoverTitle;
                }

                string comparisonCssClass = shape != null ? GraphicUtility.GetComparisonCssClass(shape) : null;

                // Group toggling
                string groupToggleScript = string.Empty;
                var controlledAreas = new SortedDictionary<string, RectangleF>();

                // Multi-group shapes get one toggle call per controlled group, preceded by a call
                // that prepares the multi toggle for all ids. ControlledAreas must have at least
                // as many entries as ControlledGroupNames.
                if (args.Symbol.Tag is IGroupShape2 multiGroupShape)
                {
                    if (multiGroupShape.ControlledGroupNames != null)
                    {
                        string[] groupIds = new string[multiGroupShape.ControlledGroupNames.Length];
                        int index = 0;
                        foreach (string groupName in multiGroupShape.ControlledGroupNames)
                        {
                            RectangleF controlledArea = multiGroupShape.ControlledAreas[index];
                            string groupId = GetGroupId(groupName, controlledArea);
                            groupIds[index] = "'" + groupId + "'";
                            // Coordinates are formatted with the invariant culture, so the script
                            // always gets a decimal point.
                            groupToggleScript += " " + string.Format(CultureInfo.InvariantCulture, OnSvgGroupToggleClickFormat,
                                "'" + groupId + "'", controlledArea.X, controlledArea.Y, controlledArea.Width, controlledArea.Height);

                            // Controlled areas are collected only when all of them are to be
                            // closed, and their bounds are written after the click area.
                            if (_closeAllControlledAreas)
                            {
                                controlledAreas[groupId] = controlledArea;
                            }

                            index++;
                        }

                        // Example: groups with ids Ga and Gb give
                        // "parent.Symbol_PrepareMultiToggle(new Array('Ga', 'Gb'));" followed by
                        // two toggle calls.
                        groupToggleScript = string.Format(OnSvgPrepareMultiToggleFormat, string.Join(", ", groupIds)) + groupToggleScript;
                    }
                }
                else if (args.Symbol.Tag is IGroupShape controllingGroupShape && !string.IsNullOrEmpty(controllingGroupShape.ControlledGroupName))
                {
                    // A single-group controller gets one toggle call for its controlled area.
                    RectangleF controlledArea = controllingGroupShape.ControlledArea;
                    string groupId = GetGroupId(controllingGroupShape.ControlledGroupName, controlledArea);
                    groupToggleScript = string.Format(CultureInfo.InvariantCulture, OnSvgGroupToggleClickFormat,
                        "'" + groupId + "'", controlledArea.X, controlledArea.Y, controlledArea.Width, controlledArea.Height);

                    if (_closeAllControlledAreas)
                    {
                        controlledAreas[groupId] = controlledArea;
                    }
                }

                string clickAreaId = string.Empty;
                string itemKey = string.Empty;
                string itemType = string.Empty;
                string shapeKey = string.Empty;
                string childDiagramKey = string.Empty;

                // The release behaviour comes from the diagram's storage, not from the renderer.
                // Without one, only the attribute filter and empty-model checks apply.
                ReleaseCycleBehaviourBase releaseBehaviour = _diagram.Storage.GetFromApplicationLayerStorage(als => als.Context.Behaviours)?.ReleaseBehaviour;

                IEntity entity = null;
                if (shape?.Item != null)
                {
                    // Structure-building shapes use their last released version. Other shapes use
                    // the last version in process or released. Without a release behaviour or a
                    // version, the item itself is used.
                    entity = releaseBehaviour?.GetLastVersionEntity(shape.Item, _token,
                        shape.IsStructureBuilding() ? LastVersionStrategy.Released : LastVersionStrategy.LastInProcessOrReleased) ?? shape.Item;
                }

                // The facet's API name goes into the data-pz-facet attribute of the RestApi
                // template. It is null when no facet applies.
                _token.Context.Rules.TryDetermineFacet(entity, out Facet facet);
                string facetApiName = facet != null ? FrameworkServicesLocalizationUtility.GetApiName(facet.Type, _token.Context.Storage) : null;
                // Concatenates fixation, comparison and plane classes. Only the plane class brings
                // its own leading space.
                string cssClass = fixationCssClass + comparisonCssClass + planeTypeCssClass;

                if (shape?.Item != null)
                {
                    // The local function reads the captured variables when it is called, so the
                    // keys assigned after this point are the ones written. Each call also
                    // increases the z-index.
                    string FormatClickArea() => string.Format(
                        CultureInfo.InvariantCulture,
                        clickAreaFormat,
                        clickAreaId,
                        ToCoordinate(args.Symbol.Position.Y),
                        ToCoordinate(args.Symbol.Position.X),
                        ++_currentRenderZIndex,
                        ToLength(args.Symbol.Size.Width),
                        ToLength(args.Symbol.Size.Height),
                        SimpleHttpUtility.HtmlAttributeEncode(hoverTitle ?? string.Empty),
                        itemKey,
                        itemType,
                        shapeKey,
                        childDiagramKey,
                        cssClass,
                        facetApiName,
                        (shape as RenderShape)?.GroupedShapeItemOriginKeys,
                        string.Empty);

                    // Falls back to the storage's method, so tailoring checks work when the
                    // options gave none.
                    _method = _method ?? shape.Item.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);

                    IItem baseItem = (shape.Item as RenderItem)?.BaseEntity as IItem;
                    IDiagram childDiagram = ShapeUtility.GetChildDiagram(shape, baseItem, _token);

                    bool isTailored = false;
                    // In editing mode, only the attribute filter can hide the click area.
                    // Release-cycle inactivity does not apply there.
                    if (shape.IsStructureBuilding() && IsTailoringConfigured())
                    {
                        isTailored = MatchesTailoringFilter(shape, childDiagram);

                        if (!isTailored && !args.IsInEditingMode)
                        {
                            isTailored = IsInactive(releaseBehaviour?.GetReleaseCycleElementType(shape.Item), releaseBehaviour, shape.Item, _token);
                        }
                    }

                    // Inactive, tailored and non-clickable shapes get only the addressable area
                    // written further below.
                    if (shape.IsActive && !isTailored && ShowClickableArea(shape))
                    {
                        string originKey = shape.Item.OriginKey;
                        // Example: an item shown twice in run 3 gets click area ids G3_{key}_1 and
                        // G3_{key}_2.
                        if (!_currentRenderItemShapeCount.ContainsKey(originKey))
                        {
                            _currentRenderItemShapeCount[originKey] = 0;
                        }
                        _currentRenderItemShapeCount[originKey] += 1;

                        string doubleClickScript = string.Empty;
                        string popupScript = string.Empty;
                        List<IDiagram> assignedDiagrams = StorageUtility.YieldThis(childDiagram).ToList();

                        if (assignedDiagrams != null && shape.IsStructureBuilding())
                        {
                            // Ignored model types, the rendered diagram itself and diagrams
                            // rejected by the predicate are dropped from the assignments.
                            assignedDiagrams = assignedDiagrams.FindAll(IsExportableAssignment);

                            if (assignedDiagrams.Count == 1)
                            {
                                bool isHidden = false;
                                if (assignedDiagrams.IsNotEmpty())
                                {
                                    isHidden = assignedDiagrams.FirstOrDefault().GetAttribute("application/x-attribute.is-hidden-element", CultureInfo.InvariantCulture) != null;
                                }

                                // A hidden diagram, or editing mode without assignment symbols,
                                // gives a single-click script. Otherwise a double-click script is
                                // built. _pageName is "{1}", so each inner format keeps only its
                                // second argument, the quoted origin key.
                                if ((args.NoAssignmentSymbol && args.IsInEditingMode) | isHidden)
                                {
                                    doubleClickScript = string.Format(OnSvgClickFormat,
                                        string.Format("'" + _pageName + "'", "D", entity.OriginKey, _currentRenderCulture.LCID));
                                }
                                else
                                {
                                    doubleClickScript = string.Format(OnSvgDoubleClickFormat,
                                        string.Format("'" + _pageName + "'", "M", assignedDiagrams[0].OriginKey, _currentRenderCulture.LCID),
                                        string.Format("'" + _pageName + "'", "D", assignedDiagrams[0].OriginKey, _currentRenderCulture.LCID));
                                }
                            }
                            else if (assignedDiagrams.Count > 1)
                            {
                                // The popup title is the item name with line breaks removed and a
                                // trailing space. Backslashes and single quotes are escaped for
                                // the script string. Example: "Order's step" becomes "Order\'s
                                // step ".
                                object name = StorageUtility.GetAttributeValue(shape.Item, "AT_NAME", _currentRenderCulture);
                                string title = name != null ? RemoveLineBreaks(name.ToString()) : string.Empty;
                                title += " ";
                                title = title.Replace("\\", "\\\\").Replace("'", "\\'");
                                if (args.IsSvgCanvas)
                                {
                                    // XML escaping comes after script escaping, so the title is
                                    // valid inside the SVG attribute as well.
                                    title = GraphicUtility.EscapeXmlText(title);
                                }

                                // A fresh GUID in compact format gives each popup its own script
                                // variable name.
                                string dataName = "data" + Guid.NewGuid().ToString("n");
                                doubleClickScript = string.Format(OnSvgDoubleClickExFormat, "'" + title + "'", dataName);

                                StringBuilder script = new StringBuilder();
                                script.AppendLine("<script type=\"text/javascript\">");
                                script.AppendFormat("var {0} = new Array();", dataName);
                                script.AppendLine();
                                foreach (IDiagram assignedDiagram in assignedDiagrams)
                                {
                                    script.AppendLine();
                                }
                                script.AppendLine("</script>");
                                popupScript = script.ToString();
                            }
                        }
                        else
                        {
                            assignedDiagrams = new List<IDiagram>();
                        }

                        // This check ignores editing mode, unlike the one above. An inactive shape
                        // still gets its click area but loses its assignments.
                        bool isInactive = false;
                        if (IsTailoringConfigured())
                        {
                            isInactive = MatchesTailoringFilter(shape, childDiagram);
                        }

                        if (!isInactive)
                        {
                            // Without a release behaviour from the storage the shape has no
                            // release cycle type, so only the empty model check below applies.
                            ReleaseCycleElementType releaseCycleType = releaseBehaviour?.GetReleaseCycleElementType(shape.Item);
                            if (releaseCycleType != null && IsInactive(releaseCycleType, releaseBehaviour, shape.Item, _token))
                            {
                                isInactive = true;
                            }
                            else if (childDiagram != null && _tailorIfModelIsEmpty)
                            {
                                // Model is empty
                                isInactive = childDiagram.GetShapes().IsEmpty() &&
                                    (_tailoringEmptyModelWhitelist == null || !_tailoringEmptyModelWhitelist.Contains(childDiagram.Type));
                                childDiagramKey = childDiagram?.OriginKey;
                            }
                        }

                        if (!isInactive)
                        {
                            // Prefers the child diagram's key. With a release behaviour and no
                            // child diagram, the key of the version diagram for the current role
                            // is used.
                            childDiagramKey = childDiagram?.OriginKey;
                            if (releaseBehaviour != null && string.IsNullOrWhiteSpace(childDiagramKey))
                            {
                                Role role = args.IsInEditingMode ? Role.Editor : Role.Viewer;
                                if (releaseBehaviour.GetVersionEntity(shape, role, _token.User) is IDiagram versionDiagram)
                                {
                                    childDiagramKey = versionDiagram.OriginKey;
                                }
                            }
                        }
                        else
                        {
                            // Clearing the assignments means no assignment symbol and no popup are
                            // offered for an inactive shape.
                            assignedDiagrams.Clear();
                        }

                        // && binds tighter than ||. The click area is written here either when
                        // there are no assignments, or when an assignment symbol path is set and
                        // not suppressed. The other cases fall through to the else branch.
                        if (assignedDiagrams.Count == 0 || !string.IsNullOrEmpty(_currentRenderRelativeAssignmentSymbolPath) && !args.NoAssignmentSymbol)
                        {
                            // Id format G{run}_{item origin key}_{shape count of that item}.
                            clickAreaId = string.Format(IdString, _renderCallCount, entity.OriginKey, _currentRenderItemShapeCount[originKey]);
                            itemKey = string.Format("{0}", entity.OriginKey);
                            itemType = string.Format("{0}", GetItemTypeName(entity, shape.Item.Type));
                            shape.EnsureOriginKey();
                            shapeKey = string.Format("{0}", shape.OriginKey);
                            childDiagramKey = string.Format("{0}", childDiagramKey);

                            Write(FormatClickArea());

                            // Assignment symbol
                            if (assignedDiagrams.Count > 0)
                            {
                                // The symbol sits 10 units to the right of the shape. For ports
                                // other than East it also sits 10 units below. For East it is
                                // centred on the shape's height, using the pixel height converted
                                // to LoMetric.
                                float symbolX = args.Symbol.Position.X + args.Symbol.Size.Width + 10f;
                                float symbolY = _currentRenderAssignmentSymbolPort != AssignmentSymbolPort.East
                                    ? args.Symbol.Position.Y + args.Symbol.Size.Height + 10f
                                    : args.Symbol.Position.Y + args.Symbol.Size.Height / 2f - GraphicUtility.ToLoMetric(_currentRenderAssignmentSymbolPixelSize.Height, GraphicUtility.RoundingType.Round) / 2f;
                                PointF assignmentSymbolPosition = new PointF(symbolX, symbolY);

                                StringBuilder output = new StringBuilder();
                                itemKey = string.Format("{0}", entity.OriginKey);
                                itemType = string.Format("{0}", shape.Item.Type);
                                shape.EnsureOriginKey();
                                shapeKey = string.Format("{0}", shape.OriginKey);
                                childDiagramKey = string.Format("{0}", childDiagramKey);

                                // Writes the image with the assignment path and the click script.
                                // Arguments after index 6 are not referenced by this template.
                                output.AppendFormat(
                                    CultureInfo.InvariantCulture,
                                    SvgDoubleClickArea,
                                    _currentRenderRelativeAssignmentSymbolPath,
                                    doubleClickScript,
                                    ToCoordinate(assignmentSymbolPosition.Y),
                                    ToCoordinate(assignmentSymbolPosition.X),
                                    ++_currentRenderZIndex,
                                    _currentRenderAssignmentSymbolPixelSize.Width,
                                    _currentRenderAssignmentSymbolPixelSize.Height,
                                    itemKey,
                                    itemType,
                                    shapeKey,
                                    childDiagramKey);

                                // The addressable area id uses Guid.Empty and the z-index just
                                // used, so it differs from the item's click area id.
                                string addressableAreaId = string.Format(IdString, _renderCallCount, Guid.Empty, _currentRenderZIndex);
                                // Group members also register their assignment symbol, with
                                // zero-size bounds at its position.
                                if (args.Symbol.Tag is IGroupShape assignmentGroupShape && assignmentGroupShape.GroupNames != null)
                                {
                                    RegisterSymbolBounds(addressableAreaId, new RectangleF(assignmentSymbolPosition, SizeF.Empty), args.Stream, args.Encoding);
                                    foreach (string memberGroupName in assignmentGroupShape.GroupNames)
                                    {
                                        RegisterGroupMember(GetGroupId(memberGroupName, null), addressableAreaId, args.Stream, args.Encoding);
                                    }
                                }

                                string addressableArea = string.Format(
                                    CultureInfo.InvariantCulture,
                                    SvgAddressableArea,
                                    addressableAreaId,
                                    ToCoordinate(assignmentSymbolPosition.Y),
                                    ToCoordinate(assignmentSymbolPosition.X),
                                    ToVmlLength(1000f),
                                    ToVmlLength(1000f),
                                    ++_currentRenderZIndex,
                                    0,
                                    0);
                                output.AppendLine(addressableArea);
                                output.AppendLine();
                                // A popup script, when present, follows the assignment symbol
                                // markup.
                                output.AppendLine(popupScript);
                                Write(output.ToString());
                            }
                        }
                        else
                        {
                            // Reached when assignments exist but there is no assignment symbol
                            // path or symbols are suppressed. The click area and any popup script
                            // are written without an assignment image.
                            StringBuilder output = new StringBuilder();
                            clickAreaId = string.Format(IdString, _renderCallCount, entity.OriginKey, _currentRenderItemShapeCount[originKey]);
                            itemKey = string.Format("{0}", entity.OriginKey);
                            itemType = string.Format("{0}", GetItemTypeName(entity, shape.Item.Type));
                            shape.EnsureOriginKey();
                            shapeKey = string.Format("{0}", shape.OriginKey);
                            childDiagramKey = string.Format("{0}", childDiagramKey);

                            output.Append(FormatClickArea());
                            output.AppendLine();
                            output.AppendLine(popupScript);
                            Write(output.ToString());
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(groupToggleScript) || !string.IsNullOrEmpty(hoverTitle))
                {
                    // Symbols without an item still get a click area when they toggle groups or
                    // carry a hover title.
                    string shapeKeyValue = shape != null ? shape.OriginKey : string.Empty;

                    itemKey = string.Empty;
                    itemType = string.Format("{0}", GetItemTypeName(entity, string.Empty));

                    // A shape with an empty origin key gets one set by EnsureOriginKey. Without a
                    // shape, a random GUID serves as the shape key.
                    if (shapeKeyValue == string.Empty)
                    {
                        if (shape != null)
                        {
                            shape.EnsureOriginKey();
                        }
                        else
                        {
                            shapeKeyValue = Guid.NewGuid().ToString();
                        }
                    }

                    shapeKey = string.Format("{0}", shapeKeyValue != string.Empty ? shapeKeyValue : shape?.OriginKey ?? shapeKeyValue);
                    childDiagramKey = string.Format("{0}", childDiagramKey);
                    // The id uses the z-index before the increment in the format call, so it
                    // matches the previously written element's number plus the Guid.Empty marker.
                    clickAreaId = string.Format(IdString, _renderCallCount, Guid.Empty, _currentRenderZIndex);

                    // Here index 14 carries the group toggle script as the onclick handler.
                    string clickArea = string.Format(
                        CultureInfo.InvariantCulture,
                        clickAreaFormat,
                        clickAreaId,
                        ToCoordinate(args.Symbol.Position.Y),
                        ToCoordinate(args.Symbol.Position.X),
                        ++_currentRenderZIndex,
                        ToLength(args.Symbol.Size.Width),
                        ToLength(args.Symbol.Size.Height),
                        SimpleHttpUtility.HtmlAttributeEncode(hoverTitle ?? string.Empty),
                        itemKey,
                        itemType,
                        shapeKey,
                        childDiagramKey,
                        cssClass,
                        facetApiName,
                        (shape as RenderShape)?.GroupedShapeItemOriginKeys,
                        groupToggleScript);
                    Write(clickArea);
                }

                // Every symbol gets an addressable area
                if (string.IsNullOrEmpty(clickAreaId))
                {
                    // Any symbol that got no click area receives a zero-size addressable
                    // rectangle, so that scripts can still find it by id.
                    clickAreaId = string.Format(IdString, _renderCallCount, Guid.Empty, _currentRenderZIndex);
                    string addressableArea = string.Format(
                        CultureInfo.InvariantCulture,
                        SvgAddressableArea,
                        clickAreaId,
                        ToCoordinate(args.Symbol.Position.Y),
                        ToCoordinate(args.Symbol.Position.X),
                        ToVmlLength(1000f),
                        ToVmlLength(1000f),
                        ++_currentRenderZIndex,
                        ToLength(args.Symbol.Size.Width),
                        ToLength(args.Symbol.Size.Height));
                    Write(addressableArea);
                }

                // Group members register their bounds and their membership under the click area
                // id. RegisterSymbolBounds throws if that id was already registered in this run.
                if (!string.IsNullOrEmpty(clickAreaId) && args.Symbol.Tag is IGroupShape memberGroupShape && memberGroupShape.GroupNames != null)
                {
                    RegisterSymbolBounds(clickAreaId, new RectangleF(args.Symbol.Position, args.Symbol.Size), args.Stream, args.Encoding);
                    foreach (string groupName in memberGroupShape.GroupNames)
                    {
                        RegisterGroupMember(GetGroupId(groupName, null), clickAreaId, args.Stream, args.Encoding);
                    }
                }

                // Controlled area bounds are written last, one script block per group id, in
                // sorted key order.
                foreach (string groupId in controlledAreas.Keys)
                {
                    RegisterControlledAreaBounds(groupId, controlledAreas[groupId], args.Stream, args.Encoding, args.IsSvgCanvas);
                }
            }

            /// <summary>
            /// Prepares the container for the next rendering run.
            /// </summary>
            internal void PrepareForNextRun(
                IDiagram diagram,
                CultureInfo culture,
                AssignmentSymbolPort assignmentSymbolPort,
                string relativeAssignmentSymbolPath,
                Size assignmentSymbolPixelSize,
                IEnumerable<string> ignoredAssignmentModelTypes,
                string oleImageAbsoluteSavePath,
                string oleImageRelativeLinkPath,
                bool openExternalLinkInsteadOfDetailContentIfNoAssigmentExists,
                bool multiAssignmentPopupDisplayModelType,
                bool allowToggleAndDetailContentLink,
                bool closeAllControlledAreas,
                Predicate<IDiagram> exportableDiagramPredicate = null,
                string tailoringAttributeType = "",
                string tailoringAttributeValue = "",
                string inactiveColor = "",
                IMethod method = null,
                bool tailorIfModelIsEmpty = true,
                List<string> tailoringEmptyModelWhitelist = null,
                string inactiveBorderColor = "",
                string inactiveFontColor = "",
                ContextToken token = null)
            {
                // Resets all per-run state and copies the run's settings. The counters and maps
                // from the previous run are discarded, except _renderCallCount, which keeps
                // growing.
                _diagram = diagram;
                _token = token;
                _renderCallCount++;
                // Example: the first click area of each run gets z-index 10001.
                _currentRenderZIndex = 10000;
                // A null culture falls back to the invariant culture, so LCID and attribute reads
                // have a culture.
                _currentRenderCulture = culture ?? CultureInfo.InvariantCulture;
                _currentRenderItemShapeCount = new SortedDictionary<string, int>();
                _currentRenderAssignmentSymbolPort = assignmentSymbolPort;
                _currentRenderRelativeAssignmentSymbolPath = relativeAssignmentSymbolPath;
                _currentRenderAssignmentSymbolPixelSize = assignmentSymbolPixelSize;

                // The list is reused and refilled, so a null argument leaves no ignored model
                // types.
                _currentRenderIgnoredAssignmentModelTypes.Clear();
                if (ignoredAssignmentModelTypes != null)
                {
                    _currentRenderIgnoredAssignmentModelTypes.AddRange(ignoredAssignmentModelTypes);
                }

                // OLE image paths are set only when the save directory exists and a link path is
                // given. Example: "images\ole" becomes "images/ole/".
                if (Directory.Exists(oleImageAbsoluteSavePath) && oleImageRelativeLinkPath != null)
                {
                    _currentOleImageSaveDirectory = new DirectoryInfo(oleImageAbsoluteSavePath);
                    _currentOleImageLinkPathPrefix = oleImageRelativeLinkPath.Trim().Replace('\\', '/');
                    if (_currentOleImageLinkPathPrefix.Length > 0 && !_currentOleImageLinkPathPrefix.EndsWith("/", StringComparison.Ordinal))
                    {
                        _currentOleImageLinkPathPrefix += "/";
                    }
                }
                else
                {
                    _currentOleImageSaveDirectory = null;
                    _currentOleImageLinkPathPrefix = null;
                }

                _openExternalLinkInsteadOfDetailContentIfNoAssigmentExists = openExternalLinkInsteadOfDetailContentIfNoAssigmentExists;
                _multiAssignmentPopupDisplayModelType = multiAssignmentPopupDisplayModelType;
                _allowToggleAndDetailContentLink = allowToggleAndDetailContentLink;
                _closeAllControlledAreas = closeAllControlledAreas;
                _groupNameMap.Clear();
                _groupMembers.Clear();
                _symbolBounds.Clear();
                _controlledAreaBoundsDefined = false;
                _exportableDiagramPredicate = exportableDiagramPredicate;
                _tailoringAttributeType = tailoringAttributeType;
                // Splits the filter on commas and spaces in the same way as
                // RenderSubStep3_ApplyTailoring.
                _tailoringAttributeValue = string.IsNullOrWhiteSpace(tailoringAttributeValue)
                    ? new string[0]
                    : tailoringAttributeValue.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToArray();
                _tailoringEmptyModelWhitelist = tailoringEmptyModelWhitelist;
                _tailorIfModelIsEmpty = tailorIfModelIsEmpty;
                _inactiveColor = inactiveColor;
                _inactiveBorderColor = inactiveBorderColor;
                _inactiveFontColor = inactiveFontColor;
                _method = method;
            }

            /// <summary>
            /// Gets the internal id of a group and remembers its controlled area.
            /// </summary>
            private string GetGroupId(string groupName, RectangleF? controlledArea)
            {
                // The same name keeps one generated id for the whole run. Passing null keeps the
                // last recorded controlled area, and a value replaces it.
                if (!_groupNameMap.ContainsKey(groupName))
                {
                    _groupNameMap[groupName] = new ControlledAreaDescriptor { InternalGroupId = "G" + Guid.NewGuid().ToString("N") };
                }

                if (controlledArea.HasValue)
                {
                    _groupNameMap[groupName].ControlledArea = controlledArea.Value;
                }

                return _groupNameMap[groupName].InternalGroupId;
            }

            /// <summary>
            /// Determines whether a diagram may be offered as assignment.
            /// </summary>
            private bool IsExportableAssignment(IDiagram diagram)
            {
                // Checks run in order: ignored model type, then identity with the rendered diagram
                // by primary key, then the optional predicate.
                if (_currentRenderIgnoredAssignmentModelTypes.Contains(diagram.Type))
                {
                    return false;
                }

                if (_diagram != null && _diagram.PrimaryKey.Equals(diagram.PrimaryKey))
                {
                    return false;
                }

                return _exportableDiagramPredicate == null || _exportableDiagramPredicate(diagram);
            }

            /// <summary>
            /// Determines whether tailoring by attribute is configured.
            /// </summary>
            private bool IsTailoringConfigured()
            {
                // Tailoring needs an attribute type, at least one filter value and a method.
                return !string.IsNullOrEmpty(_tailoringAttributeType) && _tailoringAttributeValue.Length != 0 && _method != null;
            }

            /// <summary>
            /// Determines whether the diagram of a shape matches the tailoring filter.
            /// </summary>
            private bool MatchesTailoringFilter(IShape shape, IDiagram childDiagram)
            {
                // The tailoring attribute type must exist in the method. Otherwise the indexer
                // throws out of the saving callback.
                CultureInfo attributeCulture = _method.AttributeTypes[_tailoringAttributeType].IsInvariantCulture ? CultureInfo.InvariantCulture : _currentRenderCulture;
                IEntity tailoringEntity = childDiagram ?? shape.Item.GetLinkedDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams().FirstOrDefault();

                // Matches only when the attribute value equals one of the filter strings exactly,
                // compared through object Equals.
                return tailoringEntity != null &&
                    _tailoringAttributeValue.Contains<object>(StorageUtility.GetAttributeValue(tailoringEntity, _tailoringAttributeType, attributeCulture));
            }

            /// <summary>
            /// Writes the bounds of a controlled area as script.
            /// </summary>
            private void RegisterControlledAreaBounds(string groupId, RectangleF bounds, Stream stream, Encoding encoding, bool isSvg)
            {
                // Each call writes its own script block. The first call of a run also declares the
                // bounds object and, for SVG, a load handler that closes all groups.
                StringBuilder script = new StringBuilder();
                script.AppendLine();
                script.AppendLine("<script type=\"text/javascript\">");

                if (!_controlledAreaBoundsDefined)
                {
                    if (isSvg)
                    {
                        script.AppendLine("window.addEventListener(\"load\", function() {");
                        script.AppendLine("\tparent.Symbol_CloseAllGroups(document.rootElement.children[1]);");
                        script.AppendLine("}, false);");
                        script.AppendLine(string.Empty);
                    }

                    script.AppendLine("var __controlledAreaBounds = new Object();");
                    script.AppendLine();
                    _controlledAreaBoundsDefined = true;
                }

                script.AppendFormat("__controlledAreaBounds[\"{0}\"] = new Object();", groupId);
                // Invariant formatting keeps a decimal point in the script values in every
                // culture.
                script.AppendFormat("__controlledAreaBounds[\"{0}\"][\"x\"] = {1};", groupId, bounds.X.ToString(CultureInfo.InvariantCulture));
                script.AppendFormat("__controlledAreaBounds[\"{0}\"][\"y\"] = {1};", groupId, bounds.Y.ToString(CultureInfo.InvariantCulture));
                script.AppendFormat("__controlledAreaBounds[\"{0}\"][\"width\"] = {1};", groupId, bounds.Width.ToString(CultureInfo.InvariantCulture));
                script.AppendFormat("__controlledAreaBounds[\"{0}\"][\"height\"] = {1};", groupId, bounds.Height.ToString(CultureInfo.InvariantCulture));
                script.AppendLine();
                script.AppendLine("</script>");

                byte[] bytes = encoding.GetBytes(script.ToString());
                stream.Write(bytes, 0, bytes.Length);
            }

            /// <summary>
            /// Writes the membership of a click area in a group as script.
            /// </summary>
            private void RegisterGroupMember(string groupId, string clickAreaId, Stream stream, Encoding encoding)
            {
                // The first member of a group declares an array variable named by the group id,
                // "G" plus hex, which is a valid script identifier. Every member is then pushed by
                // its click area id.
                StringBuilder script = new StringBuilder();
                script.AppendLine();
                script.AppendLine("<script type=\"text/javascript\">");

                if (!_groupMembers.ContainsKey(groupId))
                {
                    _groupMembers[groupId] = new List<string>();
                    script.AppendFormat("var {0} = new Array();", groupId);
                    script.AppendLine();
                }

                _groupMembers[groupId].Add(clickAreaId);
                script.AppendFormat("{0}.push(\"{1}\");", groupId, clickAreaId);
                script.AppendLine();
                script.AppendLine("</script>");

                byte[] bytes = encoding.GetBytes(script.ToString());
                stream.Write(bytes, 0, bytes.Length);
            }

            /// <summary>
            /// Writes the bounds of a symbol as script.
            /// </summary>
            private void RegisterSymbolBounds(string clickAreaId, RectangleF bounds, Stream stream, Encoding encoding)
            {
                // Writes one script block per symbol. The first registration of a run also
                // declares the bounds object.
                StringBuilder script = new StringBuilder();
                script.AppendLine();
                script.AppendLine("<script type=\"text/javascript\">");

                if (_symbolBounds.Count == 0)
                {
                    script.Append("var __symbolBounds = new Object();");
                    script.AppendLine();
                }

                // Dictionary.Add throws ArgumentException for a click area id that was already
                // registered in the same run.
                _symbolBounds.Add(clickAreaId, bounds);
                script.AppendFormat("__symbolBounds[\"{0}\"] = new Object();", clickAreaId);
                script.AppendFormat("__symbolBounds[\"{0}\"][\"x\"] = {1};", clickAreaId, bounds.X.ToString(CultureInfo.InvariantCulture));
                script.AppendFormat("__symbolBounds[\"{0}\"][\"y\"] = {1};", clickAreaId, bounds.Y.ToString(CultureInfo.InvariantCulture));
                script.AppendFormat("__symbolBounds[\"{0}\"][\"width\"] = {1};", clickAreaId, bounds.Width.ToString(CultureInfo.InvariantCulture));
                script.AppendFormat("__symbolBounds[\"{0}\"][\"height\"] = {1};", clickAreaId, bounds.Height.ToString(CultureInfo.InvariantCulture));
                script.AppendLine();
                script.AppendLine("</script>");

                byte[] bytes = encoding.GetBytes(script.ToString());
                stream.Write(bytes, 0, bytes.Length);
            }

            #endregion
        }

        #endregion
        #endregion
    }
}
