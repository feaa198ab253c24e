/*
 * Renders a parsed template into RTF text. An instance holds the state for one render: template
 * variables, a stack of open blocks, bookmarks and the context token. The constructor also sets
 * the calling thread's culture, so number and text formatting during evaluation follows the
 * requested culture. ParseTag evaluates a tag's code and writes the result as preformatted RTF or
 * as escaped text. It returns a remove-paragraph flag, and ParseRawRtf uses that flag to drop the
 * next paragraph mark from literal RTF. The double-underscore helpers take an array of evaluated
 * arguments and build RTF fragments for lists, table cells, colours and booleans. The list and row
 * helpers insert before a list's final element, so a closing element made when the list was
 * created stays last. Image helpers load picture bytes through the configured file protocols and
 * embed them as hex in a picture group.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Assemblies;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Evvitor.Plugin.Document.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using static Evvitor.Plugin.Document.Scapi.Parser.ParsedTemplate;

namespace Evvitor.Plugin.Document.Scapi
{
    /// <summary>
    /// Interprets and renders a templated document.
    /// </summary>
    public sealed partial class Interpreter
    {
        private const string ClosingBrace = "}";
        /// <summary>
        /// This is the list prefix font place holder. This will replaced with the "ListPrefixFont" placeholder as a fallback behaviour. If the "ListPrefixFont" placeholder is not preset a wingdings font is used as fallback.
        /// </summary>
        public const string FallbackListPrefixFontPlaceholder = "--list-prefix-font-placeholder--";
        /// <summary>
        /// The list id placeholder used for numerated list replacements.
        /// </summary>
        public const string ListIdPlaceholder = "--list-id-placeholder--";
        /// <summary>
        /// The list reference placeholder used for numerated list replacements.
        /// </summary>
        public const string ListReferencePlaceholder = "--list-reference-placeholder--";
        /// <summary>
        /// A numerated list override template.
        /// </summary>
        public const string NumberedListOverride = "{\\listoverride\\listid--list-id-placeholder--\\listoverridecount0\\ls--list-reference-placeholder--}\r\n";
        /// <summary>
        /// The begin of the ranges for numbered lists.
        /// </summary>
        public const int NumberedListStartID = 1202;
        /// <summary>
        /// The begin of the ranges for reference (overwrites).
        /// </summary>
        public const int NumberedListStartReference = 1202;
        /// <summary>
        /// The size of the list stock (waste in the word body).
        /// </summary>
        public const int NumberedListStockSize = 64;
        private const string RENDERED_PNG_ATTRIBUTE = "ATX_RENDERED_PNG_FIXED";
        /// <summary>
        /// The trailing space ends the control word, so text written straight after it is not read
        /// as part of the control word's name.
        /// </summary>
        private const string RtfNewline = @"\line ";
        /// <summary>
        /// GetImagePre appends this paragraph mark after a picture, and ParseRawRtf searches for it
        /// and removes it; the trailing space is part of the match.
        /// </summary>
        private const string RtfParagraph = @"\par ";
        /// <summary>
        /// 284 TWIPS equals 0.5 cm.
        /// </summary>
        public const int StandardIndentTWIPS = 284;
        /// <summary>
        /// An RTF field whose instruction is a TOC over heading levels 1 to 3; the result text
        /// "TOC" is what shows until the reader updates the fields.
        /// </summary>
        private const string TableOfContents = @"{\field{\*\fldinst  TOC \\o ""1-3"" \\h \\z \\u }{\fldrslt TOC}}";
        /// <summary>
        /// Placeholder value for counting UL-List Level Text value with lenght of one.
        /// </summary>
        public const string UlListLevelTextLengt01 = @"\'01";
        /// <summary>
        /// Placeholder value for counting UL-List Level Text value with lenght of two.
        /// </summary>
        public const string UlListLevelTextLengt02 = @"\'02";
        /// <summary>
        /// Placeholder Value for UL-List Prefix on level 0. 
        /// </summary>
        public const string UlListPrefix0 = @"\'95";
        /// <summary>
        /// Placeholder Value for UL-List Prefix on level 1. 
        /// </summary>
        public const string UlListPrefix1 = @"\'95";
        /// <summary>
        /// The unnumbered list identifier for referenced lists.
        /// </summary>
        public const int UnnumberedListID = 1201;
        /// <summary>
        /// An unnumbered list override template.
        /// </summary>
        public const string UnnumberedListOverride = "{\\listoverride\\listid--list-id-placeholder--\\listoverridecount0\\ls--list-reference-placeholder--}\r\n";
        /// <summary>
        /// The reference to the unnumbered list.
        /// </summary>
        public const int UnnumberedListReference = 1201;
        /// <summary>
        /// Blocks opened by choose, when, foreach, otherwise and switchtoculture statements;
        /// GetInvalidStackMessage reports an unexpected kind found on top of this stack.
        /// </summary>
        private readonly Stack<Block> _blockStack;
        // Dictionary mit Hyperlink, Bookmarkreference für interne Links:
        private readonly SortedDictionary<string, string> _bookmarks;
        private readonly string[] _documentContentFlags;
        private readonly string _documentImageLogoLink;
        private readonly string _documentTitle;
        private readonly IEventLog _eventLog;
        private readonly SortedDictionary<string, ExternalPre> _externalPres;
        private readonly bool _forceEmf;
        private readonly ImageFormat _imageFormat;
        private readonly ReleaseCycleBehaviourBase _releaseCycleBehaviour;
        private readonly SortedDictionary<string, object> _variables;
        private int CountChooseStatements;
        private int CountLoopStatements;
        private int CountOtherwiseStatements;
        private int CountSwitchToCultureStatements;
        private int CountWhenStatements;

        // runtime flag: true while in code execution
        private (bool codeBlock, bool forceEagerExecution) _codeBlock;
        private ContextToken _contextToken;
        /// <summary>
        /// Typed as object, so null can mean "not looked up yet" while a plain object marks a
        /// lookup that found nothing; this way the storage lookup runs at most once per instance.
        /// </summary>
        private object _fallbackMethod;
        private int _nextNumberedListStockOffset;
        // Link for downloading document: (for observable event use)
        private string _webLinkBaseUri;

        /// <summary>
        /// Private, so instances come from factory members such as PrepareForUnitTest; every
        /// parameter after contextStorage has a default.
        /// </summary>
        private Interpreter(ContextToken contextToken, CultureInfo culture, ImageFormat imageFormat,
            string[] documentContentFlags, IEventLog eventLog, IStorage contextStorage, bool forceEmf = false,
            string downloadBaseUrl = "", string documentImageLogoLink = "", string documentTitle = "")
        {
            _fallbackMethod = null;
            // Goes through the Culture setter, which changes both CurrentCulture and
            // CurrentUICulture of the calling thread, and the change outlives this instance.
            Culture = culture;
            _imageFormat = imageFormat;
            _documentContentFlags = documentContentFlags;
            _forceEmf = forceEmf;
            _eventLog = eventLog;
            _contextToken = contextToken;
            // Only contextToken is null-checked, so with a null token the release behaviour stays
            // null; with a token, Context and Behaviours must be non-null.
            _releaseCycleBehaviour = _contextToken?.Context.Behaviours.ReleaseBehaviour;
            ContextStorage = contextStorage;
            _variables = new SortedDictionary<string, object>();
            _documentImageLogoLink = documentImageLogoLink;
            _documentTitle = documentTitle;
            _blockStack = new Stack<Block>();
            _webLinkBaseUri = downloadBaseUrl;
            _bookmarks = new SortedDictionary<string, string>();
            _externalPres = new SortedDictionary<string, ExternalPre>();
        }

        /// <summary>
        /// The culture of the thread.
        /// </summary>
        private static CultureInfo Culture
        {
            get
            {
                // The getter refuses to report a culture when the two thread cultures differ,
                // because either one could be meant; after the setter has run they are equal.
                if (System.Threading.Thread.CurrentThread.CurrentCulture !=
                    System.Threading.Thread.CurrentThread.CurrentUICulture)
                    throw new InvalidOperationException(
                        "Culture manipulation invalid since Thread and ThreadUI cultures are different.");
                return Thread.CurrentThread.CurrentCulture;
            }
            set
            {
                // Both thread cultures are set together, which keeps the getter's equality check
                // from throwing.
                Thread.CurrentThread.CurrentCulture = value;
                Thread.CurrentThread.CurrentUICulture = value;
            }
        }

        /// <summary>
        /// The storage implementation in the context of the template document.
        /// </summary>
        private IStorage ContextStorage { get; set; }

        /// <summary>
        /// Looks up the context's method lazily on first read and caches it in _fallbackMethod;
        /// returns null when none was found.
        /// </summary>
        private IMethod FallbackMethod
        {
            get
            {
                // force to not be an IMethod instance:
                if (_fallbackMethod == null)
                {
                    // The lookup needs ContextStorage, so this property must not be read before
                    // the constructor has set it.
                    _fallbackMethod = StorageUtility.GetFromApplicationLayerStorage(
                        ContextStorage, als => als.Context.Method);
                    // Stores a sentinel so later reads skip the lookup; the "as IMethod" cast
                    // below turns the sentinel into null.
                    if (_fallbackMethod == null) _fallbackMethod = new object();
                }

                return _fallbackMethod as IMethod;
            }
        }

        /// <summary>
        /// The method can be used to evaluate expressions and statements for unit tests.
        /// </summary>
        /// <param name="contextToken">The context token to use in the unit test.</param>
        /// <param name="culture">The culture to use in the unit test.</param>
        /// <param name="eventLog">The event log to use in the unit test.</param>
        /// <param name="selection">The selection to use in the unit test.</param>
        /// <param name="root">The resulting root node to use in the unit test.</param>
        /// <returns>The Interpreter instance to use.</returns>
        public static Interpreter PrepareForUnitTest(ContextToken contextToken, CultureInfo culture,
            IEventLog eventLog, IEntity selection, out object root)
        {
            // Uses EMF as the image format with no content flags, and takes the selection's
            // storage as context storage, which is null when selection is null.
            var rtfParser = new Interpreter(contextToken, culture, ImageFormat.Emf, new string[] { }, eventLog,
                selection?.Storage);
            // Creates the $root variable reference and binds it to the selection, so expressions
            // under test that use $root resolve to that entity.
            root = new VariableReference();
            (root as VariableReference).Name = "$root";
            rtfParser.SetVariableValue((root as VariableReference).Name, selection);
            return rtfParser;
        }

        /// <summary>
        /// Keeps both picture goal sizes at or under 30000 twips while keeping the shown size the
        /// same. Example: 45000 by 20000 twips gives ratios 1.5 and about 0.67. The larger ratio,
        /// 1.5, rounds up to 2, so the size becomes 22500 by 10000 and the scale becomes 200, which
        /// still shows 45000 by 20000. A ratio of 1 or less leaves both values unchanged.
        /// </summary>
        private static void AdaptSize(ref SizeF twipsTileSize, ref int localScalePercentage)
        {
            var xRatio = twipsTileSize.Width / 30000f;
            var yRatio = twipsTileSize.Height / 30000f;

            var ratio = Math.Max(xRatio, yRatio);
            if (ratio > 1)
            {
                ratio = (float) Math.Ceiling(ratio);
                twipsTileSize = new SizeF(twipsTileSize.Width / ratio, twipsTileSize.Height / ratio);
                // The whole-number ratio multiplies the scale, which undoes the division of the
                // size above.
                localScalePercentage = localScalePercentage * (int) ratio;
            }
        }

        /// <summary>
        /// Compare comparable objects (null safe!).
        /// </summary>
        /// <param name="left">The comparable object from the left side of the comparison (can be null).</param>
        /// <param name="right">The comparable object from the right side of the comparison (can be null).</param>
        /// <returns>The result of the comparison.</returns>
        private static int CompareIntern(IComparable left, IComparable right)
        {
            // Null sorts after any non-null value, on either side.
            if (left == null && right == null)
                return 0;
            if (left == null)
                return 1;
            if (right == null)
                return -1;
            // Two non-null values are compared by the left value's own CompareTo, so the two
            // values must be of types that one can compare with the other.
            return left.CompareTo(right);
        }

        /// <summary>
        /// Shorthand for the two-type overload when the substituted version entity must be of the
        /// same type as the input.
        /// </summary>
        private static ArrayList Filter<T>(IEnumerable<T> enumerable, Func<ContextToken, Predicate<T>> keep, ContextToken token) where T : IEntity =>
            Filter<T, T>(enumerable, keep, token);

        /// <summary>
        /// Keeps the elements that match the predicate built from the token. For any role other
        /// than Approver and Architect, it replaces element and version containers by the last
        /// version the user may see. The result is put into a new ArrayList.
        /// </summary>
        private static ArrayList Filter<TParam, TResult>(
            IEnumerable<TParam> enumerable,
            Func<ContextToken, Predicate<TParam>> keep,
            ContextToken token)
            where TParam : IEntity where TResult : IEntity
        {
            // A null filter keeps every element.
            keep = keep ?? (__ => _ => true);
            var predicate = keep(token);
            // OfType also drops null elements, since every non-null element already is an IEntity.
            var list = enumerable.Where(element => predicate(element)).OfType<IEntity>();

            // Approver and Architect roles see the elements as they are; all other roles get
            // last-version substitution.
            if (
                !token.Role.In(Role.Approver, Role.Architect))
            {
                var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
                list = list.Select(entity =>
                {
                    // Only container entities are substituted; any other entity passes through.
                    if (!releaseBehaviour.IsElementContainer(entity) && !releaseBehaviour.IsVersionContainer(entity))
                        return entity;

                    var lvEntity = releaseBehaviour.GetLastVersionEntity(entity,
                        token.Role,
                        token.User);
                    // The last version replaces the entity only when it is a TResult; otherwise,
                    // including when it is null, the original entity is kept.
                    if (lvEntity is TResult) return lvEntity;

                    return entity;
                });
            }
            ;

            // Filtering and the release-behaviour calls are deferred and run here, when ToList
            // materialises the sequence.
            return new ArrayList(list.ToList());
        }

        /// <summary>
        /// Builds a trace label such as "EchoTag (code trace)"; for an element that is not a Tag,
        /// the text stays null and the label ends in empty parentheses.
        /// </summary>
        private static string GetContextString(Element element)
        {
            var type = element.GetType().Name;
            string text = null;
            var tag = element as Tag;
            if (tag != null)
                text = tag.Code.ToTraceString();

            return $"{type} ({text})";
        }

        /// <summary>
        /// From the diagram's first linked item, follows OTX_VIEW / CTX_HAS_VIEW connections and
        /// takes the first diagram linked to any of them. If any step yields nothing, it returns
        /// the source itself, and it returns null for a null source.
        /// </summary>
        private static IDiagram GetDiagramWithGraphic(IDiagram source)
        {
            return source?.GetLinkedItems().FirstOrDefault()?.GetConnectedItems("OTX_VIEW", "CTX_HAS_VIEW").
                SelectMany(i => i.GetLinkedDiagrams()).FirstOrDefault() ?? source;
        }

        /// <summary>
        /// Builds a predicate factory for Filter: each entry is wrapped with ProxyBase.GetOrCreate
        /// in the token's context and is kept only when CanAccess(token) is true.
        /// </summary>
        private static Func<ContextToken, Predicate<T>> GetFacetElementProxyCanAccessPredicate<T>() where T : IEntity
        {
            return token => entry => ProxyBase.GetOrCreate(token.Context, entry).CanAccess(token);
        }

        /// <summary>
        /// Embeds PNG bytes as an RTF picture. The size limit is shrunk to the bitmap's aspect
        /// ratio, then converted to twips and kept in range by AdaptSize. Without a limit, the
        /// bitmap's own size is used as is.
        /// </summary>
        private static Pre GetImagePre(byte[] imageBytes, SizeF? sizeLimit, bool appendParagraph = true)
        {
            using (var imageData = new ImageData(imageBytes, ImageFormat.Png))
            {
                var bmpSize = imageData.Image.Size;

                // Each ratio says how far the limit is from the bitmap on that axis; the smaller
                // ratio is the one that must be kept.
                var heightRatio = sizeLimit.HasValue ? sizeLimit.Value.Height / bmpSize.Height : 1.0f;
                var widthRatio = sizeLimit.HasValue ? sizeLimit.Value.Width / bmpSize.Width : 1.0f;

                var definingSize = sizeLimit ?? bmpSize;
                // Example: a limit of 1000 by 1000 and a bitmap of 2000 by 1000 give a height
                // ratio of 1 and a width ratio of 0.5. The height is multiplied by 0.5, giving
                // 1000 by 500 with the bitmap's 2:1 shape.
                if (heightRatio > widthRatio)
                    definingSize.Height *= widthRatio / heightRatio;

                if (heightRatio < widthRatio)
                    definingSize.Width *= heightRatio / widthRatio;

                // Counts one size unit as 1/254 inch and uses 1440 twips per inch: 1000 units give
                // 5669 twips after truncation.
                var twipsTileSize = new SizeF(definingSize.Width / 254 * 1440, definingSize.Height / 254 * 1440);
                var localScalePercentage = 100;
                AdaptSize(ref twipsTileSize, ref localScalePercentage);

                var sb = new StringBuilder();
                // Picture data in RTF is hex text, two lowercase digits per byte of the bytes
                // ImageData returns.
                foreach (var bt in imageData.GetImageBytes())
                    sb.Append(bt.ToString("x2"));

                var sb2 = new StringBuilder();
                // The picture sits in a \*\shppict destination with \pngblip. picw and pich are
                // the image's pixel size, and the same scale is used for both axes. The goal sizes
                // are in twips, as AdaptSize left them.
                sb2.AppendFormat(
                    @"{{\*\shppict {{\pict\pngblip \picw{0}\pich{1} \picscalex{2}\picscaley{2} \picwgoal{3}\pichgoal{4} ",
                    imageData.Image.Width, imageData.Image.Height, localScalePercentage, (int) twipsTileSize.Width,
                    (int) twipsTileSize.Height);
                sb2.Append(sb.ToString());
                // The two closing braces end the \pict and \shppict groups; the paragraph mark is
                // added only when requested, so an image can also sit inline.
                if (appendParagraph)
                    sb2.Append("}}" + RtfParagraph);
                else
                    sb2.Append("}}");

                var picture = sb2.ToString();
                return new Pre(picture);
            }
        }

        /// <summary>
        /// Maps the block found on the stack to its statement keyword and sequence count. Example:
        /// a When with count 3 gives "...but found 3. 'when'". A null value gives "?" and
        /// "&lt;nothing&gt;", and any other type gives "?" and "&lt;unknown&gt;".
        /// </summary>
        private static string GetInvalidStackMessage(string operation, string expected, object found)
        {
            var actual = "<nothing>";
            var count = "?";
            if (found != null)
            {
                var choose = found as Choose;
                if (choose != null)
                {
                    actual = "choose";
                    count = choose.SequenceCount.ToString();
                }
                else
                {
                    var when = found as When;
                    if (when != null)
                    {
                        actual = "when";
                        count = when.SequenceCount.ToString();
                    }
                    else
                    {
                        var loop = found as Loop;
                        if (loop != null)
                        {
                            actual = "foreach";
                            count = loop.SequenceCount.ToString();
                        }
                        else
                        {
                            var otherwise = found as Otherwise;
                            if (otherwise != null)
                            {
                                actual = "otherwise";
                                count = otherwise.SequenceCount.ToString();
                            }
                            else
                            {
                                var switchtoculture = found as SwitchToCulture;
                                if (switchtoculture != null)
                                {
                                    actual = "switchtoculture";
                                    count = switchtoculture.SequenceCount.ToString();
                                }
                                else
                                {
                                    actual = "<unknown>";
                                }
                            }
                        }
                    }
                }
            }

            return
                $"Invalid element on stack while performing '{operation}', expected matching '{expected}' on call stack, but found {count}. '{actual}'";
        }

        /// <summary>
        /// The shape type is upper-cased before the lookup, so the list entries must be upper case
        /// to match.
        /// </summary>
        private static bool IsShapeInWhiteFilter(IShape shape, IList<string> whiteFilterList) =>
            whiteFilterList.Contains(shape.Item.Type.ToUpper());

        /// <summary>
        /// removeParagraph is a pending request from an earlier tag. When output is suppressed, the
        /// flag is returned unchanged and stays pending for the next raw chunk. When output runs,
        /// the request is used up and false is returned, whether or not a paragraph mark was found.
        /// </summary>
        private static bool ParseRawRtf(StreamWriter writer, bool suppressOutput, bool removeParagraph, RawRtf rawRtf)
        {
            if (!suppressOutput)
            {
                var rtf = rawRtf.Value;
                if (removeParagraph)
                {
                    removeParagraph = false;

                    // A leading closing brace belongs to the enclosing group, so the search for
                    // the boundary brace starts after it.
                    var isStarting = rtf.StartsWith("}");
                    var end = rtf.IndexOf("}", isStarting ? 1 : 0);

                    // check nearest paragraph, e.g.:
                    // "{\intbl{{Head}}{\cell}}\ql{{X}}\par ..."
                    var par = rtf.IndexOf(RtfParagraph);
                    // Only the first paragraph mark is removed, and only if it lies before that
                    // brace or no brace follows. Example: "X\par Y}" has the mark at 1 and the
                    // brace at 7, so it becomes "XY}". In the example above, the brace after Head
                    // comes first, so nothing is removed.
                    if (par >= 0 && (par < end || end < 0))
                        rtf = rtf.Remove(par, RtfParagraph.Length);
                }

                writer.Write(rtf);
            }

            return removeParagraph;
        }

        /// <summary>
        /// Evaluates the tag's code even while output is suppressed, because the evaluation may
        /// change the suppression flags and the position i by reference. Only echo tags write their
        /// value. The returned remove-paragraph flag comes from the tag's "removeparagraph" or "rp"
        /// flag, for the caller to pass to ParseRawRtf.
        /// </summary>
        private static bool ParseTag(StreamWriter writer, Interpreter interpreter, ref bool suppressOutput,
            ref bool suppressParsing, ref int i, Tag tag)
        {
            var removeParagraph = tag.Flags == "removeparagraph" || tag.Flags == "rp";

            var value = interpreter.EvaluateExpression(tag.Code, 0, ref i, ref suppressOutput, ref suppressParsing);

            if (interpreter._codeBlock.codeBlock && value != null && tag is EchoTag)
                interpreter.LogEvent(TraceEventType.Warning, EventClass.General, "Output generated within a code block!: {0}",
                    value);

            if (!suppressOutput && value != null && tag is EchoTag)
            {
                // A Pre is written verbatim. An ExternalPre writes itself, and any error it
                // reports is only logged. An entity is written as its escaped display name, and
                // any other value as its escaped ToString, which formats with the thread culture.
                var pre = value as Pre;
                if (pre != null)
                {
                    writer.Write(pre.Preformatted);
                }
                else if (value is ExternalPre)
                {
                    var externalPre = value as ExternalPre;
                    string error;
                    externalPre.Write(writer, out error);

                    if (!string.IsNullOrEmpty(error))
                        interpreter.LogEvent(TraceEventType.Warning, EventClass.General, "{0}", error);
                }
                else
                {
                    var entity = value as IEntity;
                    if (entity != null)
                        writer.Write(RtfEscape(StorageUtility.GetDisplayName(entity, null)));
                    else
                        writer.Write(RtfEscape(value.ToString()));
                }
            }

            return removeParagraph;
        } // ParseTag

        /// <summary>
        /// Runs RtfEscape twice, so everything it escapes is escaped again for the extra level of
        /// parsing the link text goes through.
        /// </summary>
        private static string RtfEscapeLink(string link)
        {
            return RtfEscape(RtfEscape(link));
        }

        /// <summary>
        /// Normalises a number string to use a dot as the decimal mark, based on how many dots and
        /// commas it contains.
        /// </summary>
        private static string StringToInvariant(string value)
        {
            int dotCount = 0, commaCount = 0;

            foreach (var c in value)
            {
                switch (c)
                {
                    case '.':
                        dotCount += 1;
                        break;
                    case ',':
                        commaCount += 1;
                        break;
                }
            }

            // Returns the value unchanged when it has no separators, exactly one dot after any comma
            // (the decimal mark, as in "1,234.5"), or several commas with at most one dot.
            if ((dotCount == 0 && commaCount == 0) || (dotCount == 1 && value.IndexOf('.') > value.IndexOf(',') || commaCount > 1 && dotCount <= 1))
                return value; // nothing to do

            // One comma is read as the decimal mark and dots as group separators: "1.234,5"
            // becomes "1234.5", and "12,5" becomes "12.5".
            if (commaCount == 1)
                return value.Replace(".", string.Empty).Replace(",", ".");
            // Several dots and no comma are read as group separators: "1.234.567" becomes
            // "1234567".
            if (commaCount == 0 && dotCount > 1)
                return value.Replace(".", string.Empty);

            // Any other mix, such as two dots and two commas, is returned unchanged.
            return value;
        }

        /// <summary>
        /// Converts pixels to twips with a per-resolution factor and adds .49 before truncating.
        /// Example: 100 px at PostScript gives 1500.49, so 1500. Otherwise 100 px gives about
        /// 1505.63 plus .49, so 1506.
        /// </summary>
        private static int ToTwips(int dimensionPX, Resolution resolution)
        {
            var factor = 3 / 2.88;
            if (resolution == Resolution.PostScript)
                return (int) (dimensionPX * 14.4 * factor + .49);
            return (int) (dimensionPX * 14.454 * factor + .49);
        }

        /// <summary>
        /// Loads image bytes for a source of the form "path/key.protocol.html". Example:
        /// "docs/img42.store.html" gives protocol "store" and key "img42". The protocol must be a
        /// key in the context's FileProtocols settings. On every failure it returns false with a
        /// message and imgdata stays null.
        /// </summary>
        private static bool TryLoadImage(IContext context, string imageSource, out byte[] imgdata,
            out string errorMessage)
        {
            imgdata = null;
            errorMessage = string.Empty;
            if (string.IsNullOrEmpty(imageSource) || !imageSource.EndsWith(".html"))
            {
                errorMessage = "Invalid image source. Currently only 'html' is supported.";
                return false;
            }

            // Replace removes every ".html" in the string, not only the suffix.
            imageSource = imageSource.Replace(".html", "");

            // With no dot left, LastIndexOf gives -1, so the protocol becomes the whole string,
            // and Math.Max below makes the key empty, which fails the key check.
            var protocol = imageSource.Substring(imageSource.LastIndexOf(".") + 1);
            var key = imageSource.Substring(imageSource.LastIndexOf("/") + 1,
                Math.Max(0, imageSource.LastIndexOf(".") - imageSource.LastIndexOf("/") - 1));

            if (string.IsNullOrEmpty(protocol))
            {
                errorMessage = "Unable to determine image protocol from image source.";
                return false;
            }

            if (string.IsNullOrEmpty(key))
            {
                errorMessage = "Unable to determine image key from image source.";
                return false;
            }

            var fileProtocolsSettings = context.FileProtocols;
            IFileProtocolFile file = null;
            FileProtocolSetting fileProtocolsConfigurationSetting;
            if (fileProtocolsSettings.Settings.TryGetValue(protocol, out fileProtocolsConfigurationSetting))
            {
                var fileProtocol = fileProtocolsConfigurationSetting.GetInstance();
                file = fileProtocol.GetFile(key);
                if (file == null)
                {
                    errorMessage = "The image with image key (" + key + ") can't be obtained.";
                    return false;
                }

                bool isImage;
                // The file is accepted only when its MIME type, taken from its name and content
                // type, is an image type.
                isImage = MimeTypeUtility.IsImageMimeType(MimeTypeUtility.GetMIMEType(file.Name, file.ContentType));
                if (isImage)
                {
                    // The bytes are fetched by the file's own Key, not by the key parsed from the
                    // source.
                    imgdata = fileProtocol.GetAsBytes(file.Key);
                    return true;
                }

                errorMessage = "The protocol type '" + protocol +
                               "' might not be supported or the image isn't an valid image format.";
                return false;
            }

            errorMessage = "Unable to determine settings for image source.";
            return false;
        }

        #region PreparedExpressions

        /// <summary>
        /// Needs at least two values. Because &amp;&amp; short-circuits, once a value is false the
        /// later values are not converted, so a value that cannot be converted after a false one
        /// does not throw.
        /// </summary>
        private static object __and(object[] parameterValues)
        {
            if (parameterValues.Length < 2)
                throw new ArgumentException("The number of arguments must be 2 or more. (and)");

            var result = Convert.ToBoolean(parameterValues[0]);
            for (var x = 1; x < parameterValues.Length; x++)
                result = result && Convert.ToBoolean(parameterValues[x]);

            return result;
        }

        /// <summary>
        /// Arguments are the row list, the cell text, then optional alignment, font size in points,
        /// and a "|"-separated style list. Two entries are inserted before the list's last element:
        /// the alignment with an opened group, and the text that closes it. A Pre is used as raw
        /// RTF; any other value is escaped.
        /// </summary>
        private static object __appendcolumntext(object[] parameterValues)
        {
            if (parameterValues.Length < 2)
                throw new ArgumentException("The number of arguments must be at least 2. (appendcolumntext)");

            var arraylist = parameterValues[0] as ArrayList;
            if (arraylist == null)
                throw new ArgumentException(
                    "First parameter is null or can't be converted to ArrayList. (appendcolumntext)");

            string text;
            var pre = parameterValues[1] as Pre;
            text = pre != null ? pre.Preformatted : RtfEscape(parameterValues[1].ToString());

            //appendcolumntext allignment
            var allignment = @"\ql";

            if (parameterValues.Length > 2)
            {
                var tempallignment = parameterValues[2].ToString();

                // Unknown alignment names keep the \ql default.
                switch (tempallignment)
                {
                    case "Left":
                        allignment = @"\ql";
                        break;
                    case "Centered":
                        allignment = @"\qc";
                        break;
                    case "Justified":
                        allignment = @"\qj";
                        break;
                    case "Right":
                        allignment = @"\qr";
                        break;
                    case "Distributed":
                        allignment = @"\qd";
                        break;
                        // no default
                }
            }

            //appendcolumntext fontsize
            var fontsize = string.Empty;
            if (parameterValues.Length > 3 && !string.IsNullOrEmpty(parameterValues[3].ToString()))
            {
                var tempfontsize = Convert.ToInt32(parameterValues[3]);
                // RTF font sizes are in half-points, so 11 becomes \fs22; an empty string skips
                // the size, but any other value must convert to an integer.
                fontsize = @"\fs" + (tempfontsize * 2);
            }

            //appendcolumntext style

            var style = string.Empty;

            if (parameterValues.Length > 4)
            {
                var stylelist = parameterValues[4].ToString().Trim().Split(new char[] {'|'},
                    StringSplitOptions.RemoveEmptyEntries);

                // Style tokens are matched exactly and case-sensitively; unknown ones add nothing,
                // and "Bold|Italic" gives \b\i.
                foreach (var s in stylelist)
                {
                    switch (s)
                    {
                        case "Bold":
                            style += @"\b";
                            break;
                        case "Italic":
                            style += @"\i";
                            break;
                        case "Underline":
                            style += @"\ul";
                            break;
                    } //switch
                } //foreach
            } //if

            // Inserting at Count - 1 keeps the list's final element last, so a list with no
            // elements makes the index -1 and the insert throws.
            arraylist.Insert(arraylist.Count - 1, allignment + "{" + style + fontsize + @"\intbl");
            arraylist.Insert(arraylist.Count - 1, text + "}");

            return arraylist;
        }

        /// <summary>
        /// Convert.ToInt32 rounds fractional values to the nearest even integer and parses strings
        /// with the thread culture.
        /// </summary>
        private static object __asinteger(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
                throw new ArgumentException("The number of arguments must be 1. (asinteger)");
            return Convert.ToInt32(parameterValues[0]);
        }

        /// <summary>
        /// Arguments are the list from __bulletlistcreate, a sign name and the content. It adds one
        /// "{sign}content\par" entry before the list's closing element and returns the same list.
        /// </summary>
        private static object __bulletlistaddentry(object[] parameterValues)
        {
            if (parameterValues.Length > 3)
                throw new ArgumentException("The number of arguments must be 3. (bulletlistaddentry)");

            var bulletList = parameterValues[0] as ArrayList;
            if (bulletList == null)
                throw new ArgumentException("First parameter is null or can't be converted to bulletlist. (bulletlistwrite)");

            var listSign = parameterValues[1].ToString().Trim();
            // Only the content is escaped.
            var content = RtfEscape(parameterValues[2].ToString());

            // Named signs map to \pntext groups with a tab. An empty name gives the default
            // bullet. Any other text is used literally as the sign, unescaped, followed by a tab,
            // so it may contain raw RTF.
            var sign = "{\\pntext\\bullet \\tab}";
            switch (listSign)
            {
                case "Arrow":
                    sign = @"{\pntext\'9b\tab}";
                    break;
                case "SmallDot":
                    sign = @"{\pntext\bullet \tab}";
                    break;
                case "BigDot":
                    sign = @"{\pntext\u9679?\tab}";
                    break;
                case "Diamond":
                    sign = @"{\pntext\u9674?\tab}";
                    break;
                case "SmallCircle":
                    sign = @"{\pntext\u9702?\tab}";
                    break;
                case "BigCircle":
                    sign = @"{\pntext\u9675?\tab}";
                    break;
                case "SmallRect":
                    sign = @"{\pntext\u9643?\tab}";
                    break;
                case "BigRect":
                    sign = @"{\pntext\u9633?\tab}"; // 9633
                    break;
                case "":
                    sign = @"{\pntext\bullet \tab}";
                    break;
                default:
                    sign = listSign + @"\tab ";
                    break;
            }

            bulletList.Insert(bulletList.Count - 1, $@"{sign}{content}\par");
            return bulletList;
        }

        /// <summary>
        /// Starts a list as two entries: an opening group with a first-line indent of -360 and a
        /// left indent of 720 twips, so the sign hangs to the left of the text, and a closing "}".
        /// Entries added later go between them. Up to four optional arguments override indent, left
        /// indent, space before and space after.
        /// </summary>
        private static object __bulletlistcreate(object[] parameterValues)
        {
            if (parameterValues.Length > 4)
                throw new ArgumentException(
                    "The number of arguments must be 0, 1, 2, 3 or 4. (bulletlistcreate)");

            // generate base bulletlist
            var indent = -360;
            var leftindent = 720;

            var vspaceBefore = 0;
            var vspaceAfter = 0;

            // int.TryParse sets the value to 0 when parsing fails, so an argument that does not
            // parse gives 0, not the default.
            if (parameterValues.Length != 0)
                int.TryParse(parameterValues[0].ToString().Trim(), out indent);

            if (parameterValues.Length > 1)
                int.TryParse(parameterValues[1].ToString().Trim(), out leftindent);

            if (parameterValues.Length > 2)
                int.TryParse(parameterValues[2].ToString().Trim(), out vspaceBefore);

            if (parameterValues.Length > 3)
                int.TryParse(parameterValues[3].ToString().Trim(), out vspaceAfter);

            return new ArrayList(new[]
                {@"{\fi" + indent + @"\li" + leftindent + @"\sb" + vspaceBefore + @"\sa" + vspaceAfter + @"0\sl276\slmult1", "}"});
        }

        /// <summary>
        /// Joins every list entry with newlines into a Pre, so ParseTag writes the result verbatim.
        /// ToArray throws if any entry is not a string.
        /// </summary>
        private static object __bulletlistwrite(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
                throw new ArgumentException("The number of arguments must be 1. (bulletlistwrite)");
            var alist = parameterValues[0] as ArrayList;
            if (alist == null)
                throw new ArgumentException("First parameter is null or can't be converted to bulletlist. (bulletlistwrite)");

            var strAr = (string[]) alist.ToArray(typeof(string));
            return new Pre(string.Join("\n", strAr));
        }

        /// <summary>
        /// Splits an RTF colour-table entry into integers. Example: "\red255\green128\blue0"
        /// becomes "\255\128\0" and then [255, 128, 0]. An empty string gives three zeros. Parts
        /// that do not parse become 0.
        /// </summary>
        private static object __colorcomponents(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
                throw new ArgumentException("The number of arguments must be 1. (colorcomponents)");

            var colorstring = parameterValues[0].ToString().Trim();
            if (string.IsNullOrEmpty(colorstring))
                colorstring = @"\red0\green0\blue0";

            colorstring = colorstring.Replace("red", "").Replace("green", "").Replace("blue", "");
            var splittedString = colorstring.Split(new[] {@"\"}, StringSplitOptions.RemoveEmptyEntries);
            var ret = new ArrayList();

            // With exactly three parts it starts at 0. Otherwise it starts at 3: six parts give
            // the last three, and three or fewer parts besides exactly three give an empty list.
            for (var i = splittedString.Length == 3 ? 0 : 3; i < splittedString.Length; i++)
            {
                var result = 0;
                int.TryParse(splittedString[i], out result);
                ret.Add(result);
            }

            return ret;
        }

        /// <summary>
        /// Appends one table cell to a row list. The required arguments are the list, a width and
        /// the text. Optional arguments follow: row span, text direction, alignment, font size,
        /// styles, padding and border-off. Five entries are inserted before the list's last
        /// element: borders, cell properties, opened text group, text with closing brace, and
        /// \cell.
        /// </summary>
        private static object __columnadd(object[] parameterValues)
        {
            if (parameterValues.Length < 3)
                throw new ArgumentException("The number of arguments must be at least 3. (columnadd)");

            var array = parameterValues[0] as ArrayList;
            if (array == null)
                throw new ArgumentException(
                    "First parameter is null or can't be converted to ArrayList. (columnadd)");

            // The width is written as \cellx, which RTF reads as the cell's right boundary in
            // twips from the row's left edge.
            var width = Convert.ToInt32(parameterValues[1]);

            string text;
            var pre = parameterValues[2] as Pre;
            text = pre != null ? pre.Preformatted : RtfEscape(parameterValues[2].ToString());

            // columnadd RowSpanStyle
            var rowspanstyle = string.Empty;
            if (parameterValues.Length > 3)
            {
                var temprs = parameterValues[3].ToString();
                switch (temprs)
                {
                    // RowSpanStart marks the first cell of a vertical merge (\clvmgf), and
                    // RowSpanContinue marks a cell merged into the one above (\clvmrg); unknown
                    // names add nothing.
                    case "NoRowSpan":
                        rowspanstyle = string.Empty;
                        break;
                    case "RowSpanStart":
                        rowspanstyle = @"\clvmgf";
                        break;
                    case "RowSpanContinue":
                        rowspanstyle = @"\clvmrg";
                        break;
                        // no default
                }
            } //if

            // columnadd textdirection
            var textdirection = string.Empty;
            if (parameterValues.Length > 4)
            {
                var textdirectionparameter = parameterValues[4].ToString();

                switch (textdirectionparameter)
                {
                    case "LeftToRight":
                        textdirection = string.Empty;
                        break;
                    case "BottomToTop":
                        textdirection = @"\cltxbtlr";
                        break;
                    case "TopToBottom":
                        textdirection = @"\cltxtbrl";
                        break;
                        // no default
                }
            }

            // columnadd alignment
            var alignment = @"\ql";
            if (parameterValues.Length > 5)
            {
                var alignmentparameter = parameterValues[5].ToString();

                switch (alignmentparameter)
                {
                    case "Left":
                        alignment = @"\ql";
                        break;
                    case "Centered":
                        alignment = @"\qc";
                        break;
                    case "Justified":
                        alignment = @"\qj";
                        break;
                    case "Right":
                        alignment = @"\qr";
                        break;
                    case "Distributed":
                        alignment = @"\qd";
                        break;
                        // no default
                }
            }

            // columnadd fontsize
            var fontsize = string.Empty;
            if (parameterValues.Length > 6 && !string.IsNullOrEmpty(parameterValues[6].ToString()))
            {
                var tempfontsize = Convert.ToInt32(parameterValues[6]);
                fontsize = @"\fs" + (tempfontsize * 2);
            }

            // columnadd style
            var style = string.Empty;
            if (parameterValues.Length > 7)
            {
                var stylelist = parameterValues[7].ToString().Trim().Split(
                    new char[] {'|'}, StringSplitOptions.RemoveEmptyEntries);

                foreach (var s in stylelist)
                {
                    switch (s)
                    {
                        case "Bold":
                            style += @"\b";
                            break;
                        case "Italic":
                            style += @"\i";
                            break;
                        case "Underline":
                            style += @"\ul";
                            break;
                    }
                }
            }

            // columnadd padding
            var clpad = string.Empty;
            if (parameterValues.Length > 8)
            {
                // Padding is "left;right;bottom;top" in twips, each marked with unit 3. Example:
                // "100;50" gives \clpadl100\clpadfl3\clpadr50\clpadfr3. Missing trailing parts are
                // left out, and each present part must convert to an integer.
                var padding = parameterValues[8].ToString().Trim().Split(new char[] {';'},
                    StringSplitOptions.RemoveEmptyEntries);
                if (padding.Length > 0)
                {
                    var temppadding = Convert.ToInt32(padding[0]);
                    clpad += @"\clpadl" + temppadding + @"\clpadfl3";
                    if (padding.Length > 1)
                    {
                        temppadding = Convert.ToInt32(padding[1]);
                        clpad += @"\clpadr" + temppadding + @"\clpadfr3";
                        if (padding.Length > 2)
                        {
                            temppadding = Convert.ToInt32(padding[2]);
                            clpad += @"\clpadb" + temppadding + @"\clpadfb3";
                            if (padding.Length > 3)
                            {
                                temppadding = Convert.ToInt32(padding[3]);
                                clpad += @"\clpadt" + temppadding + @"\clpadft3";
                            }
                        }
                    }
                }
            } //if columnadd padding

            // columnadd borderoff
            var borderoff = false;
            if (parameterValues.Length > 9)
                borderoff = Convert.ToBoolean(parameterValues[9]);

            // With borders off, an empty entry is still inserted, so a call always adds exactly
            // five entries.
            array.Insert(array.Count - 1,
                borderoff
                    ? string.Empty
                    : @"\clbrdrt\brdrs\clbrdrl\brdrs\clbrdrb\brdrs\clbrdrr\brdrs");
            array.Insert(array.Count - 1, rowspanstyle + textdirection + clpad + @"\cellx" + width);
            array.Insert(array.Count - 1, alignment + "{" + style + fontsize + @"\intbl");
            array.Insert(array.Count - 1, text + "}"); //ENDING COLUMN
            array.Insert(array.Count - 1, @"\cell");

            // The five entries just inserted sit from Count - 6 to Count - 2, ahead of the
            // preserved last element, and this range is returned.
            return array.GetRange(array.Count - 6, 5);
        }

        #endregion // PreparedExpressions
    } // Interpreter
} // Evvitor.Plugin.Document.Scapi
