/*
 * Turns diagrams into RTF picture markup and provides script functions for bookmarks, variables,
 * value conversion, dates and arithmetic. `__image` and `__imagepart` parse script parameters into
 * sizes in millimetres and a tiling delegate, then hand off to `RenderImage`. `RenderImage` either
 * decodes a stored PNG or draws the diagram onto an EMF canvas, derives a scale, cuts the image
 * into tiles and writes each tile as a hex-encoded `\pict` group. Variable functions share the
 * `_variables` dictionary through `SetVariableValue`. `__code` must run before its matching
 * `__codeend`, because the pair shares `_codeBlock` to save and restore output suppression.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Evvitor.Base.Canvas;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Rendering;
using Evvitor.Plugin.Document.Properties;
using Evvitor.Plugin.Document.Utilities;
using static Evvitor.Plugin.Document.Scapi.Parser;

namespace Evvitor.Plugin.Document.Scapi
{
    public sealed partial class Interpreter
    {
        #region Methods 

        /// <param name="diagram">The diagram that should be rendered</param>
        private Pre RenderImage(IDiagram diagram, float zoom, SizeF inflation, SizeF maxTileSize, int adjustmentPreference, string rendererTypeName, System.Predicate<IDiagram> InSelection, Layout layout, SortedDictionary<string, object> additionalRenderingOptions, ArrayList rendererArgs, TilesCreator tilesCreator)
        {
            // Returns true only for a non-null value that converts to false; a null value counts
            // as "not false", so a missing option never disables anything.
            bool IsFalse(object possibleBool) => possibleBool != null && !Convert.ToBoolean(possibleBool); // Plugin rule handling is a mess, 0/False/false should result in false

            // A null dictionary is replaced so that the option writes and lookups below never need
            // a null check.
            if (additionalRenderingOptions == null)
                additionalRenderingOptions = new SortedDictionary<string, object>();

            // The caller's dictionary is changed in place, so the renderer receives the context
            // token among its options.
            additionalRenderingOptions["ContextToken"] = _contextToken;

            Boolean preferSavedGraphic;
            // The saved graphic is preferred unless the option is present and converts to false,
            // so an absent option means true.
            preferSavedGraphic = !additionalRenderingOptions.TryGetValue("PreferSavedGraphic", out var preferSavedGraphicObject) || !IsFalse(preferSavedGraphicObject);

            // A configured layouter may return a re-laid-out diagram; if the layout, its layouter
            // or its instance is null, the original diagram is kept.
            diagram = layout?.Layouter?.GetInstance(null)?.Layout(diagram, _contextToken, layout.Layouter?.Providers) ?? diagram;

            // A renderer from the factory is built only when no layout is configured; with a
            // layout, the layout's own renderer is used further down.
            var drawer = layout == null ? DiagramRendererFactory.CreateDiagramRenderer(rendererTypeName, InSelection, additionalRenderingOptions, rendererArgs?.ToArray() ?? new object[0]) : null;
            FontInfo fontInfo;
            // The GDI font exists only long enough to be converted; the resulting FontInfo is kept
            // after the font is disposed and is passed to the renderer.
            using (var font = new System.Drawing.Font("Arial", 10))
            {
                fontInfo = FontInfo.FromFont(font);
                fontInfo.Color = Color.Black;
            }

            // Everything from choosing the source image to building the RTF runs under one lock,
            // so concurrent calls render one at a time.
            lock (_RENDERIMAGE_LOCK) // To avoid the rendering engine from being shared between render sessions in MULTITHREADED setting
            {
                // Declared outside the try block so that the finally clause can dispose whichever
                // image was produced.
                ImageData imageData = null; // Will contain the RM diagram as an image
                try
                {
                    // The returned diagram may differ from the input when another diagram carries
                    // the stored graphic.
                    IDiagram graphicBearingDiagram = GetDiagramWithGraphic(diagram);


                    String rawAlternativeGraphicPng = null;
                    // A stored graphic is used either when it lives on a different diagram or when
                    // saved graphics are preferred, which is the default.
                    bool useAlternativeGraphic = !graphicBearingDiagram.Equals(diagram) || preferSavedGraphic;
                    if (useAlternativeGraphic)
                        rawAlternativeGraphicPng = graphicBearingDiagram.GetAttributeValue<String>(RENDERED_PNG_ATTRIBUTE, Culture);

                    // When no stored PNG exists, a stored SVG is looked up and converted to PNG as
                    // a second source.
                    if (useAlternativeGraphic && string.IsNullOrWhiteSpace(rawAlternativeGraphicPng))
                    {
                        String svg = graphicBearingDiagram.GetStringFromFileRelatedAttribute("application/x-attribute.rendered-svg.related.Fixed", Culture);

                        // The diagram may have been saved with the Culture settings. We need to try both the Culture and the context's DefaultDataCulture if the previous was not succesful
                        if (string.IsNullOrWhiteSpace(svg) && Culture != _contextToken.Context.DefaultDataCulture)
                        {
                            // The SVG is first looked up under the current Culture and then under
                            // the context's default data culture, so graphics saved under either
                            // culture are found.
                            svg = graphicBearingDiagram.GetStringFromFileRelatedAttribute("application/x-attribute.rendered-svg.related.Fixed", _contextToken.Context.DefaultDataCulture);
                        }


                        // Inside this block no PNG was stored, so a warning is logged and the SVG
                        // string is converted to base64 PNG.
                        if (string.IsNullOrWhiteSpace(rawAlternativeGraphicPng))
                        {
                            LogEvent(TraceEventType.Warning, EventClass.General, Resources.Warning_AlternativeGraphicNotAvailableAsPng);
                            rawAlternativeGraphicPng = RenderingUtility.SvgToPngBase64(svg);
                        }
                    }

                    // If neither a PNG nor a convertible SVG produced data, execution falls
                    // through to the else branch and the diagram is rendered live.
                    if (useAlternativeGraphic && !string.IsNullOrWhiteSpace(rawAlternativeGraphicPng))
                    {
                        // A data-URI prefix is removed because `Convert.FromBase64String` accepts
                        // only the bare base64 payload.
                        rawAlternativeGraphicPng = rawAlternativeGraphicPng.Replace("data:image/png;base64,", string.Empty);
                        imageData = new ImageData(Convert.FromBase64String(rawAlternativeGraphicPng), ImageFormat.Png);
                    }
                    else
                    {
                        // Live rendering draws onto an EMF canvas and saves it into this stream,
                        // which becomes the image data.
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // temporarily set a WHITE background for the RM diagram so that RTF documents with transparent color control are shown correctly in word processors
                            Color originalBackColor = diagram.BackColor;
                            // Empty, transparent or zero-alpha backgrounds are replaced by white;
                            // the original colour is restored once the image has been saved.
                            if (diagram.BackColor.IsEmpty || diagram.BackColor == Color.Empty || diagram.BackColor == Color.Transparent || diagram.BackColor.A == 0)
                                diagram.BackColor = Color.White;

                            // A renderer name containing "BarChart" is instantiated by type name
                            // as a layouter and re-lays out the diagram with the providers of the
                            // "VerticalBarChartForSubProcess" layout, but only when both are
                            // available.
                            if (!string.IsNullOrEmpty(rendererTypeName) && rendererTypeName.Contains("BarChart"))
                            {
                                IDiagramLayouter layouter = (Activator.CreateInstance(Type.GetType(rendererTypeName)) as IDiagramLayouter);
                                if (layouter != null && _contextToken.Context.LayoutConfig.Layouts.TryGetValue("VerticalBarChartForSubProcess", out Layout barChartLayout))
                                    diagram = layouter.Layout(diagram, null, barChartLayout.Layouter?.Providers);
                            }

                            ICanvas canvas = CanvasFactory.CreateCanvas("EMF");
                            // The factory renderer needs the method taken from the diagram's
                            // application-layer storage; when that method is null, nothing is
                            // drawn and the canvas keeps its initial bounds.
                            if (drawer != null && layout == null)
                            {
                                IMethod method = diagram.Storage.GetFromApplicationLayerStorage<IMethod>(als => als.Context.Method);
                                if (method != null)
                                {
                                    drawer.Render(canvas, diagram, method, fontInfo, Culture, true, out IDiagramLayoutControlling diagramLayout);
                                }
                            }
                            else if (layout != null)
                            {
                                // A configured layout without a renderer falls back to
                                // `StandardRenderer`.
                                var renderer = layout?.Renderer?.GetInstance(null) ?? new StandardRenderer();
                                renderer.Render(canvas, _contextToken, diagram, Culture, layout?.Renderer?.Providers, out IDiagramLayoutControlling _, additionalRenderingOptions);
                            }

                            // The drawn bounds are grown by the inflation on every side before the
                            // image is saved.
                            RectangleF bounds = canvas.Bounds;
                            bounds.Inflate(inflation);
                            // A positive origin is pulled back to zero while the size grows by the
                            // same amount, so the area between the origin and the content is kept.
                            // For example, X=15 with Width=100 becomes X=0 with Width=115.
                            if (bounds.X > 0)
                            {
                                bounds.Width += bounds.X;
                                bounds.X = 0;
                            }
                            if (bounds.Y > 0)
                            {
                                bounds.Height += bounds.Y;
                                bounds.Y = 0;
                            }
                            canvas.Bounds = bounds;
                            // A zoom of zero or below saves at scale 1, because in that case
                            // fitting is done later through the RTF scale percentage rather than
                            // through the saved image.
                            canvas.SaveImage(ms, zoom <= 0 ? 1 : zoom, bounds, null);
                            canvas = null;
                            diagram.BackColor = originalBackColor;
                            // The position is rewound, although `ToArray` copies the whole buffer
                            // regardless of position.
                            ms.Position = 0;

                            imageData = new ImageData(ms.ToArray(), ImageFormat.Emf);
                        }
                    }

                    StringBuilder returnRES = new StringBuilder();

                    if (imageData == null) // RM problem?
                        return new Pre(returnRES.ToString());

                    int tilesInX;
                    RectangleF[,] tiles;
                    // A zoom of zero or below means "fit into maxTileSize": a width ratio and a
                    // height ratio are computed from the image size divided by 72 and multiplied
                    // by 254. For example, a width of 720 gives 2540, and a maximum width of 1270
                    // gives a ratio of 0.5.
                    if (zoom <= 0)
                    {
                        float diagramZoom = maxTileSize.Width / (imageData.Image.Width / 72f * 254f);
                        float diagramZoomVert = maxTileSize.Height / (imageData.Image.Height / 72f * 254f);
                        float diagramZoomNew = Math.Min(diagramZoom, diagramZoomVert);
                        // A positive preference fits the width only and a negative one the height
                        // only; zero keeps the smaller ratio, so the image fits both ways.
                        if (adjustmentPreference > 0)
                        { // "width"
                            diagramZoomNew = diagramZoom;
                        }
                        else if (adjustmentPreference < 0)
                        { // "height"
                            diagramZoomNew = diagramZoomVert;
                        }

                        // The cap is |zoom| when zoom lies strictly between -1 and 0, and 1
                        // otherwise. For example, -0.5 caps the fit at 0.5, while 0 or -2 cap it
                        // at 1, so a fitted image is never enlarged.
                        float diagramMaxZoom = Math.Abs(-1 < zoom && zoom < 0 ? zoom : -1);
                        diagramZoomNew = diagramZoomNew < diagramMaxZoom ? diagramZoomNew : diagramMaxZoom;

                        // The name notwithstanding, this value becomes the RTF
                        // `\picscalex`/`\picscaley` percentage; a ratio of 0.5 gives 50.
                        tilesInX = (int)(diagramZoomNew * 100);

                        // The tile size is divided by the ratio, so tiles cut from the unscaled
                        // image fill maxTileSize once scaled. For example, 1270/0.5 gives tiles
                        // 2540 wide.
                        tiles = tilesCreator(imageData, new SizeF(maxTileSize.Width / diagramZoomNew, maxTileSize.Height / diagramZoomNew));
                    }
                    else
                    {
                        // With a positive zoom, the scale is already in the saved image, so the
                        // pictures are emitted at 100 percent and tiled at maxTileSize.
                        tilesInX = 100;

                        tiles = tilesCreator(imageData, maxTileSize);
                    }

                    ImageFormat imageFormat = _imageFormat;
                    if (imageFormat == ImageFormat.Emf || imageFormat == ImageFormat.Wmf)
                    {
                        // Unless EMF is forced, an EMF or WMF target is switched to PNG when any
                        // shape's item is an OLE object; the first OLE item found ends the search.
                        if (!_forceEmf)
                        {
                            bool hasOleImages = false;
                            foreach (var item in diagram.GetShapes().Select(s => s.Item))
                            {
                                if (item != null && item.Kind == ItemKind.OLE)
                                {
                                    hasOleImages = true;
                                    break;
                                }
                            }

                            if (hasOleImages)
                            {
                                imageFormat = ImageFormat.Png;
                                LogEvent(TraceEventType.Warning, EventClass.General, "The chosen image format {0} is changed to {1}, because the diagram {2} contains Ole image object(s)", _imageFormat.ToString(), imageFormat.ToString(), diagram.GetAttributeValue("AT_NAME", Culture, true));
                            }
                        }
                    }

                    // The first dimension of the tile array is rows (y) and the second is columns
                    // (x), so tiles are emitted row by row, left to right.
                    for (int y = 0; y < tiles.GetLength(0); y++)
                    {
                        for (int x = 0; x < tiles.GetLength(1); x++)
                        {
                            RectangleF tileBounds = tiles[y, x];
                            // tileBounds is passed by ref, and its value after the call determines
                            // the destination size in twips below.
                            var tile = GraphicsUtility.GetTile(imageData.Image, ref tileBounds, imageFormat);
                            try
                            {
                                StringBuilder imgData = new StringBuilder();
                                // Each byte becomes two lowercase hex digits, which is the form
                                // RTF expects for embedded picture data.
                                foreach (var imageByte in tile.GetImageBytes())
                                {
                                    imgData.Append(imageByte.ToString("x2")); // In hexadecimal
                                }
                                // Tile units are divided by 254 per inch and multiplied by 1440
                                // twips per inch. For example, 2540 becomes 14400 twips.
                                SizeF dimensions = new SizeF(tileBounds.Width / 254 * 1440, tileBounds.Height / 254 * 1440); // 1 inch = 1440 twips, 1 inch = 2.54 cm.
                                int b = tilesInX;
                                // Destinations larger than 30000 twips on either side are shrunk
                                // by the next whole factor, and the scale percentage is multiplied
                                // by the same factor. For example, a width of 45000 gives 1.5,
                                // rounded up to 2, so the width becomes 22500 twips and the scale
                                // goes from 100 to 200.
                                float relativeWidth = dimensions.Width / 30000f;
                                float relativeHeight = dimensions.Height / 30000f;

                                if (Math.Max(relativeWidth, relativeHeight) > 1)
                                {
                                    float ZOOM = (float)Math.Ceiling(Math.Max(relativeWidth, relativeHeight));
                                    dimensions = new SizeF(dimensions.Width / ZOOM, dimensions.Height / ZOOM);
                                    b *= (int)ZOOM;
                                }

                                // For EMF, `\picw`/`\pich` are the image size converted to
                                // hundredths of a millimetre (size/72*2540); for PNG, the raw
                                // pixel size is used.
                                if (imageFormat == ImageFormat.Emf)
                                {
                                    returnRES.AppendFormat("{{\\*\\shppict {{\\pict\\emfblip \\picw{0}\\pich{1} \\picscalex{2}\\picscaley{2} \\picwgoal{3}\\pichgoal{4} ",
                                                           (int)(tile.Image.Width / 72f * 2540f),  // width in hundredths of millimeters
                                                           (int)(tile.Image.Height / 72f * 2540f), // height in hundredths of millimeters
                                                           b,                                    // horizontal scaling factor in percents
                                                           (int)dimensions.Width,                // width of the destination rectangle in twips
                                                           (int)dimensions.Height);              // height of the destination rectangle in twips
                                    returnRES.Append(imgData.ToString());
                                    returnRES.Append("}} \\par ");
                                }
                                else if (imageFormat == ImageFormat.Png)
                                {
                                    returnRES.AppendFormat("{{\\*\\shppict {{\\pict\\pngblip \\picw{0}\\pich{1} \\picscalex{2}\\picscaley{2} \\picwgoal{3}\\pichgoal{4} ",
                                                           tile.Image.Width,
                                                           tile.Image.Height,
                                                           b, // horizontal scaling factor in percents
                                                           (int)dimensions.Width, // width of the destination rectangle in twips
                                                           (int)dimensions.Height); // height of the destination rectangle in twips
                                    returnRES.Append(imgData.ToString());
                                    returnRES.Append("}} \\par ");
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing tile writes an escaped error marker carrying its row
                                // and column, and the remaining tiles are still processed.
                                returnRES.AppendFormat("IMG-ERROR[{0}, {1}]: {2} \\par ", y, x, RtfEscape(ex.Message));
                            }
                            finally
                            {
                                // The tile is disposed whether encoding succeeded or not; a
                                // failure inside `GetTile` itself happens before this try block.
                                tile.Dispose();
                            }
                        }
                    }

                    return new Pre(returnRES.ToString());
                }
                finally
                {
                    // The source image is released after every tile has been cut, on success and
                    // on exception alike.
                    imageData?.Dispose();
                }
            }
        }

        /// <summary>
        /// Evaluates all occurences of DOCUMENTCONTENTFLAGS() in the template and sets the corresp. variable values.
        /// </summary>
        private void SetDocumentContentFlags(ParsedTemplate parsedTemplate)
        {
            // Only function calls named "documentcontentflag" inside code of exec tags are
            // visited.
            FieldPredicateProvider predicate = new FieldPredicateProvider("Name", "documentcontentflag");
            foreach (var execTag in ParsedTemplate.FilterElementContent(parsedTemplate.Elements, "ExecTag", "Code", "FunctionCall", predicate.Predicate))
            {
                string varAlias = ((ParsedTemplate.FunctionCall)execTag).Parameters[0].ToStringRepresentation();
                string flag = ((ParsedTemplate.FunctionCall)execTag).Parameters[1].ToStringRepresentation(); // i.e. "flag"
                // The first and last characters are dropped to remove the literal's quotes; a
                // parameter shorter than two characters would make Substring throw.
                flag = flag.Substring(1, flag.Length - 2);
                // An already known variable keeps its value, so an earlier definition wins over
                // the flag. Otherwise the variable is set to whether the configured flags contain
                // this flag, and false when no flags are configured.
                if (!IsVariableKnown(varAlias))
                {
                    if (_documentContentFlags != null && _documentContentFlags.Length > 0 && _documentContentFlags.Contains(flag))
                        SetVariableValue(varAlias, true);
                    else
                        SetVariableValue(varAlias, false);
                }
            }
        }

        #endregion

        #region Scapi-Methods 

        private void SetVariableValue(string name, object value)
        {
            // The indexer adds a new name or overwrites an existing one without complaint.
            _variables[name] = value;
        }

        /// <summary>
        /// Converts the parameter to (System) single float. 
        /// </summary>
        /// <param name="parameterValues">(object)string</param>
        /// <returns>Single float</returns>
        private object __assingle(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                // The message uses the method name without its two leading underscores, which is
                // the script-facing function name; the other functions here follow the same
                // pattern.
                throw new ArgumentException("The number of arguments must be 1. (" + nameof(__assingle).Substring(2) + ")");
            }

            // The argument's string form goes through StringToInvariant and is then parsed with
            // invariant rules, so the decimal separator of the current culture does not matter.
            return Convert.ToSingle(StringToInvariant(parameterValues[0].ToString()), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Creates an <see cref="AttributeValueFilter"/> instance
        /// </summary>
        private object __attributefilter(object[] parameterValues)
        {
            if (parameterValues.Length != 3)
            {
                throw new ArgumentException("The number of arguments must be 3. (" + nameof(__attributefilter).Substring(2) + ")");
            }

            String attributeName = parameterValues[0].ToString();
            String querylanguage = parameterValues[1].ToString();
            String value = parameterValues[2].ToString();
            // An empty attribute name yields null instead of a filter.
            if (string.IsNullOrEmpty(attributeName))
                return null;

            int queryEvaluationMethod = 0;
            // A query-language value that is not an integer leaves the evaluation method at 0.
            int.TryParse(querylanguage, out queryEvaluationMethod);
            return new AttributeValueFilter(attributeName, queryEvaluationMethod, value, Culture);
        }

        /// <summary>
        /// Inserts bookmark.
        /// </summary>
        /// <param name="parameterValues">Name of bookmark</param>
        /// <returns>RTF bookmark as a <see cref="Pre"/></returns>
        private object __bookmark(object[] parameterValues)
        {
            if (parameterValues.Length < 1 || parameterValues.Length > 2)
            {
                throw new ArgumentException("The number of arguments must be 1 or 2. (" + nameof(__bookmark).Substring(2) + ")");
            }

            string bookmarkText = null;
            // Text is wrapped between start and end marks only when a second argument is present
            // and is a string; otherwise only the start mark is written, and `__bookmarkend` must
            // close it later.
            if (parameterValues.Length > 1 && parameterValues[1] is string)
                bookmarkText = RtfEscape((String)parameterValues[1]);

            if (bookmarkText != null)
                return new Pre(@"{\*\bkmkstart " + GetBookmarkParam(parameterValues[0].ToString()) + "}" + bookmarkText + @"{\*\bkmkend " + GetBookmarkParam(parameterValues[0].ToString()) + "}");
            else
                return new Pre(@"{\*\bkmkstart " + GetBookmarkParam(parameterValues[0].ToString()) + "}");
        }

        /// <summary>
        /// Inserts bookmark end.
        /// </summary>
        /// <param name="parameterValues">Name of bookmark</param>
        /// <returns>RTF bookmark end as a <see cref="Pre"/></returns>
        private object __bookmarkend(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException("The number of arguments must be 1. (" + nameof(__bookmarkend).Substring(2) + ")");
            }

            return new Pre(@"{\*\bkmkend " + GetBookmarkParam(parameterValues[0].ToString()) + "}");
        }

        /// <summary>
        /// Creates a bookmark reference to a specified bookmark. The link will navigate to the bookmark location.
        /// </summary>
        /// <param name="parameterValues">Name of bookmark and a label to show as the link</param>
        /// <returns>RTF reference as a <see cref="Pre"/></returns>
        private object __bookmarklink(object[] parameterValues)
        {
            if (parameterValues.Length != 2)
            {
                throw new ArgumentException("The number of arguments must be 2. (" + nameof(__bookmarklink).Substring(2) + ")");
            }
            String bookmarkName = parameterValues[0].ToString();
            String label = parameterValues[1].ToString();
            string bookmarkStr = GetBookmarkParam(bookmarkName);
            StringBuilder dataField = new StringBuilder();
            // The field data ends with a 4-byte little-endian length (name length plus one,
            // counting a terminator), followed by the name as two-byte characters and a closing
            // "0000". For example, "Ab" gives "03000000" "4100" "6200" "0000". `Convert.ToByte`
            // throws `OverflowException` for any character above 255.
            dataField.AppendFormat("{0:x2}000000", (bookmarkStr.Length + 1));
            foreach (char ch in bookmarkStr)
                dataField.AppendFormat("{0:x2}00", Convert.ToByte(ch));

            // The REF field with the `\h` switch makes the label a link to the bookmark; the label
            // is RTF-escaped and the bookmark name goes through GetBookmarkParam.
            return new Pre(@"{\field{\*\fldinst REF " + bookmarkStr + @" \\h {\*\datafield 08d0c9ea79f9bace118c8200aa004ba90b0200000008000000" + dataField + "0000}}{\\fldrslt " + RtfEscape(label) + @"}}");
        }

        /// <summary>
        /// Starts a code block. Any output generated by a piece of code inside a code block will be discarded. The code may not start another codeblock.
        /// </summary>
        private void __code(int callDepth, ref bool suppressOutput)
        {
            // A code block may only be opened at the top call depth and while no block is open;
            // otherwise InvalidOperationException is thrown.
            if (callDepth > 0 || _codeBlock.Item1) // Can't be nested
            {
                throw new InvalidOperationException();
            }

            // The caller's current suppression state is saved so that `__codeend` can restore it,
            // and output stays suppressed until then.
            _codeBlock = (true, suppressOutput);
            suppressOutput = true;
        }

        private void __codeend(int callDepth, ref bool suppressOutput)
        {
            // Closing requires an open block at the top call depth; an unmatched `__codeend`
            // throws.
            if (callDepth > 0 || !_codeBlock.Item1) // Can't be nested
            {
                throw new InvalidOperationException();
            }


            // The saved state is restored rather than simply cleared, so suppression that was
            // already active before the block stays active.
            suppressOutput = _codeBlock.Item2;
            _codeBlock = (false, false);
        }

        /// <summary>
        /// Converts the first parameter to another type.
        /// </summary>
        /// <param name="parameterValues">Parameters</param>
        /// <returns>Non nullable object, if first parameter was nullable</returns>
        private object __conversion(object[] parameterValues)
        {
            if (parameterValues.Length < 2 || parameterValues.Length > 3)
            {
                throw new ArgumentException("The number of arguments must be 2 or 3. (" + nameof(__conversion).Substring(2) + ")");
            }
            String initialString = parameterValues[0].ToString();
            var target_type = parameterValues[1].ToString();
            String format = parameterValues.Length == 3 ? parameterValues[2].ToString() : null;
            String converted_parameter = initialString;
            // Only the target type "DATE" (case-insensitive) is converted; any other type returns
            // the first argument's string unchanged.
            if (target_type.ToUpper() == "DATE")
            {

                DateTime target_value;

                //Added according to b=21803
                if (initialString.Contains(";"))
                {
                    var splitParameter = initialString.Split(';');
                    if (splitParameter.Length == 2)
                        initialString = splitParameter[1] + " " + splitParameter[0];
                }

                // Parsing first uses the current thread culture, then Culture, then three fixed
                // cultures obtained by LCID. The first success is formatted with Culture, using
                // the optional format.
                if (DateTime.TryParse(initialString, out target_value))
                    converted_parameter = format != null ? target_value.ToString(format, Culture) : target_value.ToString(Culture);
                else
                {
                    // ok, we include DE and US now
                    if (DateTime.TryParse(initialString, Culture, System.Globalization.DateTimeStyles.None, out target_value))
                        converted_parameter = format != null ? target_value.ToString(format, Culture) : target_value.ToString(Culture);
                    else
                    {
                        System.Globalization.CultureInfo engl = System.Globalization.CultureInfo.GetCultureInfo(1033);
                        System.Globalization.CultureInfo germ = System.Globalization.CultureInfo.GetCultureInfo(1031);
                        System.Globalization.CultureInfo ch = System.Globalization.CultureInfo.GetCultureInfo(3082);

                        if (DateTime.TryParse(initialString, engl, System.Globalization.DateTimeStyles.None, out target_value))
                            converted_parameter = format != null ? target_value.ToString(format, Culture) : target_value.ToString(Culture);
                        else if (DateTime.TryParse(initialString, germ, System.Globalization.DateTimeStyles.None, out target_value))
                            converted_parameter = format != null ? target_value.ToString(format, Culture) : target_value.ToString(Culture);
                        else if (DateTime.TryParse(initialString, ch, System.Globalization.DateTimeStyles.None, out target_value))
                            converted_parameter = format != null ? target_value.ToString(format, Culture) : target_value.ToString(Culture);
                        else
                            LogEvent(TraceEventType.Verbose, EventClass.General, String.Format("{0}(): Value remains unchanged, it can not be reformated as a DATE: '{1}'", "__conversion".Substring(2), 0), initialString);
                    }
                }
            }

            return converted_parameter;
        }

        /// <summary>
        /// Creates a new variable and sets it's value to the second parameter.
        /// </summary>
        /// <param name="thisReference">The functions first parameter (must be a reference to a NEW variable)</param>
        /// <param name="parameterValues">The values of all the parameters given to the function.</param>
        private void __definition(ParsedTemplate.VariableReference thisReference, object[] parameterValues)
        {
            if (thisReference == null)
                throw new ArgumentException("The first variable's alias name can't be investigated. (" + nameof(__definition).Substring(2) + ")");

            if (parameterValues.Length != 2)
                throw new ArgumentException("The number of arguments must be 2. (" + nameof(__definition).Substring(2) + ")");

            // The first argument only names the variable; the second argument's value is stored,
            // replacing any existing value.
            SetVariableValue(thisReference.Name, parameterValues[1]);
        }

        /// <summary>
        /// Deletes the variable with the specified name (first element of <paramref name="thisReference" />).
        /// </summary>
        /// <param name="thisReference">First parameter of the method has to be a variable</param>
        private void __drop(ParsedTemplate.VariableReference thisReference)
        {
            if (thisReference == null)
                throw new ArgumentException("The first variable's alias name can't be investigated. (" + nameof(__drop).Substring(2) + ")");

            // The removal itself is delegated to DropVariable.
            DropVariable(thisReference.Name);
        }

        private object __entityattributecomparer(object[] parameterValues)
        {
            // Builds a comparer from three criterion strings; an optional fourth argument selects
            // its culture by integer LCID.
            if (parameterValues.Length < 3 || parameterValues.Length > 4)
                throw new ArgumentException("The number of arguments must be 3 or 4. (" + nameof(__entityattributecomparer).Substring(2) + ")");

            CultureInfo culture = Culture;
            if (parameterValues.Length == 4)
            {
                int lcid = 1033; // EN-US
                // A non-integer LCID throws an ArgumentException; an integer that names no known
                // culture makes GetCultureInfo throw instead.
                if (!int.TryParse(parameterValues[3].ToString(), out lcid))
                    throw new ArgumentException("The fourth parameter must be a language identifier (integer). (" + nameof(__entityattributecomparer).Substring(2) + ")");
                culture = CultureInfo.GetCultureInfo(lcid);
            }

            return new EntityAttributeComparer() { Criterion1 = parameterValues[0].ToString(), Criterion2 = parameterValues[1].ToString(), Criterion3 = parameterValues[2].ToString(), Culture = culture };
        }

        /// <param name="parameterValues">First parameter has to be a <see cref="IDiagram"/>object</param>
        private object __image(object[] parameterValues)
        {
            if (parameterValues.Length < 7 || parameterValues.Length > 12)
            {
                throw new ArgumentException("The number of arguments must be 7 to 12. (" + nameof(__image).Substring(2) + ")");
            }
            IDiagram diagram = parameterValues[0] as IDiagram;
            if (diagram == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to IDiagram. (" + nameof(__image).Substring(2) + ")");
            }

            float zoom = Convert.ToSingle(parameterValues[1]);
            // Widths, heights and overlap are given in centimetres and multiplied by 10, so all
            // later sizes are in millimetres.
            float maxWidth = Convert.ToSingle(parameterValues[2]) * 10f;  // Convert from [cm] to [mm].
            float maxHeight = Convert.ToSingle(parameterValues[3]) * 10f; // dto.

            int tilesInX = Convert.ToInt32(parameterValues[4]);
            int tilesInY = Convert.ToInt32(parameterValues[5]);
            int tilesPreference = Convert.ToInt32(parameterValues[6]);
            int adjustmentPreference = parameterValues.Length > 7 ? Convert.ToInt32(parameterValues[7]) : 0;
            string rendererTypeName = parameterValues.Length > 8 ? Convert.ToString(parameterValues[8]) : null;

            // The tenth argument is the list that RenderImage receives as rendererArgs, which is
            // used as the factory renderer's argument array.
            ArrayList selectedShapes = parameterValues.Length > 9 ? parameterValues[9] as ArrayList : null;

            float xTileOverlapping;
            float yTileOverlapping;
            xTileOverlapping = yTileOverlapping = parameterValues.Length > 10 ? Convert.ToSingle(parameterValues[10]) * 10 : 0; // Convert from [cm] to [mm].
            // The twelfth argument defaults to an empty list so that the pair loop below simply
            // does nothing.
            ArrayList rendererArgs = parameterValues.Length > 11 ? parameterValues[11] as ArrayList : new ArrayList();

            var layouts = this._contextToken.Context.LayoutConfig;
            Layout layout = null; 
            if (layouts != null && !String.IsNullOrWhiteSpace(rendererTypeName))
            {
                // The renderer name doubles as a key in the layout configuration; when it matches,
                // RenderImage uses that layout instead of a factory renderer.
                layouts.Layouts.TryGetValue(rendererTypeName, out layout);
            }

            SortedDictionary<string, object> additionalArgsObjects = new SortedDictionary<string, object>();
            foreach (ArrayList pair in rendererArgs)
            {
                // Each entry must be a two-element list of name and value; a later pair with the
                // same name overwrites an earlier one.
                additionalArgsObjects[pair[0] as string] = pair[1]; // Could be terrible if we ever add non-conforming scripting plugin interpretations. Currently the implementation is quite lax, but maybe a switch when the type is string for renderer and layouter can be added later; i.e. PreferredRenderer = bla.cs, PreferredLayouter = blo.cs
            }

            // When fitting to a single axis, overlap is cleared on that axis: height fitting
            // clears vertical overlap, and width fitting clears horizontal overlap.
            if (zoom <= 0)
            {
                if (adjustmentPreference < 0)
                    yTileOverlapping = 0;
                if (adjustmentPreference > 0)
                    xTileOverlapping = 0;
            }

            return RenderImage(diagram, zoom, StandardInflation, new SizeF(maxWidth, maxHeight), adjustmentPreference, rendererTypeName, null, layout, additionalArgsObjects, selectedShapes, (data, maxTileSize) =>
            {
                Quadrant s, t;
                // Only the signs of tilesInX and tilesInY are used. They pick the corner s where
                // tiling starts, and the sign of tilesPreference picks the neighbouring corner t.
                // For example, both non-negative with preference 0 gives TopLeft and TopRight.
                if (tilesInX < 0)
                {
                    if (tilesInY < 0)
                    {
                        s = Quadrant.BottomRight;
                        t = tilesPreference < 0 ? Quadrant.TopRight : Quadrant.BottomLeft;
                    }
                    else
                    {
                        s = Quadrant.TopRight;
                        t = tilesPreference < 0 ? Quadrant.BottomRight : Quadrant.TopLeft;
                    }
                }
                else if (tilesInY < 0)
                {
                    s = Quadrant.BottomLeft;
                    t = tilesPreference < 0 ? Quadrant.TopLeft : Quadrant.BottomRight;
                }
                else
                {
                    s = Quadrant.TopLeft;
                    t = tilesPreference < 0 ? Quadrant.BottomLeft : Quadrant.TopRight;
                }
                return GraphicsUtility.CreateTiles(data.Image,
                                            maxTileSize,
                                            new SizeF(xTileOverlapping,
                                            yTileOverlapping),
                                            s,
                                            t);
            });
        }

        /// <summary>
        /// Arguments are the diagram, the zoom, and the x, y, width and height of the wanted part
        /// in cm.
        /// </summary>
        private object __imagepart(object[] parameterValues)
        {
            if (parameterValues.Length != 6)
            {
                throw new ArgumentException("The number of arguments must be 6. (" + nameof(__imagepart).Substring(2) + ")");
            }
            IDiagram diagram = parameterValues[0] as IDiagram;
            if (diagram == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to IDiagram. (" + nameof(__imagepart).Substring(2) + ")");
            }

            float zoom = Convert.ToSingle(parameterValues[1]);
            // All four values are converted from cm to mm, in the same units as the maximum sizes
            // used by `__image`.
            RectangleF partBounds = new RectangleF(Convert.ToSingle(parameterValues[2]) * 10,
                                                   Convert.ToSingle(parameterValues[3]) * 10,
                                                   Convert.ToSingle(parameterValues[4]) * 10,
                                                   Convert.ToSingle(parameterValues[5]) * 10);

            string rendererTypeName = null; // from scapi parameters, not implemented.

            // The part size doubles as the maximum tile size, and adjustment preference 0 fits
            // both axes; no layout, options or renderer arguments are passed.
            return RenderImage(diagram, zoom, StandardInflation, partBounds.Size, 0, rendererTypeName, null, null, null, null, (data, maxTileSize) =>
            {
                // A single tile is returned, shifted by the inflation multiplied by the zoom, so
                // the part is measured from the diagram's origin rather than from the inflated
                // edge.
                RectangleF srcRect = partBounds;
                srcRect.Offset(StandardInflation.Width * zoom, StandardInflation.Height * zoom);
                return new RectangleF[1, 1] { { srcRect } };
            });
        }

        /// <summary>
        /// Calculates the sum of all parameters.
        /// </summary>
        /// <param name="parameterValues">First number</param>
        /// <returns>Sum</returns>
        private object __mathadd(object[] parameterValues)
        {
            if (parameterValues.Length < 2)
            {
                throw new ArgumentException("The number of arguments must be 2 or more. (" + nameof(__mathadd).Substring(2) + ")");
            }

            // The sum starts at 0, and every argument goes through StringToInvariant and is parsed
            // with invariant rules. For example, "1.5" plus 2 gives 3.5.
            float results = 0f;
            for (int i = 0; i < parameterValues.Length; i++)
            {
                results += Convert.ToSingle(StringToInvariant(parameterValues[i]?.ToString() ?? ""), CultureInfo.InvariantCulture);
            }
            return results;
        }

        /// <summary>
        /// Calculates the result from the division of the parameters.
        /// </summary>
        /// <param name="parameterValues">Divide, divisor</param>
        /// <returns>Result</returns>
        private object __mathdivide(object[] parameterValues)
        {
            if (parameterValues.Length < 2)
            {
                throw new ArgumentException("The number of arguments must be 2 or more. (" + nameof(__mathdivide).Substring(2) + ")");
            }

            // Every operand is parsed with invariant rules after StringToInvariant.
            float results = parameterValues[0] == null ? 0f : Convert.ToSingle(StringToInvariant(parameterValues[0].ToString()), CultureInfo.InvariantCulture);
            // The first operand is divided by each later one in turn, so 10, 4, 5 gives 0.5. Float
            // division by zero yields infinity instead of throwing.
            for (int i = 1; i < parameterValues.Length; i++)
            {
                results /= Convert.ToSingle(StringToInvariant(parameterValues[i]?.ToString() ?? ""), CultureInfo.InvariantCulture);
            }
            return results;
        }

        /// <summary>
        /// Calculates the product of all parameters.
        /// </summary>
        /// <param name="parameterValues">Factors</param>
        /// <returns>Product</returns>
        private object __mathmultiply(object[] parameterValues)
        {
            if (parameterValues.Length < 2)
            {
                throw new ArgumentException("The number of arguments must be 2 or more. (" + nameof(__mathmultiply).Substring(2) + ")");
            }

            // A null first factor starts the product at 0, which makes the result 0 whatever the
            // other factors are.
            float results = parameterValues[0] == null ? 0f : Convert.ToSingle(StringToInvariant(parameterValues[0].ToString()), CultureInfo.InvariantCulture);
            for (int i = 1; i < parameterValues.Length; i++)
            {
                results *= Convert.ToSingle(StringToInvariant(parameterValues[i]?.ToString() ?? ""), CultureInfo.InvariantCulture);
            }
            return results;
        }

        /// <summary>
        /// Rounds the first parameter with the second and returns a float/double.
        /// </summary>
        /// <param name="parameterValues">Value, digits</param>
        /// <returns>Rounded value</returns>
        private object __mathround(object[] parameterValues)
        {
            if (parameterValues.Length < 2)
            {
                throw new ArgumentException("The number of arguments must be 2 or more. (" + nameof(__mathround).Substring(2) + ")");
            }

            // A null value rounds as 0. The digit count is clamped to 0..8, so -3 becomes 0 and 12
            // becomes 8.
            double results = parameterValues[0] == null ? 0d : Convert.ToDouble(StringToInvariant(parameterValues[0].ToString()), CultureInfo.InvariantCulture);
            int digits = Convert.ToInt32(parameterValues[1]);
            if (digits < 0) { digits = 0; }
            if (digits > 8) { digits = 8; }
            bool convertToString = false;
            if (parameterValues.Length > 2)
            {
                // A third argument that converts to true returns a formatted string instead of a
                // float.
                convertToString = Convert.ToBoolean(parameterValues[2]);
            }
            if (convertToString)
            {
                // The format string receives one zero per digit; for example, 3.14159 with 2
                // digits uses "0.00" and gives "3.14". string.Format is given no provider, so the
                // current culture supplies the decimal separator, while Math.Round uses banker's
                // rounding, so 2.5 rounds to 2.
                return string.Format("{0:0." + ("0000000000".Substring(0, digits)) + "}", Math.Round(results, digits));
            }
            else
            {
                return (float)Math.Round(results, digits);
            }
            
        }

        /// <summary>
        /// Calculates the rest from the parameters.
        /// </summary>
        /// <param name="parameterValues">Minuend, subtrahend</param>
        /// <returns>Rest</returns>
        private object __mathsubstract(object[] parameterValues)
        {
            if (parameterValues.Length < 2)
            {
                throw new ArgumentException("The number of arguments must be 2 or more. (" + nameof(__mathsubstract).Substring(2) + ")");
            }

            // Each later argument is subtracted from the first in order, so 10, 3, 2 gives 5.
            float results = parameterValues[0] == null ? 0f : Convert.ToSingle(StringToInvariant(parameterValues[0].ToString()), CultureInfo.InvariantCulture);
            for (int i = 1; i < parameterValues.Length; i++)
            {
                results -= Convert.ToSingle(StringToInvariant(parameterValues[i]?.ToString() ?? ""), CultureInfo.InvariantCulture);
            }
            return results;
        }

        private object __now(object[] parameterValues)
        {
            if (parameterValues.Length > 1)
            {
                throw new ArgumentException("The number of arguments must be 0 or 1. (" + nameof(__now).Substring(2) + ")");
            }

            string format = null;
            // A non-string argument is ignored, and the culture's default format is used.
            if (parameterValues.Length != 0 && parameterValues[0] is string)
                format = Convert.ToString(parameterValues[0]);

            // The current time is taken in the storage's time zone rather than the machine's local
            // zone.
            var now = CommonUtility.TimeZoneNow(this.ContextStorage.GetStorageTimeZone());

            if (string.IsNullOrEmpty(format))
                return now.ToString(Culture);

            return now.ToString(format, Culture);
        }

        private void __null(ParsedTemplate.VariableReference thisReference, object[] parameterValues)
        {
            if (thisReference == null)
                throw new ArgumentException("The first variable's alias name can't be investigated. (" + nameof(__null).Substring(2) + ")");

            if (parameterValues.Length != 1)
                throw new ArgumentException("The number of arguments must be 1. (" + nameof(__null).Substring(2) + ")");

            // The variable named by the first argument is set to null rather than removed, so it
            // still counts as defined.
            SetVariableValue(thisReference.Name, null);
        }

        #endregion

    }
}
