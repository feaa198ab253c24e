/*
 * Implements script functions that work on diagrams, shapes, lanes and items, and converts HTML
 * rich text into RTF. Each script function takes its arguments as one object array, checks how
 * many there are and what type they have, and throws an ArgumentException naming the function when
 * a check fails. HtmlToRtf walks the XHTML form of the markup with an XmlReader and uses stacks to
 * track open lists, tables, table cells and elements. Links are written through __externallink and
 * images through AppendImage. AppendImage gets the image bytes from the application, from a data
 * URL or from the web, and CreateImageTag turns them into an RTF picture group. The WebClient used
 * for downloads is created on the first image of a conversion and disposed when that conversion
 * ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.Document.Scapi
{
    /// <summary>
    /// The interpreter is responsible to interpret a file by using the ProcessSpecialContent method
    /// The output will be many small responses. For every single query a response will be instantiated holding the resulting information.
    /// The special content from the file will be replaced by the SCAPI code.
    /// </summary>
    public sealed partial class Interpreter
    {
        #region Building the parameters for Predicates used in SCAPI-Scripts

        /// <summary>
        /// Builds a Predicate&lt;object&gt; that filters entities by type. The first argument is a
        /// whitelist, the optional second a blacklist, and the optional third says whether the
        /// custom type is compared instead of the plain type. The lambda captures the argument
        /// array, so the lists are read when the predicate runs, not when it is built. Example:
        /// with the whitelist ["A", "B"] and a shape of type "B", the predicate returns true.
        /// </summary>
        private static object __entitytypepredicate(object[] parameterValues)
        {
            if (parameterValues.Length < 1 || parameterValues.Length > 3)
            {
                throw new ArgumentException("The number of arguments must be 1, 2 or 3. (" + nameof(__entitytypepredicate).Substring(2) + ")");
            }
            // A blacklist counts only when it is an ArrayList; any other value leaves it null, so
            // it is ignored.
            var blackList = parameterValues.Length > 1 ? parameterValues[1] as ArrayList : null;
            // With fewer than three arguments, the plain Type is compared. Convert.ToBoolean also
            // accepts values such as the string "true".
            var usesCustomType = parameterValues.Length > 2 ? Convert.ToBoolean(parameterValues[2]) : false;
            return new Predicate<object>(obj =>
            {
                string type = null;
                string customType = null;
                // Only diagrams, shapes, lanes and items carry a type. Any other object leaves
                // type null and ends at the final return false.
                if (obj is IDiagram)
                {
                    type = ((IDiagram)obj).Type;
                    customType = ((IDiagram)obj).GetCustomType();
                }
                else if (obj is IShape)
                {
                    type = ((IShape)obj).Type;
                    customType = ((IShape)obj).GetCustomType();
                }
                else if (obj is ILane)
                {
                    type = ((ILane)obj).Type;
                    customType = ((ILane)obj).GetCustomType();
                }
                else if (obj is IItem)
                {
                    type = ((IItem)obj).Type;
                    customType = ((IItem)obj).GetCustomType();
                }
                // When type is null, the predicate rejects the object even if it matches the
                // blacklist rules.
                if (type != null)
                {
                    // The whitelist takes precedence. As long as the first argument is an
                    // ArrayList, the blacklist is never checked, even when the whitelist is empty
                    // (an empty whitelist accepts nothing).
                    var whiteList = parameterValues[0] as ArrayList;
                    if (whiteList != null)
                    {
                        // The list elements are cast to string, so a list that holds other value
                        // types fails here with an InvalidCastException.
                        foreach (string item in whiteList)
                        {
                            if (usesCustomType)
                            {
                                if (customType == item)
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                if (type == item)
                                {
                                    return true;
                                }
                            }
                        }
                        return false;
                    }
                    else if (blackList != null)
                    {
                        // Only reached when the first argument is not an ArrayList, for example
                        // null. Here everything is accepted except the listed types. If both lists
                        // are missing, the predicate rejects everything.
                        foreach (string item in blackList)
                        {
                            if (usesCustomType)
                            {
                                if (customType == item)
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                if (type == item)
                                {
                                    return false;
                                }
                            }
                        }
                        return true;
                    }
                }
                return false;
            });
        }

        #endregion

        #region SCAPI -Script Methods

        /// <summary>
        /// Returns the second or third argument, depending on the first. Both are already evaluated
        /// values when the call arrives, so this only picks one of them. The condition must be an
        /// actual Boolean; a string such as "true" or a number is rejected.
        /// </summary>
        private static object __if(object[] parameterValues)
        {
            if (parameterValues.Length != 3)
            {
                throw new ArgumentException("The number of arguments must be 3. (if)");
            }
            if (parameterValues[0] is Boolean)
            {
                return (bool)parameterValues[0] ? parameterValues[1] : parameterValues[2];
            }
            else
            {
                throw new ArgumentException("First parameter is null or can't be converted to Boolean. (if)");
            }
        }
        /// <summary>
        /// Returns the item's Kind as a string. Any argument that is not an IItem, including null,
        /// throws.
        /// </summary>
        private static object __itemkind(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException("The number of arguments must be 1. (" + nameof(__itemkind).Substring(2) + ")");
            }
            var item = parameterValues[0] as IItem;
            if (item == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to IItem. (" + nameof(__itemkind).Substring(2) + ")");
            }
            return item.Kind.ToString();
        }

        /// <summary>
        /// Collects the entities related to a shape. The arguments are the shape, a relation
        /// position, an optional direction, optional type filters and an optional flag for checking
        /// relation types. Entities are deduplicated and returned as an ArrayList in the order
        /// GetRelatedEntities yields them. Example: (shape, 2, "Task", true) searches in both
        /// directions, uses the filter ["Task"] and turns on the check on intermediate entities.
        /// </summary>
        private static object __relatedshapes(object[] parameterValues)
        {
            if (parameterValues.Length < 2 || parameterValues.Length > 5)
            {
                throw new ArgumentException("The number of arguments must be 2 to 5. (" + nameof(__relatedshapes).Substring(2) + ")");
            }
            // positionCounter advances past each argument that was consumed, so the optional
            // direction shifts where the filters and the flag are read from.
            int positionCounter = 0;
            var shape = parameterValues[positionCounter] as IShape;
            if (shape == null)
            {
                throw new ArgumentException(string.Format(string.Format("Parameter {0} is null or can't be converted to IShape. ({1})", 0, nameof(__relatedshapes).Substring(2)), positionCounter + 1));
            }
            positionCounter++;
            // The position is required and goes through Convert.ToInt32, so it can arrive as any
            // numeric or numeric-string value.
            var relPosition = Convert.ToInt32(parameterValues[positionCounter]);
            positionCounter++;

            // The default direction covers both predecessors and successors. A direction argument
            // of 0 keeps this default.
            var relDirectionality = RelationTypes.Predecessor | RelationTypes.Successor;
            // The third argument is read as a direction only if it is neither a string nor a list.
            // A bool in third place is therefore converted to a number (true becomes 1, a
            // successor direction) and never reaches the flag slot.
            if (parameterValues.Length > positionCounter && !(parameterValues[positionCounter] is String) && !(parameterValues[positionCounter] is ArrayList))
            {
                var relDirValue = Convert.ToInt32(parameterValues[positionCounter]);
                if (relDirValue < 0) relDirectionality = RelationTypes.Predecessor;
                else if (relDirValue > 0) relDirectionality = RelationTypes.Successor;
                positionCounter++;
            }

            // A single non-list filter is wrapped into a one-element list using its ToString
            // value. With no argument left, typeFilters stays null and no type filtering takes
            // place.
            ArrayList typeFilters = null; //string representations
            if (parameterValues.Length > positionCounter)
            {
                typeFilters = parameterValues[positionCounter] as ArrayList;
                if (typeFilters == null)
                {
                    typeFilters = new ArrayList();
                    typeFilters.Add(parameterValues[positionCounter].ToString());
                }
            }
            // The counter moves on even when no filter argument was present, so the flag can only
            // be read from the slot after the filters.
            positionCounter++;

            // The flag defaults to false when the argument is missing.
            var checkRelationTypes = parameterValues.Length > positionCounter && Convert.ToBoolean(parameterValues[positionCounter]);
            positionCounter++;

            var shapes = new ArrayList();
            // The same entity can be yielded more than once, which is why each add below is
            // guarded by Contains.
            foreach (IEntity entity in shape.GetRelatedEntities(relDirectionality, relPosition))
            {
                // The indirect check applies only at position 2, with a non-empty filter and the
                // flag set. An entity is then kept when some relation to it runs through exactly
                // one intermediate shape whose type is in the filter.
                if (relPosition == 2 && typeFilters != null && typeFilters.Count > 0 && checkRelationTypes)
                {
                    // GetRelations gets a predicate that accepts only successor or predecessor
                    // relations; the entity counts when at least one relation passes.
                    if ((StorageUtility.GetRelations(shape, entity, (relation =>
                    {
                        if ((relation.RelationType & RelationTypes.Successor) == RelationTypes.Successor ||
                            (relation.RelationType & RelationTypes.Predecessor) == RelationTypes.Predecessor)
                        {
                            // A relation without intermediates, or with more than one, never
                            // matches, whatever the filter.
                            if (relation.IntermediateEntities != null && relation.IntermediateEntities.Length == 1)
                            {
                                foreach (string item in typeFilters)
                                {
                                    if ((relation.IntermediateEntities[0] as IShape).Type == item)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                        return false;
                    })).Count > 0))
                    {
                        if (!shapes.Contains(entity))
                        {
                            shapes.Add(entity);
                        }
                    }
                }
                else
                {
                    // Without the flag, the filter is applied to the related entity's own type,
                    // and the first matching filter decides. If the flag is set but the position
                    // is not 2, this branch is skipped and every related entity is added
                    // unfiltered.
                    if (typeFilters != null && typeFilters.Count > 0 && !checkRelationTypes)
                    {
                        foreach (string item in typeFilters)
                        {
                            if ((entity as IShape).Type == item)
                            {
                                if (shapes.Contains(entity)) break;
                                shapes.Add(entity);
                                break;
                            }
                        }
                        // Entities whose type matched no filter are skipped, so only matching ones
                        // reach the result.
                        continue;
                    }
                    else
                    {
                        if (!shapes.Contains(entity))
                        {
                            shapes.Add(entity);
                        }
                    }
                }
            }
            // The ArrayList is empty when nothing qualifies; the method never returns null.
            return shapes;
        }


        private static void __remark(object[] parameterValues)
        {

        }

        /// <summary>
        /// Returns the diagram the shape belongs to; an argument that is not a shape throws.
        /// </summary>
        private static object __shapediagram(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException("The number of arguments must be 1. (shapediagram)");
            }
            var shape = parameterValues[0] as IShape;
            if (shape == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to IShape. (shapediagram)");
            }
            return shape.Diagram;
        }
        /// <summary>
        /// Returns the stored height divided by ten as a float; for example, a height of 250 gives
        /// 25.0.
        /// </summary>
        private static object __shapeheight_mm(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException("The number of arguments must be 1. (shapeheight_mm)");
            }
            var shape = parameterValues[0] as IShape;
            if (shape == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to IShape. (shapeheight_mm)");
            }
            // The 10f literal makes this float division, so odd values keep their fraction; for
            // example, 125 gives 12.5.
            return shape.Size.Height / 10f;
        }
        private static object __shapeposx_mm(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException("The number of arguments must be 1. (shapeposx_mm)");
            }
            var shape = parameterValues[0] as IShape;
            if (shape == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to IShape. (shapeposx_mm)");
            }
            // The X position is scaled the same way as the sizes: 37 gives 3.7.
            return shape.Position.X / 10f;
        }
        private static object __shapeposy_mm(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException("The number of arguments must be 1. (shapeposy_mm)");
            }
            var shape = parameterValues[0] as IShape;
            if (shape == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to IShape. (shapeposy_mm)");
            }
            // The Y position is divided by ten in the same way.
            return shape.Position.Y / 10f;
        }
        private static object __shapewidth_mm(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException("The number of arguments must be 1. (shapewidth_mm)");
            }
            var shape = parameterValues[0] as IShape;
            if (shape == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to IShape. (shapewidth_mm)");
            }
            // The width is divided by ten in the same way.
            return shape.Size.Width / 10f;
        }

        /// <summary>
        /// Returns a z-index either from a shape or from an item together with the diagram in which
        /// its shape should be looked up.
        /// </summary>
        private static int __zindex(object[] parameterValues)
        {
            if (!(parameterValues.Length.In(1, 2)))
            {
                throw new ArgumentException("The number of arguments must be 1 or 2. (" + nameof(__zindex).Substring(2) + ")");
            }

            // A shape as the first argument wins: a second argument is then ignored.
            var shape = parameterValues[0] as IShape;
            if (shape != null)
            {
                return shape.ZIndex;
            }

            // A single argument that is not a shape cannot be resolved, since an item alone does
            // not say which diagram to search.
            if (parameterValues.Length == 1)
            {
                throw new ArgumentException("The single argument was no shape. (" + nameof(__zindex).Substring(2) + ")");
            }

            // Both values must have the right type; a wrong or null value in either slot falls
            // through to the final exception.
            var item = parameterValues[0] as IItem;
            var diagram = parameterValues[1] as IDiagram;
            if (!(item is null || diagram is null))
            {
                // Only the first shape the diagram returns for the item is used. If the item has
                // no shape there, the throw expression inside the null-coalescing operator raises
                // the ArgumentException.
                return (diagram.GetShapesOf(item).FirstOrDefault() ?? throw new ArgumentException("The item must have a shape in the diagram. (" + nameof(__zindex).Substring(2) + ")")).ZIndex;
            }

            throw new ArgumentException("The parameters must be shape or item and diagram. (" + nameof(__zindex).Substring(2) + ")");
        }

        #endregion

        /// <summary>
        /// Appends an image element as an embedded RTF picture, or a placeholder text if the image can't be resolved.
        /// </summary>
        /// <param name="resultBuilder">The builder the RTF content is appended to.</param>
        /// <param name="xmlReader">The reader positioned on the image element.</param>
        /// <param name="client">The client used to download external images.</param>
        /// <param name="type">The kind of content the image belongs to, used for logging.</param>
        private void AppendImage(StringBuilder resultBuilder, XmlReader xmlReader, WebClient client, string type = "UNKNOWN")
        {
            // Without an alt attribute, alt stays null, and each failure path falls back to the
            // localized image-not-found text.
            string src = xmlReader.GetAttribute("src");
            string alt = xmlReader.GetAttribute("alt");
            if (alt != null)
            {
                // The alt text is escaped once here, because RTF control characters in it would
                // otherwise corrupt the output when it is appended as the fallback.
                alt = RtfEscape(alt);
            }

            // A missing or empty src stops here, before any style parsing or download.
            if (string.IsNullOrEmpty(src))
            {
                resultBuilder.Append(alt ?? ContextStorage.GetFromApplicationLayerStorage(als => als.Context.GetStrings(Culture)).Localize("DocumentExporterString.ImageNotFound", string.Empty));
                LogEvent(TraceEventType.Warning, EventClass.General, Properties.Resources.Warning_UnableToDetermineImageSource, type);
                return;
            }

            // Fetch image size information.
            string style = xmlReader.GetAttribute("style");
            // Each tuple holds the size value and whether it is a percentage. They start as (0,
            // true); a value of 0 means no size was given, and CreateImageTag then keeps the
            // image's natural size.
            Tuple<double, bool> imageWidth = new Tuple<double, bool>(0, true);
            Tuple<double, bool> imageHeight = new Tuple<double, bool>(0, true);
            if (!String.IsNullOrEmpty(style))
            {
                // Removes any leftover style=, equals signs and quotes, so both a bare declaration
                // list and a full attribute text can be split on semicolons.
                style = style.Replace("style", "").Replace("=", "").Replace("\"", "").Trim();
            }
            if (!String.IsNullOrEmpty(style))
            {
                // isPercentage (false = px)
                foreach (string attribute in style.Split(';'))
                {
                    // Example: "width: 50%" becomes 50 and stays a percentage, while "width:
                    // 120px" becomes 120 with the flag set to false. A number without a unit is
                    // also treated as a percentage.
                    if (attribute.Contains("width:"))
                    {
                        string width = attribute.Replace("width:", "").Replace("%", "").Trim();
                        if (width.Contains("px"))
                        {
                            imageWidth = new Tuple<double, bool>(imageWidth.Item1, false);
                            width = width.Replace("px", "").Trim();
                        }
                        double widthNumber;
                        // If TryParse fails, widthNumber is 0, which later counts as no width
                        // given.
                        double.TryParse(width, out widthNumber);
                        imageWidth = new Tuple<double, bool>(widthNumber, imageWidth.Item2);
                    }
                    if (attribute.Contains("height:"))
                    {
                        string height = attribute.Replace("height:", "").Replace("%", "").Trim();
                        if (height.Contains("px"))
                        {
                            imageHeight = new Tuple<double, bool>(imageHeight.Item1, false);
                            height = height.Replace("px", "").Trim();
                        }
                        double heightNumber;
                        double.TryParse(height, out heightNumber);
                        imageHeight = new Tuple<double, bool>(heightNumber, imageHeight.Item2);
                    }
                }
            }

            string applicationUrl = _contextToken.Context.EvvitorWebAppUrl;

            //The url that ends with the actual tenant id and client id.
            string[] urlSplits = !String.IsNullOrEmpty(applicationUrl) ? applicationUrl.Split('/') : null;
            //The the id of the actual tenant.
            string tenantId = urlSplits != null && urlSplits.Length > 3 ? urlSplits[urlSplits.Length - 3] : String.Empty;
            //The id of the database access layer.
            string clientId = urlSplits != null && urlSplits.Length > 3 ? urlSplits[urlSplits.Length - 2] : String.Empty;

            // Get the id of the database access layer from the current connection string.
            var databaseName = _contextToken.Context.Storage.ConnectionString ?? "";
            // The connection string is split into key=value segments, and only a segment that
            // starts exactly with Database= is taken.
            var connectionValues = !string.IsNullOrEmpty(databaseName) ? databaseName.Split(';') : new string[0];
            databaseName = "";
            foreach (var connVal in connectionValues)
            {
                if (connVal.StartsWith("Database="))
                {
                    databaseName = connVal.Replace("Database=", "");
                    break;
                }
            }

            // Localize or do not show the image if the source url points to the wrong variant, tenant or solution.
            byte[] imageBuffer = null;
            // The prefix comparison ignores case, so the application address matches whatever
            // casing the stored source uses.
            bool isApplicationUrl = !String.IsNullOrEmpty(applicationUrl) && src.StartsWith(applicationUrl, StringComparison.OrdinalIgnoreCase);
            // Sources on the application address and relative sources starting with ../.. are
            // loaded through the application, not downloaded.
            if (isApplicationUrl || src.StartsWith("../.."))
            {
                if (isApplicationUrl)
                {
                    // Example: for an application address ending in /T1/C1/, the trailing slash
                    // leaves an empty last segment, so T1 is the tenant and C1 the client. The
                    // database name must then contain T1_ and end with _C1, otherwise the image
                    // belongs to another tenant or client and is not shown.
                    if (String.IsNullOrEmpty(databaseName) || String.IsNullOrEmpty(tenantId) || String.IsNullOrEmpty(clientId) ||
                        databaseName.IndexOf(tenantId + "_", StringComparison.OrdinalIgnoreCase) < 0 || !databaseName.EndsWith("_" + clientId, StringComparison.OrdinalIgnoreCase))
                    {
                        resultBuilder.Append(alt ?? ContextStorage.GetFromApplicationLayerStorage(als => als.Context.GetStrings(Culture)).Localize("DocumentExporterString.ImageNotFound", string.Empty));
                        LogEvent(TraceEventType.Warning, EventClass.General, Properties.Resources.Warning_ReferencedImageSourceIsNotInStorage, type, src);
                        return;
                    }
                }
                // Only sources ending in .html are loaded from the application; any other
                // application source counts as the wrong format.
                if (src.EndsWith(".html"))
                {
                    try
                    {
                        // Get image through SCAPI and append the content.
                        string message;
                        // An empty buffer is treated like a failed load, so the caller always gets
                        // either a picture or the fallback text.
                        if (!TryLoadImage(_contextToken.Context, src, out imageBuffer, out message) || imageBuffer == null || imageBuffer.Length == 0)
                        {
                            resultBuilder.Append(alt ?? ContextStorage.GetFromApplicationLayerStorage(als => als.Context.GetStrings(Culture)).Localize("DocumentExporterString.ImageNotFound", string.Empty));
                            LogEvent(TraceEventType.Warning, EventClass.General, Properties.Resources.Warning_ReferencedImageSourceIsNotResolved + " {Message}", type, src, message);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from loading is logged twice, once in full and once as a
                        // warning with the source, and the alt or placeholder text is written.
                        LoggingUtility.LogException(ex, 0, null, TraceEventType.Error);
                        resultBuilder.Append(alt ?? ContextStorage.GetFromApplicationLayerStorage(als => als.Context.GetStrings(Culture)).Localize("DocumentExporterString.ImageNotFound", string.Empty));
                        LogEvent(TraceEventType.Warning, EventClass.General, Properties.Resources.Warning_ReferencedImageSourceNotLoadable, type, src);
                        return;
                    }
                }
                else
                {
                    resultBuilder.Append(alt ?? ContextStorage.GetFromApplicationLayerStorage(als => als.Context.GetStrings(Culture)).Localize("DocumentExporterString.ImageNotFound", string.Empty));
                    LogEvent(TraceEventType.Warning, EventClass.General, Properties.Resources.Warning_ReferencedImageSourceIsOfWrongFormat, type, src);
                    return;
                }
            }
            else if (src.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                // Try to match the inner data url.
                var match = Regex.Match(src, @"^data:(?<MIMEType>[^;,]+)(?<charset>;charset=[^;]+)?(?<base64>;base64)?,(?<data>.*)");
                // Only base64 data URLs are decoded. Others leave imageBuffer null and end in the
                // empty-source warning at the end of the method.
                if (match.Success && match.Groups["base64"].Success)
                {
                    imageBuffer = Convert.FromBase64String(match.Groups["data"].Value);
                }
            }
            else
            {
                Uri downloadUri;
                // Anything else must resolve to an http or https address, directly or relative to
                // the client's base address.
                if (!TryGetWebUri(client, src, out downloadUri))
                {
                    resultBuilder.Append(alt ?? ContextStorage.GetFromApplicationLayerStorage(als => als.Context.GetStrings(Culture)).Localize("DocumentExporterString.ImageNotFound", string.Empty));
                    LogEvent(TraceEventType.Warning, EventClass.General, Properties.Resources.Warning_UnableToDownloadImage, type, src);
                    return;
                }
                try
                {
                    // The download is synchronous, and any failure is logged and replaced by the
                    // fallback text.
                    var bytes = client.DownloadData(downloadUri);
                    imageBuffer = bytes;
                }
                catch (Exception ex)
                {
                    LoggingUtility.LogException(ex, 0, null, TraceEventType.Error);
                    resultBuilder.Append(alt ?? ContextStorage.GetFromApplicationLayerStorage(als => als.Context.GetStrings(Culture)).Localize("DocumentExporterString.ImageNotFound", string.Empty));
                    LogEvent(TraceEventType.Warning, EventClass.General, Properties.Resources.Warning_UnableToDownloadImage, type, src);
                    return;
                }
            }

            // Handle the image by its format.
            if (imageBuffer != null && imageBuffer.Length > 0)
            {
                // PNG format
                if (imageBuffer.Length > 5 && imageBuffer[0] == 0x89 && imageBuffer[1] == 0x50 && imageBuffer[2] == 0x4E && imageBuffer[3] == 0x47)
                {
                    int imageWidthOriginal = 0;
                    int imageHeightOriginal = 0;
                    // If the image cannot be read, the sizes stay 0 and the resolution stays at
                    // 96. CreateImageTag then leaves out the size control words but still embeds
                    // the bytes.
                    double imageResolution = 96.0;
                    try
                    {
                        using (MemoryStream s = new MemoryStream(imageBuffer))
                        {
                            using (Image image = Image.FromStream(s))
                            {
                                imageWidthOriginal = image.Width;
                                imageHeightOriginal = image.Height;
                                imageResolution = image.HorizontalResolution;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingUtility.LogException(ex, 0, null, TraceEventType.Error);
                    }
                    // Despite its name, this holds the whole image as hexadecimal text without
                    // separators, which is the form the RTF \hex picture data takes.
                    string widthHeight = BitConverter.ToString(imageBuffer, 0).Replace("-", string.Empty);
                    resultBuilder.Append(CreateImageTag(@"\pngblip", imageWidth, imageHeight, imageWidthOriginal, imageHeightOriginal, imageResolution, widthHeight));
                }
                // GIF format
                // Gif is not supported by RTF and needs to be converted into PNG.
                else if (imageBuffer.Length > 5 && imageBuffer[0] == 0x47 && imageBuffer[1] == 0x49 && imageBuffer[2] == 0x46 && imageBuffer[3] == 0x38)
                {
                    // The conversion and the tag are inside one try, so a GIF that cannot be
                    // decoded or saved writes only the fallback text.
                    try
                    {
                        int imageWidthOriginal = 0;
                        int imageHeightOriginal = 0;
                        double imageResolution = 96.0;
                        using (MemoryStream gs = new MemoryStream(imageBuffer))
                        {
                            using (Image gimage = Image.FromStream(gs))
                            {
                                // This might result in the first frame of an animated GIF only being exported.
                                using (MemoryStream p = new MemoryStream())
                                {
                                    // The PNG bytes replace imageBuffer, so the hex text below
                                    // carries the converted image under \pngblip.
                                    gimage.Save(p, System.Drawing.Imaging.ImageFormat.Png);
                                    imageBuffer = p.ToArray();
                                }
                                imageWidthOriginal = gimage.Width;
                                imageHeightOriginal = gimage.Height;
                                imageResolution = gimage.HorizontalResolution;
                            }
                        }
                        string widthHeight = BitConverter.ToString(imageBuffer, 0).Replace("-", string.Empty);
                        resultBuilder.Append(CreateImageTag(@"\pngblip", imageWidth, imageHeight, imageWidthOriginal, imageHeightOriginal, imageResolution, widthHeight));
                    }
                    catch (Exception ex)
                    {
                        LoggingUtility.LogException(ex, 0, null, TraceEventType.Error);
                        resultBuilder.Append(alt ?? ContextStorage.GetFromApplicationLayerStorage(als => als.Context.GetStrings(Culture)).Localize("DocumentExporterString.ImageNotFound", string.Empty));
                        LogEvent(TraceEventType.Warning, EventClass.General, Properties.Resources.Warning_UnableToConvertGifImage, type, src);
                    }

                }
                // JPG format
                else if (imageBuffer.Length > 5 && imageBuffer[0] == 0xFF && imageBuffer[1] == 0xD8)
                {
                    int imageWidthOriginal = 0;
                    int imageHeightOriginal = 0;
                    double imageResolution = 96.0;
                    try
                    {
                        using (MemoryStream s = new MemoryStream(imageBuffer))
                        {
                            using (Image image = Image.FromStream(s))
                            {
                                imageWidthOriginal = image.Width;
                                imageHeightOriginal = image.Height;
                                imageResolution = image.HorizontalResolution;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingUtility.LogException(ex, 0, null, TraceEventType.Error);
                    }
                    // JPEG data is embedded as it is, under \jpegblip; only the dimensions are
                    // read from the decoded image.
                    string widthHeight = BitConverter.ToString(imageBuffer, 0).Replace("-", string.Empty);
                    resultBuilder.Append(CreateImageTag(@"\jpegblip", imageWidth, imageHeight, imageWidthOriginal, imageHeightOriginal, imageResolution, widthHeight));
                }
            }
            else
            {
                // Reached when nothing was loaded, for example for a data URL that is not base64.
                // A buffer in a format other than the three checked above appends nothing and logs
                // nothing.
                resultBuilder.Append(alt ?? ContextStorage.GetFromApplicationLayerStorage(als => als.Context.GetStrings(Culture)).Localize("DocumentExporterString.ImageNotFound", string.Empty));
                LogEvent(TraceEventType.Warning, EventClass.General, Properties.Resources.Warning_ReferencedImageSourceEmpty, type, src);
            }
        }


        /// <summary>
        /// Resolves an image source to an http or https address, relative to the client's base address if one is set.
        /// </summary>
        private static bool TryGetWebUri(WebClient client, string src, out Uri uri)
        {
            // An absolute source is used as it is; a relative one is combined with the base
            // address only when the client has one.
            if (!Uri.TryCreate(src, UriKind.Absolute, out uri))
            {
                if (string.IsNullOrEmpty(client.BaseAddress) || !Uri.TryCreate(new Uri(client.BaseAddress), src, out uri))
                {
                    uri = null;
                    return false;
                }
            }
            // Addresses with other schemes, such as file, make this return false even though uri
            // has been set.
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Creates a RTF image tag for an embedded picture, largely inspired by: http://stackoverflow.com/a/18723468.
        /// </summary>
        /// <param name="imageformat">The RTF picture format control word.</param>
        /// <param name="imageWidth">The image width, the second value says if it is in percent.</param>
        /// <param name="imageHeight">The image height, the second value says if it is in percent.</param>
        /// <param name="widthPX">The width in pixel.</param>
        /// <param name="heightPX">The height in pixel.</param>
        /// <param name="resolution">The image resolution.</param>
        /// <param name="imageString">The to be embedded image as sequence of hexadecimal.</param>
        /// <returns>The RTF picture tag.</returns>
        private string CreateImageTag(string imageformat, Tuple<double, bool> imageWidth, Tuple<double, bool> imageHeight, int widthPX, int heightPX, double resolution, string imageString)
        {
            // These constants feed only the percentage calculation below.
            double standardWidth = 7.1;
            double standardScale = 0.75;
            int standardResolution = 20;

            // If the image width or height are given as percentage (i.e. *.percent = true) the scaled given percentage must be used instead.
            // Images are passed through a stream, so they are size is known from the processing.
            string pWidthString = widthPX > 0 ? String.Format(@"\picw{0}", widthPX) : "";
            string pHeightString = heightPX > 0 ? String.Format(@"\pich{0}", heightPX) : "";
            // By default, the target size is the pixel size scaled by 96 over the image
            // resolution. Example: 200 pixels at 96 dpi passes 200 to ToTwips, and at 192 dpi it
            // passes 100.
            string wString = widthPX > 0 ? String.Format(@"\picwgoal{0}", ToTwips((int)(widthPX * 96.0 / resolution), Resolution.Printer)) : "";
            string hString = heightPX > 0 ? String.Format(@"\pichgoal{0}", ToTwips((int)(heightPX * 96.0 / resolution), Resolution.Printer)) : "";
            // Only the width decides the scaling mode; a height given without a width leaves the
            // natural size in place.
            if (imageWidth.Item1 != 0 && imageWidth.Item2)
            {
                // Example: width 50% on a 200-pixel image gives (int)(7.1 * 72.27) = 513, and 513
                // * 50 / 200 = 128.25, truncated to 128.
                int imagePercentage = (int)((int)(standardWidth * 72.27) * imageWidth.Item1 / (widthPX > 0 ? widthPX : standardResolution));
                // Continuing the example at 96 dpi: 200 / 0.75 * 128 / 100 = 341.33, truncated to
                // 341 and passed to ToTwips. The height is scaled by the same percentage, so the
                // aspect ratio is kept.
                wString = widthPX > 0 ? String.Format(@"\picwgoal{0}", ToTwips((int)(widthPX / standardScale * imagePercentage / 100 * 96.0 / resolution), Resolution.Printer)) : "";
                hString = heightPX > 0 ? String.Format(@"\pichgoal{0}", ToTwips((int)(heightPX / standardScale * imagePercentage / 100 * 96.0 / resolution), Resolution.Printer)) : "";
            }
            //width is given in px and width%=false (imageWidth.Item2)
            else if (imageWidth.Item1 != 0 && !imageWidth.Item2)
            {
                // A pixel width is used as it is, adjusted only for the image resolution.
                wString = widthPX > 0 ? String.Format(@"\picwgoal{0}", ToTwips((int)(imageWidth.Item1 * 96.0 / resolution), Resolution.Printer)) : "";
                // A missing height follows the width proportionally. Example: a 200 x 100 image
                // with width 300px gets height 100 * 300 / 200 = 150.
                hString = heightPX > 0 ? String.Format(@"\pichgoal{0}", ToTwips((int)((imageHeight.Item1 != 0 ? imageHeight.Item1 : (widthPX > 0 ? heightPX * imageWidth.Item1 / widthPX : heightPX)) * 96.0 / resolution), Resolution.Printer)) : "";

            }

            // picscalex100 and picscaley100 keep RTF from scaling the picture further, so the goal
            // sizes alone set its size.
            return
                @"{\pict" + imageformat + @"\picscalex100\picscaley100" +
                pWidthString + pHeightString + wString + hString +
                @"\hex " + imageString +
                @"}";
        }

        #region rich text

        /// <summary>
        /// The width of a table written from rich text, the same text width the snippet tables use.
        /// </summary>
        private const int RichTextTableWidthTWIPS = 10625;

        /// <summary>
        /// Converts a rich text (HTML) attribute value to RTF. Text without markup is escaped as it is.
        /// Paragraphs and headings become paragraphs (headings bold), lists indented paragraphs with
        /// bullet or number, links hyperlink fields (<see cref="__externallink" />), images embedded
        /// pictures (<see cref="AppendImage" />). A table becomes table rows only at table nesting
        /// level 0 and not inside another table; otherwise each row is one paragraph with its cells
        /// separated by tabs, so the document's own tables do not collapse.
        /// </summary>
        /// <param name="html">The attribute value.</param>
        /// <param name="type">The attribute type, named in warnings about images.</param>
        /// <param name="tableNestingLevel">The table depth the value is written at.</param>
        /// <returns>The RTF.</returns>
        private string HtmlToRtf(string html, string type, int tableNestingLevel)
        {
            // result is the bottom of the output stack and is never popped, so whatever remains is
            // returned at the end.
            var result = new StringBuilder();
            // Text is always appended to the builder on top of the stack. Table cells push their
            // own builder so their content is collected apart from the surrounding text.
            var output = new Stack<StringBuilder>();
            output.Push(result);
            // One entry per open list: -1 for a bullet list, else the last number used; and whether
            // its current entry's paragraph group is still open.
            var lists = new Stack<int>();
            var openEntries = new Stack<bool>();
            // One entry per open table: whether it is written as table rows, and the cells of its
            // current row.
            var tables = new Stack<(bool asRows, List<StringBuilder> cells)>();
            // Holds the names of open elements that have content. It is only used so that an end
            // element without a recorded start is ignored.
            var closers = new Stack<string>();
            // linkText is non-null exactly while an a element with an href and content is being
            // read; all text then goes into it.
            string linkTarget = null;
            StringBuilder linkText = null;
            // A counter rather than a flag, so nested pre elements end preformatted mode only when
            // the outermost one closes.
            var preformatted = 0;
            // Created on the first image only, so rich text without images never opens a
            // WebClient.
            WebClient client = null;

            try
            {
                // The Auto conformance level lets the reader accept fragments with several
                // top-level elements, and DTDs, comments and processing instructions are skipped.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, ConformanceLevel = ConformanceLevel.Auto, IgnoreComments = true, IgnoreProcessingInstructions = true };
                // Named HTML entities (&nbsp; ...) are no XML; they are read as the characters they stand for.
                var xhtml = Regex.Replace(StorageUtility.ToXhtml(html), @"&(\w+);",
                    m => HtmlAgilityPack.HtmlEntity.EntityValue.TryGetValue(m.Groups[1].Value, out var code) ? "&#" + code + ";" : m.Value);
                // Example: &nbsp; becomes a numeric character reference. Names that
                // HtmlAgilityPack does not know are left unchanged.
                using (var reader = XmlReader.Create(new StringReader(xhtml), settings))
                {
                    // The reader may throw an XmlException at any point; the catch below then
                    // discards the partial RTF and writes plain text instead.
                    while (reader.Read())
                    {
                        // The target is taken again for each node, because td and th starts and
                        // ends change the top of the stack.
                        var current = output.Peek();
                        var name = reader.LocalName.ToLowerInvariant();
                        if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA || reader.NodeType == XmlNodeType.SignificantWhitespace
                            || reader.NodeType == XmlNodeType.Whitespace)
                        {
                            // Outside pre, runs of spaces, tabs and line breaks collapse into one
                            // space, as in HTML.
                            var text = preformatted > 0 ? reader.Value : Regex.Replace(reader.Value, @"[ \t\r\n]+", " ");
                            // Text inside a link is collected raw and not escaped, because the
                            // link text goes as it is to __externallink.
                            if (linkText != null)
                            {
                                linkText.Append(text);
                            }
                            else if (text.Trim().Length > 0 || !EndsWithParagraph(current))
                            {
                                current.Append(RtfEscape(text));
                            }

                            continue;
                        }

                        // Images are handled before the link check so that an img inside a link is
                        // still processed, but its output then goes into a throwaway builder and
                        // is lost.
                        if (reader.NodeType == XmlNodeType.Element && name == "img")
                        {
                            client = client ?? CreateImageClient();
                            AppendImage(linkText != null ? new StringBuilder() : current, reader, client, type);
                            continue;
                        }

                        // Inside a link only its text counts; the field takes the text as it is.
                        if (linkText != null)
                        {
                            // Every node inside a link other than its text is skipped, so markup
                            // within link text does not appear in the output.
                            if (reader.NodeType == XmlNodeType.EndElement && name == "a")
                            {
                                // The link is built by the script function __externallink. A Pre
                                // result is written as its Preformatted text, and any other result
                                // is converted to a string and escaped.
                                var link = __externallink(new object[] { linkTarget, linkText.ToString() });
                                current.Append(link is Pre pre ? pre.Preformatted : RtfEscape(Convert.ToString(link)));
                                linkText = null;
                            }

                            continue;
                        }

                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // IsEmptyElement is read before the switch. An empty element produces
                            // no EndElement node, so nothing that would wait for its end is
                            // opened.
                            var isEmpty = reader.IsEmptyElement;
                            switch (name)
                            {
                                case "br":
                                    current.Append(RtfNewline);
                                    break;

                                case "a":
                                    // An a without an href, or an empty one, writes nothing
                                    // itself; its text then falls through as ordinary text.
                                    linkTarget = reader.GetAttribute("href");
                                    if (!isEmpty && !string.IsNullOrEmpty(linkTarget))
                                    {
                                        linkText = new StringBuilder();
                                    }

                                    break;

                                // Each character format opens an RTF group that the matching end
                                // element closes with }.
                                case "b":
                                case "strong":
                                case "i":
                                case "em":
                                case "u":
                                case "ins":
                                case "s":
                                case "strike":
                                case "del":
                                case "sub":
                                case "sup":
                                    if (!isEmpty)
                                    {
                                        current.Append("{" + GetCharacterFormat(name) + " ");
                                    }

                                    break;

                                // Headings only start a paragraph and set bold; every heading
                                // level looks the same.
                                case "h1":
                                case "h2":
                                case "h3":
                                case "h4":
                                case "h5":
                                case "h6":
                                    StartParagraph(current);
                                    if (!isEmpty)
                                    {
                                        current.Append("{\\b ");
                                    }

                                    break;

                                // Only a pre with content raises the counter, matching the
                                // decrement that its end element performs.
                                case "pre":
                                    StartParagraph(current);
                                    if (!isEmpty)
                                    {
                                        preformatted++;
                                    }

                                    break;

                                case "p":
                                case "div":
                                case "blockquote":
                                    StartParagraph(current);
                                    break;

                                case "ul":
                                case "ol":
                                    // Closes the enclosing list entry first, so a nested list is
                                    // written outside the parent entry's group.
                                    CloseListEntry(current, openEntries);
                                    if (!isEmpty)
                                    {
                                        // Bullet lists are marked with -1, and numbered lists
                                        // start at 0 so that the first entry gets 1.
                                        lists.Push(name == "ul" ? -1 : 0);
                                        openEntries.Push(false);
                                    }

                                    break;

                                // An li outside any list is ignored apart from closing an entry,
                                // so its text runs into the surrounding paragraph.
                                case "li":
                                    CloseListEntry(current, openEntries);
                                    if (!isEmpty && lists.Count > 0)
                                    {
                                        StartParagraph(current);
                                        // The counter is replaced on top of the stack. Example:
                                        // the first entry of an ol pops 0, pushes 1 and is
                                        // labelled 1.; the second pops 1, pushes 2 and is labelled
                                        // 2.
                                        var number = lists.Pop();
                                        lists.Push(number < 0 ? number : number + 1);
                                        // The indentation grows with the depth of list nesting: at
                                        // depth 2 it is twice the standard indent.
                                        var indent = StandardIndentTWIPS * lists.Count;
                                        // The negative first-line indent hangs the bullet or
                                        // number to the left of the text, and the tab separates it
                                        // from the entry text. The group opened here is closed by
                                        // CloseListEntry.
                                        current.AppendFormat("{{\\fi-{0}\\li{1} {2}\\tab ", StandardIndentTWIPS, indent, number < 0 ? UlListPrefix0 : (number + 1) + ".");
                                        openEntries.Pop();
                                        openEntries.Push(true);
                                    }

                                    break;

                                case "table":
                                    if (!isEmpty)
                                    {
                                        StartParagraph(current);
                                        // Only the outermost table of a value written at nesting
                                        // level 0 becomes real RTF rows; all others fall back to
                                        // tab-separated paragraphs.
                                        tables.Push((tableNestingLevel == 0 && tables.Count == 0, new List<StringBuilder>()));
                                    }

                                    break;

                                case "tr":
                                    if (!isEmpty && tables.Count > 0)
                                    {
                                        // Peek returns a copy of the tuple, but the cells list is
                                        // shared by reference, so clearing it here affects the
                                        // table on the stack.
                                        tables.Peek().cells.Clear();
                                    }

                                    break;

                                case "td":
                                case "th":
                                    if (!isEmpty && tables.Count > 0)
                                    {
                                        // A header cell starts with a bold group, which its end
                                        // element closes.
                                        var cell = new StringBuilder(name == "th" ? "{\\b " : string.Empty);
                                        tables.Peek().cells.Add(cell);
                                        // The cell builder becomes the output target until its end
                                        // element pops it.
                                        output.Push(cell);
                                    }

                                    break;
                            }

                            // Elements with content are recorded whether or not the switch handled
                            // them, so unknown elements also pair correctly with their end
                            // elements.
                            if (!isEmpty)
                            {
                                closers.Push(name);
                            }
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement && closers.Count > 0)
                        {
                            // The popped name is not compared with the end element's name; the
                            // count only prevents processing an end element that had no start.
                            closers.Pop();
                            switch (name)
                            {
                                case "b":
                                case "strong":
                                case "i":
                                case "em":
                                case "u":
                                case "ins":
                                case "s":
                                case "strike":
                                case "del":
                                case "sub":
                                case "sup":
                                case "h1":
                                case "h2":
                                case "h3":
                                case "h4":
                                case "h5":
                                case "h6":
                                    // Closes the group opened by a character format or a heading.
                                    current.Append("}");
                                    break;

                                case "pre":
                                    preformatted--;
                                    break;

                                case "li":
                                    // Closes the entry's paragraph group; a further li in the same
                                    // list would also close it.
                                    CloseListEntry(current, openEntries);
                                    break;

                                case "ul":
                                case "ol":
                                    // Closes any open entry before both list stacks are popped
                                    // together, keeping them the same size.
                                    if (lists.Count > 0)
                                    {
                                        CloseListEntry(current, openEntries);
                                        lists.Pop();
                                        openEntries.Pop();
                                    }

                                    break;

                                case "td":
                                case "th":
                                    // The bottom builder is never popped, so a stray cell end
                                    // cannot remove the result.
                                    if (output.Count > 1)
                                    {
                                        var cell = output.Pop();
                                        if (name == "th")
                                        {
                                            cell.Append("}");
                                        }
                                    }

                                    break;

                                // Rows without cells write nothing.
                                case "tr":
                                    if (tables.Count > 0 && tables.Peek().cells.Count > 0)
                                    {
                                        AppendTableRow(current, tables.Peek().asRows, tables.Peek().cells);
                                    }

                                    break;

                                // The table stack is popped whether or not the table was written
                                // as rows.
                                case "table":
                                    if (tables.Count > 0 && tables.Pop().asRows)
                                    {
                                        // Leaves the table: the following paragraph is no table row.
                                        current.Append("\\pard ");
                                    }

                                    break;
                            }
                        }
                    }
                }
            }
            catch (XmlException exception)
            {
                // Markup the reader can't follow is written as its plain text.
                LogEvent(System.Diagnostics.TraceEventType.Warning, 0, "{0}", exception.Message + " (" + type + ")");
                // Any markup the reader cannot parse makes the whole value fall back to escaped
                // plain text.
                return RtfEscape(html.HtmlToPlainText());
            }
            finally
            {
                // Runs on success and on failure, so a client created for images is always
                // released.
                client?.Dispose();
            }

            return result.ToString();
        }

        /// <summary>
        /// The client that downloads images from the web; relative sources resolve against the web
        /// application address when one is configured.
        /// </summary>
        private WebClient CreateImageClient()
        {
            // UseDefaultCredentials sends the default credentials of the running process with each
            // request.
            var client = new WebClient { UseDefaultCredentials = true };
            var applicationUrl = _contextToken?.Context?.EvvitorWebAppUrl;
            // A missing or malformed address leaves BaseAddress unset, so relative image sources
            // then cannot be resolved.
            if (Uri.IsWellFormedUriString(applicationUrl, UriKind.Absolute))
            {
                client.BaseAddress = applicationUrl;
            }

            return client;
        }

        /// <summary>
        /// Maps a character-format element name to its RTF control word. Every name not matched
        /// above, such as s, strike and del, falls to the strikethrough default.
        /// </summary>
        private static string GetCharacterFormat(string element)
        {
            switch (element)
            {
                case "b":
                case "strong":
                    return "\\b";
                case "i":
                case "em":
                    return "\\i";
                case "u":
                case "ins":
                    return "\\ul";
                case "sub":
                    return "\\sub";
                case "sup":
                    return "\\super";
                default:
                    return "\\strike";
            }
        }

        /// <summary>
        /// Says whether the builder is empty or ends a paragraph. StartParagraph and the whitespace
        /// handling use it to avoid writing empty paragraphs.
        /// </summary>
        private static bool EndsWithParagraph(StringBuilder builder)
        {
            // The whole builder is copied and trimmed on each check, so this gets costlier as the
            // output grows. Trailing spaces after a control word are ignored.
            var text = builder.ToString().TrimEnd();
            return text.Length == 0 || text.EndsWith("\\par", StringComparison.Ordinal) || text.EndsWith("\\par}", StringComparison.Ordinal) || text.EndsWith("\\pard", StringComparison.Ordinal);
        }

        /// <summary>
        /// Starts a new paragraph unless the text is still empty or a paragraph has just ended, so
        /// a single paragraph of text adds no paragraph mark.
        /// </summary>
        private static void StartParagraph(StringBuilder builder)
        {
            if (!EndsWithParagraph(builder))
            {
                builder.Append(RtfParagraph);
            }
        }

        /// <summary>
        /// Ends the current list entry if it is open, by closing its paragraph and group, and marks
        /// it closed. This lets li, ul, ol and their end elements all call it without closing the
        /// same entry twice.
        /// </summary>
        private static void CloseListEntry(StringBuilder builder, Stack<bool> openEntries)
        {
            if (openEntries.Count > 0 && openEntries.Peek())
            {
                builder.Append("\\par}");
                openEntries.Pop();
                openEntries.Push(false);
            }
        }

        /// <summary>
        /// Writes one table row, either as RTF row and cell control words or, when asRow is false,
        /// as one paragraph with the cells separated by tabs.
        /// </summary>
        private static void AppendTableRow(StringBuilder builder, bool asRow, List<StringBuilder> cells)
        {
            // Example of the fallback: cells "a" and "b" become a\tab b followed by a paragraph
            // mark.
            if (!asRow)
            {
                StartParagraph(builder);
                builder.Append(string.Join("\\tab ", cells.Select(c => c.ToString())));
                builder.Append(RtfParagraph);
                return;
            }

            // Starts the row definition, with the gap value applied between cells.
            builder.Append("\\trowd\\trgaph108");
            for (var i = 1; i <= cells.Count; i++)
            {
                // Cells share the table width equally, using integer division. Example: three
                // cells give 10625 / 3 = 3541, so the right edges are at 3541, 7082 and 10623.
                builder.Append("\\clbrdrt\\brdrs\\clbrdrl\\brdrs\\clbrdrb\\brdrs\\clbrdrr\\brdrs\\cellx" + RichTextTableWidthTWIPS / cells.Count * i);
            }

            foreach (var cell in cells)
            {
                // Each cell's content is written as a paragraph inside the table.
                builder.Append("\\pard\\intbl " + cell + "\\cell ");
            }

            // Ends the row. The \pard written at the table end then makes the following text leave
            // the table.
            builder.Append("\\row ");
        }

        #endregion rich text

        /// <summary>
        /// Returns the association diagram of an item or a diagram, after checking whether the
        /// current context may access the entity.
        /// </summary>
        private object __associationdiagram(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException("The number of arguments must be 1. (associationdiagram)");
            }
            var item = parameterValues[0] as IEntity;
            if (item == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to IEntity. (associationdiagram)");
            }

            // The entity passes through the access filter as a one-element sequence. If it is
            // filtered out, item becomes null, and both type checks below fail.
            item = Filter<IEntity, IEntity>(item.YieldThis(), GetFacetElementProxyCanAccessPredicate<IEntity>(), _contextToken).OfType<IEntity>().FirstOrDefault();

            var item2 = item as IItem;
            if (item2 != null)
            {
                return item2.GetAssociationDiagram();
            }

            var diagram = item as IDiagram;
            if (diagram != null)
            {
                return diagram.GetAssociationDiagram();
            }
            // Entities that are neither items nor diagrams, and entities the access filter
            // removed, give null rather than an error.
            return null;
        }
    }
}
