/*
 * Lays out the shapes of one diagram category in rows or columns, reads the layout settings that
 * drive that layout from string dictionaries, caps label sizes and wraps text.
 * ParseElementsLayoutSettings turns per-shape-type settings into a spacing, a sorting keyword and
 * a (direction, maximum per line, justification) tuple, which LayoutShapesInCategory consumes.
 * LayoutShapesInCategory orders the shapes with the nested comparers and places them by moving a
 * cursor that the caller passes by reference, so a later call can continue from where the last row
 * or column ended. No static state is kept, and every method works only on its arguments.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Rendering
{
    static class LayoutModule
    {
        /// <summary>
        /// Gives a label that has no size limit the symbol's size as its limit. This happens only
        /// for right-side and center ports, and only when exactly one of the two label rendering
        /// flags is set.
        /// </summary>
        public static void AdjustLabel(ILabel label, DiagramDisplayFlags diagramDisplayFlags, SizeF symbolSize)
        {
            if (label.SizeLimit.IsEmpty)
            {
                switch (label.Port)
                {
                    case AttributeDisplayPort.InsideRight:
                    case AttributeDisplayPort.LowerRight:
                    case AttributeDisplayPort.UpperRight:
                    case AttributeDisplayPort.Right:
                    case AttributeDisplayPort.InsideTopRight:
                    case AttributeDisplayPort.InsideCenter:
                    case AttributeDisplayPort.Center:
                    case AttributeDisplayPort.InsideBottomRight:
                        // Masking drops every other flag so the switch below sees only these two
                        // bits. With both bits set, the value equals neither case and the limit
                        // stays empty. With neither set, it is zero and also matches nothing.
                        diagramDisplayFlags = diagramDisplayFlags & (DiagramDisplayFlags.LabelRenderingDisplayOverlapping | DiagramDisplayFlags.EnableNameLabelRendering);

                        switch (diagramDisplayFlags)
                        {
                            case DiagramDisplayFlags.EnableNameLabelRendering:
                                label.SizeLimit = symbolSize;
                                break;

                            case DiagramDisplayFlags.LabelRenderingDisplayOverlapping:
                                label.SizeLimit = symbolSize;
                                break;
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Positions and sizes each shape, starting at (xInner, yInner). It advances along the line
        /// by the shape size plus elementSpacing and breaks to a new line after
        /// currentElementLayout.Item2 shapes. The version-sort mode can change that limit per
        /// shape. maxX and maxY return the right and bottom extents of all placed shapes, and stay
        /// 0 when there are no shapes.
        /// </summary>
        public static void LayoutShapesInCategory(ContextToken token, IEnumerable<IShape> shapes, string elementSorting, int elementSpacing, float categoryPaddingTop, float categoryPaddingLeft, float x, float y, Tuple<string, int, string> currentElementLayout, ref float xInner, ref float yInner, out float maxX, out float maxY)
        {
            IComparer<IShape> comparer = null;
            ReleaseCycleBehaviourBase releaseCycleBehaviour = null;
            bool releaseCycleActive = false;
            // Matching is on the lowercased but untrimmed value, so only the casing of the setting
            // is ignored here.
            if (!string.IsNullOrEmpty(elementSorting))
            {
                string sort = elementSorting.ToLower();
                if (sort.StartsWith("alphasort"))
                {
                    // Splitting into at most two parts keeps everything after the first colon as
                    // the culture identifier number that is passed to CultureInfo.
                    var sortDetails = elementSorting.Split(new char[] { ':' }, 2);
                    if (sortDetails.Length == 2)
                    {
                        // A bare "alphasort" with no colon leaves comparer null, so the shapes
                        // keep their input order.
                        comparer = new AlphaComparer(new CultureInfo(Convert.ToInt32(sortDetails[1])));
                    }
                }
                else if (sort.StartsWith("versionsort"))
                {
                    // Version sorting does not reorder the list. It only enables the per-shape
                    // line-break rules further down, and only when the context has a release
                    // behaviour.
                    releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;
                    releaseCycleActive = releaseCycleBehaviour != null;
                }
                else if (!sort.StartsWith("none"))
                {
                    // Every other keyword, including "sequencesort", orders the shapes by their
                    // sequence number attribute.
                    comparer = new SequenceNumberComparer(token?.Facet);
                }
            }
            var maxElementsInRow = currentElementLayout.Item2;

            // Working on a copy means sorting and reversing never change the caller's sequence.
            var shapeList = new List<IShape>(shapes);
            if(comparer != null)
            {
                // List.Sort is not stable, so shapes that compare equal may end up in any order.
                shapeList.Sort(comparer);
            }

            bool reversed = false;
            string layoutDirection = currentElementLayout.Item1.ToLower().Trim();
            // The two reverse directions are handled by reversing the list and then laying it out
            // in the forward direction. Any other direction string matches neither layout case
            // below, so the cursor never moves and every shape lands on the same point.
            switch (layoutDirection)
            {
                case "righttoleft":
                    reversed = true;
                    layoutDirection = "lefttoright";
                    break;
                case "bottomtotop":
                    reversed = true;
                    layoutDirection = "toptobottom";
                    break;
            }

            if (reversed)
            {
                shapeList.Reverse();
            }

            // currentpos is the 1-based slot that the next shape would take in the current line.
            int currentpos = 1;
            // Despite its name, rowwidth holds the tallest height in the current row, which is the
            // step to the next row. colheight holds the widest width in the current column.
            float rowwidth = 0.0f;
            float colheight = 0.0f;
            maxX = 0.0f;
            maxY = 0.0f;
            IShape lastShape = null;
            foreach (IShape shape in shapeList)
            {
                // The limit is reloaded for each shape, so a release-cycle override below affects
                // the line break after this one shape only.
                maxElementsInRow = currentElementLayout.Item2;
                // IndexOf finds the first equal entry by linear search. The neighbour lookups
                // therefore assume each shape appears once in the list.
                int n = shapeList.IndexOf(shape);
                lastShape = n > 0 ? shapeList[n - 1] : null;
                shape.Position = new PointF(xInner, yInner);
                shape.ZIndex = 1;
                // Every shape is resized to the default size of its shape type. The type is
                // resolved through the method kept in the diagram's application-layer storage, so
                // any earlier size is overwritten.
                var shapeType = MethodHelper.GetShapeType(StorageUtility.GetFromApplicationLayerStorage<IMethod>(((IStorable)shape.Diagram).Storage, als => als.Context.Method), shape);
                float width = shapeType.DefaultSize.Width;
                float height = shapeType.DefaultSize.Height;

                shape.Size = new SizeF(width, height);

                var maxXValue = xInner + width;
                var maxYValue = yInner + height;

                if (maxX < maxXValue)
                {
                    maxX = maxXValue;
                }
                if (maxY < maxYValue)
                {
                    maxY = maxYValue;
                }
                if (rowwidth < height)
                {
                    rowwidth = height;
                }
                if (colheight < width)
                {
                    colheight = width;
                }
                currentpos++;

                if (releaseCycleActive)
                {
                    ReleaseCycleElementType releaseCycleElementType =
                        releaseCycleBehaviour.GetReleaseCycleElementType(shape.Item);

                    if (releaseCycleElementType != null && releaseCycleElementType.SupportsVariants)
                    {
                        // A version container switches the line if it is not the first in line
                        if (shape.Item.Type == releaseCycleElementType.VersionContainerType && maxElementsInRow > 1)
                        {
                            // Because currentpos is at least 2 at this point, a limit of 1 always
                            // breaks the line right after this shape.
                            maxElementsInRow = 1;
                        }
                        else if (shape.Item.Type == releaseCycleElementType.VersionType || (shape.Item is RenderItem renderItem && renderItem.BaseEntity?.Type == releaseCycleElementType.VersionType))
                        {
                            var version = shape.Item as RenderItem;
                            if (version == null)
                            {
                                // Leaving the iteration here skips both the line-break check and
                                // the cursor advance for this shape.
                                continue;
                            }
                            // versionContainer is simply the item of the following shape, whatever
                            // its type. It is null for the last shape.
                            var itemIndex = shapeList.IndexOf(shape) + 1;
                            RenderItem versionContainer = null;
                            if (itemIndex < shapeList.Count)
                            {
                                versionContainer = shapeList[itemIndex]?.Item as RenderItem;
                            }
                            var versionOfVersion = releaseCycleBehaviour.GetVersion(version.BaseProxy?.PrimaryEntity);
                            if (lastShape is not null)
                            {
                                if (lastShape.Item is RenderItem lastItem) // versionIn version in configurator
                                {
                                    if ((lastShape.Type == shape.Type) && lastShape.Type != releaseCycleElementType.VersionContainerType)
                                    {
                                        // Example: the previous version has major 2 and this one
                                        // major 3, and the next item is not a container. 2 <= 3
                                        // lifts the limit, so the line continues. A previous major
                                        // of 4 would instead break after this shape.
                                        if (releaseCycleBehaviour.GetVersion(lastItem.BaseProxy?.PrimaryEntity).Major <= versionOfVersion.Major && versionContainer?.Type != releaseCycleElementType.VersionContainerType)
                                        {
                                            maxElementsInRow = int.MaxValue;        // Allow infinite versions/variants in row, to cover minor Releases
                                        }
                                        else // Set maxElementsInRow = 1 if version is bigger than reference version, to create an engine line
                                        {
                                            maxElementsInRow = 1;
                                        }
                                    }
                                    else if (versionContainer is not null && (versionContainer.Type == releaseCycleElementType.VersionContainerType)) //variant in version in configurator
                                    {
                                        maxElementsInRow = 1;
                                    }
                                    else                                                        // Allow infinite versions/variants in row, to cover minor Releases
                                    {
                                        maxElementsInRow = int.MaxValue;
                                    }
                                }
                                // This check runs after the branch above and can override its
                                // result. A following item with a higher major version than this
                                // one always ends the line here.
                                if (versionContainer is not null)
                                {
                                    var versionContainerVersion = releaseCycleBehaviour.GetVersion(versionContainer.BaseProxy?.PrimaryEntity);
                                    if (versionOfVersion.Major < versionContainerVersion.Major)
                                    {
                                        maxElementsInRow = 1;
                                    }
                                }
                            }
                            else if (versionContainer is not null)
                            {
                                // When there is no previous shape, only the comparison with the
                                // following item decides. A lower own major version breaks the
                                // line, and anything else keeps it open.
                                var versionContainerVersion = releaseCycleBehaviour.GetVersion(versionContainer.BaseProxy?.PrimaryEntity);
                                if (versionOfVersion.Major < versionContainerVersion.Major)
                                {
                                    maxElementsInRow = 1;
                                }
                                else
                                {
                                    maxElementsInRow = int.MaxValue;
                                }
                            }
                            else
                            {
                                // With int.MaxValue, currentpos can never exceed the limit, so no
                                // break follows this shape. currentpos still grows, which can make
                                // the next shape break earlier than usual.
                                maxElementsInRow = int.MaxValue;
                            }
                        }
                    }
                }

                // Example with a limit of 4, shapes 100 wide, spacing 50, and x plus padding equal
                // to 10. Shapes land at x 10, 160, 310 and 460. After the fourth shape, currentpos
                // is 5 and the line breaks. A limit of 0 or less breaks after every shape.
                if (currentpos > maxElementsInRow)
                {
                    currentpos = 1;
                    switch (layoutDirection)
                    {
                        case "lefttoright":
                            // A new row restarts at the category's inner left edge and moves down
                            // by the tallest height of the finished row plus spacing.
                            xInner = x + categoryPaddingLeft;
                            yInner += (rowwidth + elementSpacing);
                            break;
                        case "toptobottom":
                            xInner += (colheight + elementSpacing);
                            yInner = y + categoryPaddingTop;
                            break;
                    }

                    // Both maxima are reset so the next line measures only its own shapes.
                    rowwidth = 0.0f;
                    colheight = 0.0f;
                }
                else
                {
                    switch (layoutDirection)
                    {
                        case "lefttoright":
                            xInner += (width + elementSpacing);
                            break;
                        case "toptobottom":
                            yInner += (height + elementSpacing);
                            break;
                    }
                }
            }

            //adjust the path
            switch (layoutDirection)
            {
                case "lefttoright":
                    // Moves the cursor past the last line. If that line was just closed by a
                    // break, the maxima are 0 and the cursor already points at the start of the
                    // next line.
                    yInner += rowwidth;
                    break;
                case "toptobottom":
                    xInner += colheight;
                    break;
            }
        }

        /// <summary>
        /// Reads a comma-separated list of up to four integers. Example: "5,x" with defaults
        /// {1,2,3,4} gives {5,2,3,4}. The unparsable second part takes its default, and the missing
        /// last two are copied from the defaults.
        /// </summary>
        public static void Parse4Int(Dictionary<string, string> settings, string settingName, int[] defaultSettings, out int[] parsedSettings)
        {
            parsedSettings = new int[4];
            string settingString;
            settings.TryGetValue(settingName, out settingString);
            if (!string.IsNullOrEmpty(settingString))
            {
                string[] splittedString = settingString.Split(new char[] { ',' });
                for (int i = 0; i < splittedString.Length; i++)
                {
                    try
                    {
                        // Convert.ToInt32 accepts surrounding whitespace, so " 5" parses. An empty
                        // part such as in "1,,3" throws and falls back to the default at that
                        // index.
                        parsedSettings[i] = Convert.ToInt32(splittedString[i]);
                    }
                    catch (Exception)
                    {
                        parsedSettings[i] = defaultSettings[i];
                    }
                }

                // Without a usable default array of at least four entries, missing positions stay
                // 0.
                if (splittedString.Length < 4 && defaultSettings != null && defaultSettings.Length >= 4)
                {
                    var parsedOld = parsedSettings;
                    // ToArray copies the defaults, so overlaying the parsed values does not alter
                    // the caller's array.
                    parsedSettings = defaultSettings.ToArray();
                    for (int i = 0; i < splittedString.Length; i++)
                    {
                        parsedSettings[i] = parsedOld[i];
                    }
                }
            }
            else
            {
                // A missing or empty setting returns the default array itself rather than a copy,
                // and null if no defaults were given.
                parsedSettings = defaultSettings;
            }
        }

        /// <summary>
        /// Reads spacing, sorting and line layout for one shape type. Keys carry a ":" plus the
        /// shape type when one is given, for example "ElementSpacing:T". A missing suffixed key
        /// falls back to the built-in standards, not to the unsuffixed key.
        /// </summary>
        public static void ParseElementsLayoutSettings(Dictionary<string, string> settings, string shapetype, out int elementSpacing, out string elementSorting, out Tuple<string, int, string> elementLayout)
        {
            string elementLayoutDirection = "lefttoright";
            int elementLayoutMaxEls = 4;
            string elementLayoutJustification = "left";
            int elementSpacingStandard = 50;
            string elementSortingStandard = "SequenceSort";
            string shape = "";
            if (!string.IsNullOrWhiteSpace(shapetype))
            {
                shape = ":" + shapetype;
            }

            //parse the element spacing 
            string elementSpacingString;
            settings.TryGetValue("ElementSpacing" + shape, out elementSpacingString);
            try
            {
                // A missing key falls back to the standard 50, and so does text that does not
                // parse.
                elementSpacing = elementSpacingString == null ? elementSpacingStandard : Convert.ToInt32(elementSpacingString);
            }
            catch (Exception)
            {
                elementSpacing = elementSpacingStandard;
            }

            settings.TryGetValue("ElementSorting" + shape, out elementSorting);
            if (!string.IsNullOrEmpty(elementSorting))
            {
                var sort = elementSorting.ToLower().Trim();
                // Accepted values keep their original text and casing. The full value must be
                // "sequencesort", while the other three keywords only need to be a prefix so that
                // a suffix such as a culture number can follow.
                if (sort != "sequencesort" && !sort.StartsWith("alphasort") && !sort.StartsWith("none") && !sort.StartsWith("versionsort"))
                {
                    elementSorting = elementSortingStandard;
                }
            }
            else
            {
                elementSorting = elementSortingStandard;
            }
            string elementLayoutString;
            settings.TryGetValue("ElementLayout" + shape, out elementLayoutString);
            if (!string.IsNullOrEmpty(elementLayoutString))
            {
                // The setting has the form "direction,max,justification", for example
                // "TopToBottom,3,center", which gives ("toptobottom", 3, "center"). Each part that
                // is missing or not recognised falls back to its own default independently.
                string[] splittedElementLayoutString = elementLayoutString.Split(new char[] { ',' });
                string layoutDirectionString = elementLayoutDirection;
                // Split always returns at least one element, so this branch always runs for a
                // non-empty setting.
                if (splittedElementLayoutString.Length > 0)
                {
                    //do the parsing for the layout directions
                    if(splittedElementLayoutString[0].ToLower().Trim() == "toptobottom"
                        || splittedElementLayoutString[0].ToLower().Trim() == "lefttoright"
                        || splittedElementLayoutString[0].ToLower().Trim() == "righttoleft"
                        || splittedElementLayoutString[0].ToLower().Trim() == "bottomtotop")
                    {
                        layoutDirectionString = splittedElementLayoutString[0].ToLower().Trim();
                    }
                    
                }

                int maxElsString = elementLayoutMaxEls;
                if (splittedElementLayoutString.Length > 1)
                {
                    //parse the maximum amount of elements per line
                    try
                    {
                        // The maximum is not range-checked. Zero or a negative value makes
                        // LayoutShapesInCategory place one shape per line.
                        maxElsString = Convert.ToInt32(splittedElementLayoutString[1]);
                    }
                    catch (Exception)
                    {
                        maxElsString = elementLayoutMaxEls;
                    }
                    
                }
                string justificationString = elementLayoutJustification;
                if (splittedElementLayoutString.Length > 2)
                {
                    //do the parsing of the justification
                    if(splittedElementLayoutString[2].ToLower().Trim() == "left"
                        || splittedElementLayoutString[2].ToLower().Trim() == "right"
                        || splittedElementLayoutString[2].ToLower().Trim() == "center"
                        || splittedElementLayoutString[2].ToLower().Trim() == "justify"
                        || splittedElementLayoutString[2].ToLower().Trim() == "justify2")
                    {
                        justificationString = splittedElementLayoutString[2].ToLower().Trim();
                    }
                }
                elementLayout = new Tuple<string, int, string>(layoutDirectionString, maxElsString, justificationString); 
            }
            else
            {
                elementLayout = new Tuple<string, int, string>(elementLayoutDirection, elementLayoutMaxEls, elementLayoutJustification);
            }
        }

        // ensures that \r\n are before \n\r (otherwise, when replacing 'Line break\r\nnext line' we would get a double line break 'Line break\r\r\nnext line'.
        public static string ReplaceLinebreaks(string text) => text.Replace("\r\n", " ")
            .Replace("\r", " ")
            .Replace("\n", " ");

        /// <summary>
        /// Wraps text to lines of at most characterLimit characters and joins them with "\r\n"
        /// whatever break style the input used. Example with a limit of 5: "abc defghijkl" becomes
        /// "abc", "defgh" and "ijkl". A limit below 1, a null text or an empty text is returned
        /// unchanged.
        /// </summary>
        public static string SplitString(string text, int characterLimit, bool preserveExistingLinebreaks, bool preserveLongWords)
        {
            if (characterLimit < 1 || String.IsNullOrEmpty(text))
            {
                return text;
            }

            var list = new List<String>();
            // Because "\r\n" is listed first among the separators, it counts as one break. Empty
            // lines between consecutive breaks are kept. Without preserving breaks, the whole text
            // becomes one line in which every break is a space.
            string[] lines = preserveExistingLinebreaks ? text.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None) : new string[] { ReplaceLinebreaks(text) };
           

            foreach (var textPart in lines)
            {
                if (textPart.Length <= characterLimit)
                {
                    list.Add(textPart);
                    continue;
                }

                var currentLine = string.Empty;
                // Splitting on single spaces turns runs of spaces into empty words. Each empty
                // word still adds a separating space when it fits.
                var words = textPart.Split(new string[] { " " }, StringSplitOptions.None);
                foreach (var word in words)
                {
                    var nextLine = currentLine + (String.IsNullOrEmpty(currentLine) ? string.Empty : " ") + word;
                    if (nextLine.Length <= characterLimit)
                    {
                        currentLine = nextLine;
                        continue;
                    }

                    // The line built so far is emitted first. A word that fits within the limit
                    // then starts the new line.
                    if (!String.IsNullOrEmpty(currentLine))
                    {
                        list.Add(currentLine);
                        currentLine = string.Empty;
                        if(word.Length <= characterLimit)
                        {
                            currentLine = word;
                            continue;
                        }
                    }

                    // A word longer than the limit is emitted whole on its own line, so that line
                    // exceeds the limit.
                    if (preserveLongWords)
                    {
                        list.Add(word);
                        continue;
                    }

                    // Otherwise the word is cut into chunks of exactly characterLimit characters,
                    // with the remainder last. The last chunk becomes its own line, and the next
                    // word starts a fresh line rather than joining it.
                    var currentPart = string.Empty;
                    foreach (var c in word)
                    {
                        var nextPart = currentPart + c;
                        if (nextPart.Length <= characterLimit)
                        {
                            currentPart = nextPart;
                            continue;
                        }

                        if (!String.IsNullOrEmpty(currentPart))
                        {
                            list.Add(currentPart);
                            currentPart = string.Empty;
                            if (1 <= characterLimit)
                            {
                                currentPart += c;
                                continue;
                            }
                        }
                        list.Add(string.Empty);
                    }

                    if (!String.IsNullOrEmpty(currentPart))
                    {
                        list.Add(currentPart);
                    }
                }

                // Emits the last line that was still being built for this part.
                if (!String.IsNullOrEmpty(currentLine))
                {
                    list.Add(currentLine);
                }
            }

            return string.Join("\r\n", list.ToArray());
        }

        /// <summary>
        /// Orders shapes by their AT_NAME attribute value, with the configured culture passed to
        /// the attribute lookup.
        /// </summary>
        internal class AlphaComparer : IComparer<IShape>
        {
            private CultureInfo _cultureInfo;

            public AlphaComparer(CultureInfo cultureInfo)
            {
                _cultureInfo = cultureInfo;
            }

            public int Compare(IShape shape1, IShape shape2)
            {
                IItem item1 = shape1?.Item;
                IItem item2 = shape2?.Item;
                try
                {
                    var value1 = item1.GetAttributeValue("AT_NAME", _cultureInfo, false) ?? string.Empty;
                    var value2 = item2.GetAttributeValue("AT_NAME", _cultureInfo, false) ?? string.Empty;
                    // A missing name counts as an empty string, so unnamed shapes sort before
                    // named ones. The comparison itself is string.CompareTo, which uses the
                    // current culture.
                    return value1.CompareTo(value2);
                }
                catch
                {
                    // Any failure, including a shape or item that is null, makes the pair compare
                    // as equal.
                    return 0;
                }
            }
        }

        /// <summary>
        /// Orders shapes by their integer sequence number attribute, read with the invariant
        /// culture.
        /// </summary>
        internal class SequenceNumberComparer : IComparer<IShape>
        {
            private Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Facet _facet;

            public SequenceNumberComparer(Facet facet)
            {
                _facet = facet;
            }

            public int Compare(IShape x, IShape y)
            {
                return SequenceNumber(x).CompareTo(SequenceNumber(y));
            }

            private int SequenceNumber(IShape shape)
            {
                if (shape.Item == null)
                {
                    // A shape without an item, or whose attribute cannot be read as an integer,
                    // gets -1. It therefore sorts before every shape with a non-negative sequence
                    // number.
                    return -1;
                }

                try
                {
                    return shape.Item.GetAttributeValue<int>("application/x-sequencenumber", CultureInfo.InvariantCulture);
                }
                catch
                {
                    return -1;
                }
            }            
        }       
    }
}
