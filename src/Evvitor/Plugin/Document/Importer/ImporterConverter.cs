/*
 * Turns Word documents into model entities by matching them against a Word configuration template
 * that contains "<% ... %>" tags. The constructor opens the configuration document through the
 * storage's file system behaviour and wraps its non-empty body elements in a ConfigurationContext.
 * ParseDocument resets the per-file state for one input document and hands its body elements to
 * that context. ParseElement and InterpreteMatching match input paragraphs and tables against
 * configuration text and interpret the tags, so read values land in ReadingObjects under
 * _readEntities and _lastEntities for the current file name, or in _variables. CreateEntities then
 * walks the collected objects of every parsed file and yields files, the process and its version,
 * shapes, corona items and connections. It has to run after parsing, because the per-file
 * dictionaries it reads are filled only by ParseDocument.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Globalization;
using Evvitor.Base.Rendering;
using Evvitor.Plugin.Document.Properties;
using Evvitor.Base.OfficeUtilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Plugin.Document.Importer
{
    // ReSharper disable InconsistentNaming
    internal partial class ImporterConverter
    {
        #region Properties

        /// <summary>
        /// Serves both as the literal keyword in tags and as the regex group name in APPENDPATTERN.
        /// A tag that carries APP adds the new text to an existing value instead of replacing it.
        /// </summary>
        internal const string APP = "APP";

        /// <summary>
        /// Group name for the quoted delimiter after APP. For example, APP("; ") captures "; ".
        /// Where it is used, the literal sequences \r and \n in it are replaced by real line breaks
        /// before the text is joined.
        /// </summary>
        internal const string APPDELIM = "APPDEV";

        /// <summary>
        /// Matches APP, optionally followed by a quoted delimiter in parentheses. For example,
        /// APP("\n") gives the APP group "APP(\"\\n\")" and the APPDELIM group \n, while a bare APP
        /// leaves APPDELIM unmatched.
        /// </summary>
        internal static readonly string APPENDPATTERN = String.Format(@"(?<{0}>{0}(\(\""(?<{1}>[^\""]*?)\""\))?)", APP, APPDELIM);

        /// <summary>
        /// Group name for the attribute part of a Name__Attribute reference, as in Task__AT_NAME.
        /// </summary>
        internal const string ATTRIBUTE = "ATTRIBUTE";

        /// <summary>
        /// The tag opener includes its trailing space. ParseElement treats configuration text as
        /// tagged only when it contains both this and END_TAG, and the tag text itself begins where
        /// this is first found.
        /// </summary>
        internal const string BEGIN_TAG = "<% ";

        internal const string CONST = "CONST";

        /// <summary>
        /// Matches &lt;% DEFINITION__Kind__Name__V1__V2[__V3] %&gt;, where Kind must be one of the
        /// ObjectKind names. Values may be quoted so that they can contain spaces. For example,
        /// &lt;% DEFINITION__Shape__Task__"My type"__x %&gt; gives TYPE Shape, NAME Task, VALUE1 My
        /// type and VALUE2 x. The value part is optional as a whole, but V1 and V2 always come as a
        /// pair.
        /// </summary>
        internal static readonly string CONFIGPATTERN = String.Format(@"<%\sDEFINITION__(?<{0}>({1}))__(?<{2}>\w+?)(__((?<{3}>[^\s\""]+?)|(\""(?<{3}>.+?)\""))__((?<{4}>[^\s\""]+?)|(\""(?<{4}>.+?)\""))(__((?<{5}>[^\s\""]+?)|(\""(?<{5}>.+?)\"")))?)?\s%>", TYPE, string.Join("|", Enum.GetNames(typeof(ObjectKind))), NAME, VALUE1, VALUE2, VALUE3);

        /// <summary>
        /// Matches &lt;% CXN Source Target [Name] %&gt;. ParseConstant uses it to link the last
        /// object read under Source to the last object read under Target. For example, &lt;% CXN
        /// Task Role performs %&gt; stores Role under the connection name performs in Task's
        /// ConnectionWith.
        /// </summary>
        internal static readonly string CONNECTPATTERN = String.Format(@"<%\s(?<{0}>{0})\s(?<{1}>\w+?)\s(?<{2}>\w+?)(\s(?<{3}>\w+?))?\s?%>", CXN, SOURCENAME, TARGETNAME, CXNNAME);

        internal const string CXN = "CXN";

        /// <summary>
        /// Suffix of the form CXN__Object[__Name] used inside READ, REGEX and DEF/REF tags and
        /// inside regex group names. The CXN group holds the reading name of the object to connect
        /// with, and CXNNAME holds the optional connection name.
        /// </summary>
        internal static readonly string CXNPATTERN = String.Format(@"{0}__(?<{0}>\w+?)(__(?<{1}>\w+?))?", CXN, CXNNAME);

        /// <summary>
        /// Group name for the optional connection name, which CreateEntities compares with the keys
        /// of CXN definitions in _config.
        /// </summary>
        internal const string CXNNAME = "CXNNAME";

        /// <summary>
        /// Matches only when the whole text is exactly "&lt;% context start %&gt;" or "&lt;%
        /// context end %&gt;". The MARKER group tells which of the two it is.
        /// </summary>
        internal static readonly string CONTEXTPATTERN = String.Format(@"^<%\scontext\s(?<{0}>start|end)\s%>$", MARKER);

        /// <summary>
        /// DEF means define and do not find according reading objects with the same name.
        /// </summary>
        internal static readonly string DEFREFPATTERN = String.Format(@"<%\s((?<{0}>{0})|(?<{1}>{1}))\s(?<{2}>\w+?)__(?<{3}>[\w_\-\d]+?)\s((?<{4}>\w+?)__(?<{5}>[\w_\-\d]+?)|(?<{6}>\w+?)|\""(?<{7}>[^\""]*)\"")\s({8}\s)?%>", REF, DEF, TARGETNAME, TARGETATTRIBUTE, SOURCENAME, SOURCEATTRIBUTE, SOURCEVAR, CONST, CXNPATTERN);

        /// <summary>
        /// DEF means define and do not find according reading objects with the same name.
        /// </summary>
        internal const string DEF = "DEF";

        /// <summary>
        /// The closing tag includes its leading space, so a tag is written as "&lt;% ... %&gt;"
        /// with single spaces on both sides.
        /// </summary>
        internal const string END_TAG = " %>";

        internal const string ENTITY = "ENTITY";

        /// <summary>
        /// Marker prefix for attribute values that hold a list of image reading names, built as
        /// marker&lt;&gt;id&lt;&gt;id. SetProxyAttributes recognises the prefix and turns the
        /// listed ids into links to the stored files.
        /// </summary>
        private const string FILEGUID = "7587BF04-39E9-412C-A2E7-7A07183CAA62";

        /// <summary>
        /// Classifies the named groups of a user regex. A name of the form Name__Attribute,
        /// optionally followed by __CXN__Object[__Name], sets an attribute on an object; any other
        /// word names a variable. For example, a group "Task__AT_NAME" sets AT_NAME on Task, and a
        /// group "Owner" sets the variable Owner.
        /// </summary>
        internal static readonly string REGEXGROUPNAMEPATTERN = String.Format(@"^((?<{0}>\w+?)__(?<{1}>[\w_\-\d]+?)(__{3})?|(?<{2}>\w+?))$", NAME, ATTRIBUTE, VARNAME, CXNPATTERN);

        /// <summary>
        /// Format for the loose match used by ParseElement: the escaped literal text before the
        /// tag, any text, then the escaped literal text after the tag.
        /// </summary>
        internal static readonly string MATCHINGPATTERN = @"{0}.*?{1}";

        /// <summary>
        /// Group name in CONTEXTPATTERN that captures start or end.
        /// </summary>
        internal const string MARKER = "MARKER";

        /// <summary>
        /// Puts the emphasis marker on both sides of the text. For example, "**" with "Hi" gives
        /// "**Hi**", and an empty marker leaves the text unchanged.
        /// </summary>
        internal const string FORMATPATTERN = @"{0}{1}{0}";

        /// <summary>
        /// Group name for the object part of a Name__Attribute reference.
        /// </summary>
        internal const string NAME = "NAME";

        /// <summary>
        /// Group name in READPATTERNPATTERN for the first read or REGEX tag found in a text.
        /// </summary>
        internal const string PATTERN = "PATTERN";

        /// <summary>
        /// REF means use a reference and find according reading objects with the same name.
        /// </summary>
        internal const string REF = "REF";

        /// <summary>
        /// Matches &lt;% READIMAGE Name__Attribute %&gt; or &lt;% READIMAGE Variable %&gt;. The
        /// image found in the input element is then recorded against that target.
        /// </summary>
        internal static readonly string READIMAGEPATTERN = String.Format(@"<%\sREADIMAGE\s((?<{0}>\w+?)__(?<{1}>[\w_\-\d]+?)|(?<{2}>\w+?))\s%>", NAME, ATTRIBUTE, VARNAME);

        /// <summary>
        /// Matches a read tag: &lt;% Name__Attribute %&gt; or &lt;% Variable %&gt;, optionally
        /// followed by REF, DEF or an APP clause, then an optional CXN suffix. For example, "&lt;%
        /// Task__AT_NAME DEF CXN__Lane %&gt;" defines a new Task and connects Lane to it.
        /// </summary>
        internal static readonly string READPATTERN = String.Format(@"<%\s((?<{0}>\w+?)__(?<{1}>[\w_\-\d]+?)|(?<{2}>\w+?))\s(((?<{3}>{3})|(?<{4}>{4})|{5})\s)?({6}\s)?%>", NAME, ATTRIBUTE, VARNAME, REF, DEF, APPENDPATTERN, CXNPATTERN);

        /// <summary>
        /// Matches &lt;% REGEX "pattern" ... %&gt;. The quoted pattern is captured greedily up to
        /// the last quote that the rest of the tag can follow. The tag can then end with an
        /// optional REF or DEF plus an optional CXN suffix, with an APP clause, or directly.
        /// </summary>
        internal static readonly string REGEXPATTERN = String.Format(@"<%\s{0}\s\""(?<{1}>.*)\""(\s((?<{2}>{2})\s|(?<{3}>{3})\s)?({4}\s)?%>|\s{5}\s%>|\s%>)", REGEX, REGEX, REF, DEF, CXNPATTERN, APPENDPATTERN);

        /// <summary>
        /// Captures the first read or REGEX tag found anywhere in a text as the PATTERN group.
        /// </summary>
        internal static readonly string READPATTERNPATTERN = String.Format(@".*?(?<{0}>{1}|{2}).*", PATTERN, READPATTERN, REGEXPATTERN);

        internal const string REGEX = "REGEX";

        /// <summary>
        /// Matches only the exact texts "&lt;% repeat context %&gt;", "&lt;% repeat row %&gt;" or
        /// "&lt;% repeat paragraph %&gt;", with the kind in the ENTITY group.
        /// </summary>
        internal static readonly string REPEATPATTERN = String.Format(@"^<%\srepeat\s(?<{0}>context|row|paragraph)\s%>$", ENTITY);

        internal const string SET = "SET";

        /// <summary>
        /// Matches &lt;% SET target source [APP] %&gt;. The target is Name__Attribute or a
        /// variable. The source is Name__Attribute, a variable, or a quoted constant, as in &lt;%
        /// SET Task__AT_DESC "none" %&gt;.
        /// </summary>
        internal static readonly string SETPATTERN = String.Format(@"<%\s(?<{0}>{0})\s((?<{1}>\w+?)__(?<{2}>[\w_\-\d]+?)|(?<{3}>\w+?))\s((?<{4}>\w+?)__(?<{5}>[\w_\-\d]+?)|(?<{6}>\w+?)|\""(?<{7}>[^\""]*)\"")\s({8}\s)?%>", SET, TARGETNAME, TARGETATTRIBUTE, TARGETVAR, SOURCENAME, SOURCEATTRIBUTE, SOURCEVAR, CONST, APPENDPATTERN);

        internal const string SOURCEATTRIBUTE = "SOURCEATTRIBUTE";

        internal const string SOURCENAME = "SOURCENAME";

        internal const string SOURCEVAR = "SOURCEVAR";

        internal const string TARGETATTRIBUTE = "TARGETATTRIBUTE";

        internal const string TARGETNAME = "TARGETNAME";

        internal const string TARGETVAR = "TARGETVAR";

        /// <summary>
        /// Key into the per-file dictionaries. It is set only while ParseDocument runs, so
        /// ParseConstant, InterpreteMatching and the resolvers, which all index by it, have to be
        /// called within that window.
        /// </summary>
        private string _currentFileName;

        /// <summary>
        /// Definitions by name. For object kinds the tuple holds the kind name (parsed into
        /// ObjectKind), the display type, the item type and, optionally, the key of another entry
        /// that is copied into FAD. For CXN entries, items 2 and 3 are the two reading names and
        /// item 4 is the connection type name, while the dictionary key acts as the connection
        /// name.
        /// </summary>
        internal Dictionary<string, Tuple<string, string, string, string>> _config = new Dictionary<string, Tuple<string, string, string, string>>();

        /// <summary>
        /// For each file, the most recently read or resolved object under each reading name. SET,
        /// CXN, READIMAGE and the connection suffixes all refer to objects through this.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, ReadingObject>> _lastEntities = new Dictionary<string, Dictionary<string, ReadingObject>>();

        /// <summary>
        /// The four log callbacks may be null; the Log methods skip a null callback.
        /// </summary>
        private readonly Action<string, object[]> _logError;

        private readonly Action<string, object[]> _logInformation;

        private readonly Action<string, object[]> _logVerbose;

        private readonly Action<string, object[]> _logWarning;

        /// <summary>
        /// Holds the configuration document's elements. It is built once in the constructor and
        /// reused for every parsed file.
        /// </summary>
        private ConfigurationContext _mainContext;

        /// <summary>
        /// For each file, every reading object in the order it was created. CreateEntities walks
        /// this list, and ResolveREF searches it for existing objects.
        /// </summary>
        private readonly Dictionary<string, List<ReadingObject>> _readEntities = new Dictionary<string, List<ReadingObject>>();

        internal const string TYPE = "TYPE";

        /// <summary>
        /// Variables have to exist as keys before tags write to them: SET, read and REGEX tags
        /// throw InvalidOperationException for an unknown name.
        /// </summary>
        internal Dictionary<string, string> _variables = new Dictionary<string, string>();

        internal const string VALUE1 = "VALUE1";

        internal const string VALUE2 = "VALUE2";

        internal const string VALUE3 = "VALUE3";

        internal const string VARNAME = "VARNAME";

        /// <summary>
        /// Used to look up attribute types when setting values and to configure shapes that
        /// CreateEntities creates.
        /// </summary>
        private Evvitor.Base.Framework.Method.IMethod _method;

        /// <summary>
        /// Incremented for each object that ResolveDEF creates. It is never reset, so the order
        /// continues across all parsed files.
        /// </summary>
        private int _nextShapeZIndex;

        private IStorage _storage;
        #endregion

        #region Constructors

        /// <summary>
        /// The configuration path and storage must not be null. The log callbacks may be null.
        /// </summary>
        public ImporterConverter(string configFilePath, IStorage storage, Action<string, object[]> LogWarning, Action<string, object[]> LogError, Action<string, object[]> LogInformation, Action<string, object[]> LogVerbose)
        {
            if (configFilePath == null)
            {
                throw new ArgumentNullException("configFilePath");
            }
            if (storage == null)
            {
                throw new ArgumentNullException("storage");
            }

            _logWarning = LogWarning;
            _logError = LogError;
            _logInformation = LogInformation;
            _logVerbose = LogVerbose;
            _storage = storage;
            // The method is taken from the application layer storage context and kept for
            // attribute type lookups and shape setup later on.
            _method = storage.GetFromApplicationLayerStorage<IMethod>(als => als.Context.Method);

            // Elements starts as an empty list here.
            Elements = new List<OpenXmlElement>();
            try
            {
                // The stream comes from the application layer's file system behaviour. If storage
                // is not an ApplicationLayerStorage, or any link in the chain is null, the stream
                // is null and opening the package fails inside the try block.
                using (
                    Stream stream = (storage.TryCast<Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer.ApplicationLayerStorage>()?.Context?.Behaviours
                        ?.FileSystemBehaviour)?.Open(configFilePath))
                using (WordprocessingDocument wordDoc = WordprocessingDocument.Open(stream, false))
                {
                    // Only body elements with some inner text go into the configuration context,
                    // so empty paragraphs in the template take no part in matching.
                    _mainContext =
                        new ConfigurationContext(
                            wordDoc.MainDocumentPart.Document.Body.ChildElements.Where(
                                e => !String.IsNullOrEmpty(e.InnerText)), this);
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and then reported as FileNotFoundException for the path,
                // without the original exception attached. This covers a missing file, an
                // unreadable package, or an error while building the context.
                ex.LogException(eventType: TraceEventType.Error);
                throw new FileNotFoundException("The configurationfile could not be found.", configFilePath);
            }
        }

        #endregion

        #region Public Interface

        #region Properties

        public List<OpenXmlElement> Elements { get; private set; }
        #endregion

        #region Methods

        /// <summary>
        /// Decodes the EMF bytes with System.Drawing and re-encodes them as PNG in memory,
        /// returning the PNG bytes.
        /// </summary>
        private static byte[] ConvertEmfToPng(byte[] emfBytes)
        {
            using (var stream = new MemoryStream(emfBytes))
            {
                using (var image = Image.FromStream(stream))
                {
                    using (var converterd = new MemoryStream())
                    {
                        image.Save(converterd, ImageFormat.Png);
                        return converterd.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Cached per item type in the dictionary passed in. It resolves the facet for the type and
        /// takes the orphans view's default atomic facet view, falling back to the type's own
        /// default. It also builds a context token for that view and picks the element type to
        /// insert: the version type when the facet has it and the data source allows inserting it,
        /// otherwise the container type. The root proxies are indexed by AT_ID.
        /// </summary>
        private static Tuple<FacetView, IFacetViewDataSource, ContextToken, ElementType, Dictionary<string, ProxyBase>> GetCoronaInfos(ContextToken token, ReleaseCycleBehaviourBase releaseBehaviour, string type, Dictionary<string, Tuple<FacetView, IFacetViewDataSource, ContextToken, ElementType, Dictionary<string, ProxyBase>>> infos)
        {
            return infos.GetOrAdd(type, itemType =>
            {
                var facet = token.Context.Rules.DetermineFacetByEntityType(itemType);
                var fv = facet.Type.OrphansView.DefaultAtomicFacetView ?? facet.Type.DefaultAtomicFacetView;
                var ds = fv.DataSource;
                var ct = ContextToken.CreateContextToken(facet, token.Context, token.Role, token.User, fv);
                var cett = releaseBehaviour.GetReleaseCycleElementType(itemType);
                var cType = cett.ElementContainerType;
                var content = cett.VersionType;
                ElementType cElementType;
                // If the container type is not in the facet, cElementType stays null. The fallback
                // chosen on the next line is then null as well.
                facet.Type.ElementTypesByPrimaryType.TryGetValue(cType, out cElementType);
                ElementType cContentETypeCandidate;
                var cContentElementType = facet.Type.ElementTypesByPrimaryType.TryGetValue(content, out cContentETypeCandidate) && ds.CanInsert(ct, null, content) ? cContentETypeCandidate : cElementType;
                var proxies =
                    ds.GetRootProxies(ct)
                        .ToLookup(r => String.Format("{0}", r.GetAttributeValue("AT_ID")))
                        .ToDictionary(r => r.Key, r => r.First());
                return Tuple.Create(fv, ds, ct, cContentElementType, proxies);
            });
        }

        /// <summary>
        /// Stores the image in the reading object: its bytes as Base64 under the attribute named
        /// after ObjectKind.File, plus MimeType and Name. The four EMF content types are converted
        /// first, so "image1.emf" with image/x-emf is stored as "image1.png" with image/png.
        /// </summary>
        private static void SetFileBytesAfterConvertingIfNecessary(ReadingObject fileObject, string contentType, byte[] bytes, string filename)
        {
            if (contentType == "image/emf" || contentType == "image/x-emf" || contentType == "application/emf" ||
                contentType == "application/x-emf")
            {
                contentType = "image/png";
                bytes = ConvertEmfToPng(bytes);
                filename = Path.ChangeExtension(filename, "png");
            }

            fileObject.Attributes[ObjectKind.File.ToString()] = Convert.ToBase64String(bytes);
            fileObject.Attributes["MimeType"] = contentType;
            fileObject.Attributes["Name"] = filename;
        }

        /// <summary>
        /// Convert word document to entities.
        /// /// </summary>
        /// <param name="storage"></param>
        /// <param name="token"></param>
        /// <param name="importCulture"></param>
        public IEnumerable<IEntity> CreateEntities(IStorage storage, ContextToken token, CultureInfo importCulture = null)
        {
            // Because the method yields, this check runs only when enumeration starts, not when
            // the method is called.
            if (storage == null)
            {
                throw new ArgumentNullException("storage");
            }

            // The import culture applies only to attributes whose type is not invariant; see
            // SetProxyAttributes.
            importCulture = importCulture ?? CultureInfo.CurrentCulture;

            // Each parsed file is turned into entities on its own. The object-to-proxy mapping and
            // the file table are local to one file.
            foreach (var filename in _readEntities.Keys)
            {
                var objects = _readEntities[filename];
                var readingObjectMapping = new Dictionary<ReadingObject, ProxyBase>();
                var files = new Dictionary<string, IFile>();

                // Files are created first, so that attribute values listing image ids can find
                // their IFile in files when SetProxyAttributes runs below.
                foreach (var fileObject in objects.Where(o => o.Type == ObjectKind.File))
                {
                    var mimeType = fileObject.Attributes["MimeType"];
                    var ext = Path.GetExtension(fileObject.Attributes["Name"]);
                    // Picks the key of the first method file type that has a MIME entry whose
                    // extension (dots trimmed, case ignored) and MIME type both match. For
                    // example, ".png" with "image/png" needs an entry with extension png and that
                    // MIME type.
                    var type = token.Context.Method.FileTypes
                               .FirstOrDefault(ft => ft.Value.MimeTypes.Any(m =>
                                   m.Extension.Trim('.').Equals(ext.Trim('.'),
                                       StringComparison.OrdinalIgnoreCase) && m.MimeType.Equals(mimeType,
                                       StringComparison.OrdinalIgnoreCase))).Key;

                    // An unknown type is skipped with a warning. A later link to that image id
                    // then fails in SetProxyAttributes, where the error is logged at verbose
                    // level.
                    if (type == null)
                    {
                        LogWarning(@"There was no file type found for extension " + ext + @" and mimetype " + mimeType);
                        continue;
                    }

                    var file = storage.CreateTransientFile($"{fileObject.Attributes["Name"]}", Convert.FromBase64String(fileObject.Attributes[ObjectKind.File.ToString()])).EnsureOriginKey();
                    file.Type = type;
                    file.MimeType = mimeType;
                    file.Extension = ext;
                    storage.StoreWithDependencies(file);
                    // Keyed by the reading name, which for images is the relationship id; FILEGUID
                    // lists refer to the same id.
                    files[fileObject.ReadingName] = file;
                    yield return file;
                }

                // Each file must have exactly one Diagram object. None, or more than one, makes
                // Single throw.
                var diagramObject =
                    objects.Single(o => o.Type == ObjectKind.Diagram);
                var diagramDisplayType = diagramObject.DisplayType;
                var facet = token.Context.Rules.DetermineFacetByEntityType(diagramDisplayType);
                var orphansFacetView = facet.Type.OrphansView;
                var tableFacetView = facet.Type.FacetViewsByType[FacetViewType.Table].FirstOrDefault();
                var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
                var cett = releaseBehaviour.GetReleaseCycleElementType(diagramDisplayType);
                var content = cett.VersionType;
                var cType = cett.ElementContainerType;
                // The diagram is inserted as the version type when the facet knows it, otherwise
                // as the container type.
                var diagramElementType = facet.Type.ElementTypesByPrimaryType.ContainsKey(content) ? facet.Type.ElementTypesByPrimaryType[content] : facet.Type.ElementTypesByPrimaryType[cType];
                var orphansToken = ContextToken.CreateFacetViewContextToken(token, orphansFacetView.Key);
                var tableToken = ContextToken.CreateFacetViewContextToken(token, tableFacetView.Key);
                // Existing processes in the orphans view, grouped by AT_ID as a string.
                var lookupProcesses = orphansFacetView.DataSource.GetRootProxies(orphansToken).ToLookup(r => String.Format("{0}", r.GetAttributeValue("AT_ID")));
                // AT_ID is normalised by turning line breaks into spaces and trimming, so a value
                // read across lines such as "A\r\nB" becomes "A B" before comparison.
                var diagramReposKey = diagramObject.Attributes.ContainsKey("AT_ID") ? diagramObject.Attributes["AT_ID"].Replace(Environment.NewLine, " ").Trim() : null;
                var useExistingProcess = !string.IsNullOrEmpty(diagramReposKey) && lookupProcesses.Contains(diagramReposKey);
                // A process is reused only when the diagram object has a non-empty AT_ID that
                // matches an existing one. Otherwise a new one is inserted, which requires an
                // AT_NAME attribute.
                var primaryProxy = useExistingProcess ? lookupProcesses[diagramReposKey].First() : orphansFacetView.DataSource.Insert(orphansToken, null, diagramElementType.Name, diagramObject.Attributes["AT_NAME"]);
                yield return primaryProxy.PrimaryEntity;
                // Both the primary proxy and its version are yielded, and both receive the
                // diagram's attributes below.
                var processProxy = orphansFacetView.DataSource.GetVersion(orphansToken, primaryProxy);
                yield return processProxy.PrimaryEntity;

                // The version proxy's entity type has to equal the diagram's display type;
                // otherwise a plain Exception is thrown.
                if (!processProxy.PrimaryEntityType.Key.Equals(diagramDisplayType))
                {
                    throw new Exception();
                }

                SetProxyAttributes(primaryProxy, importCulture, diagramObject, files);
                SetProxyAttributes(processProxy, importCulture, diagramObject, files);
                // The diagram object maps to the version proxy. The connection pass recognises the
                // process by comparing proxies with processProxy.
                readingObjectMapping.Add(diagramObject, processProxy);

                // Table rows under the process, grouped by AT_ID. They are consulted only when an
                // existing process is reused, so a new process always gets newly inserted shapes.
                var tableProxiesById = tableFacetView.DataSource.GetRootProxies(tableToken, processProxy, null).ToLookup(r => String.Format("{0}", r.GetAttributeValue("AT_ID")));
                var coronaInfos = new Dictionary<string, Tuple<FacetView, IFacetViewDataSource, ContextToken, ElementType, Dictionary<string, ProxyBase>>>();
                // Only Shape and Corona objects are handled here. File, Diagram and the other
                // kinds pass through the switch without effect.
                foreach (var o in objects)
                {
                    switch (o.Type)
                    {
                        case ObjectKind.Shape:
                            {
                                var shapeReposKey = o.Attributes.ContainsKey("AT_ID") ? o.Attributes["AT_ID"].Replace(Environment.NewLine, " ").Trim() : null;
                                // A shape is reused when the process was reused and its normalised
                                // AT_ID matches a row. Otherwise it is inserted under the process
                                // with its display type and AT_NAME.
                                var shapeProxy = useExistingProcess && !string.IsNullOrEmpty(shapeReposKey) && tableProxiesById.Contains(shapeReposKey) ? tableProxiesById[shapeReposKey].First() : tableFacetView.DataSource.Insert(token, processProxy, o.DisplayType, o.Attributes["AT_NAME"]);
                                yield return shapeProxy.PrimaryEntity;
                                SetProxyAttributes(shapeProxy, importCulture, o, files);
                                readingObjectMapping.Add(o, shapeProxy);
                                break;
                            }
                        case ObjectKind.Corona:
                            {
                                // Corona items are looked up among all root proxies of their item
                                // type, not only those under the process. A matching AT_ID is
                                // therefore reused even when the process is new.
                                var infos = GetCoronaInfos(token, releaseBehaviour, o.ItemType, coronaInfos);
                                var ds = infos.Item2;
                                var ct = infos.Item3;
                                var pt = infos.Item4;
                                var proxies = infos.Item5;
                                var repoKey = o.Attributes.ContainsKey("AT_ID") ? o.Attributes["AT_ID"].Replace(Environment.NewLine, " ").Trim() : null;

                                var shapeProxy = !string.IsNullOrEmpty(repoKey) && proxies.ContainsKey(repoKey) ? proxies[repoKey] : ds.Insert(ct, null, pt.Name, o.Attributes["AT_NAME"]);

                                if (!string.IsNullOrEmpty(repoKey))
                                {
                                    // The cache is updated, so a later corona object with the same
                                    // AT_ID in this file reuses this proxy instead of inserting
                                    // another one.
                                    proxies[repoKey] = shapeProxy;
                                }

                                yield return shapeProxy.PrimaryEntity;

                                // When there is no version entity, coronaVersion is the same proxy
                                // and its attributes are simply set twice.
                                var cv = releaseBehaviour.GetVersionEntity((shapeProxy.PrimaryEntity), token.Role, token.User);
                                var coronaVersion = cv == null ? shapeProxy : ProxyBase.Get(token.Context, cv);
                                yield return coronaVersion.PrimaryEntity;

                                SetProxyAttributes(shapeProxy, importCulture, o, files);
                                SetProxyAttributes(coronaVersion, importCulture, o, files);
                                // The mapping stores the corona's main proxy, not its version.
                                readingObjectMapping.Add(o, shapeProxy);
                                break;
                            }
                    }
                }

                // The diagram mapped from the process version; shapes and connections below are
                // placed on it or on its association diagram.
                var diagram = processProxy.GetMappedDiagram();

                // Second pass: connections. Every target has to be one of the mapped objects,
                // meaning the diagram, a shape or a corona, because others have no entry in
                // readingObjectMapping.
                foreach (var item in readingObjectMapping)
                {
                    var usedDiagram = diagram;
                    var source = item.Key;
                    var sourceProxy = item.Value;
                    var sourceItem = sourceProxy.GetMappedItem();

                    // When the process itself is the source, it is represented by the centre shape
                    // of the association diagram. If no such diagram can be got or created, its
                    // connections are skipped.
                    if (sourceProxy == processProxy)
                    {
                        if (!diagram.TryGetOrCreateAssociationDiagram(out usedDiagram))
                        {
                            continue;
                        }
                        sourceItem = usedDiagram.GetCenterShape().Item;
                    }

                    // Items whose release-cycle type has a container type are connected through
                    // their element container instead.
                    if (releaseBehaviour.GetReleaseCycleElementType((IEntity)sourceItem)?.HasElementContainerType ?? false)
                    {
                        sourceItem = releaseBehaviour.GetElementContainer((IEntity)sourceItem);
                    }

                    // Corona sources have no shape on the diagram yet; one is created on demand
                    // below. Other sources must already have a shape, because First throws when
                    // there is none.
                    var sourceShape = source.Type == ObjectKind.Corona ? null : usedDiagram.GetShapesOf(sourceItem).First();

                    foreach (var connection in source.ConnectionWith)
                    {
                        var connectionName = connection.Key;
                        foreach (var target in connection.Value)
                        {
                            var innerUsedDiagram = usedDiagram;
                            var targetProxy = readingObjectMapping[target];
                            var targetItem = targetProxy.GetMappedItem();

                            // The process can be a target only on the association diagram and only
                            // from a corona source.
                            if (targetProxy == processProxy)
                            {
                                if (!diagram.TryGetOrCreateAssociationDiagram(out innerUsedDiagram) || source.Type != ObjectKind.Corona)
                                {
                                    continue;
                                }

                                targetItem = innerUsedDiagram.GetCenterShape().Item;
                            }

                            // The process as source connects only to corona targets.
                            if (sourceProxy == processProxy && target.Type != ObjectKind.Corona)
                            {
                                continue;
                            }

                            // The connection type is item 4 of the first CXN definition whose two
                            // reading names equal source and target in either order. When the tag
                            // gave a connection name, the definition key must equal it. For
                            // example, a definition keyed "performs" for Task and Role yields its
                            // item 4 when Task connects to Role under "performs".
                            var cxnType = _config.FirstOrDefault(t =>
                            {
                                if (t.Value.Item1 == ObjectKind.CXN.ToString())
                                {
                                    if ((t.Value.Item2 == source.ReadingName && t.Value.Item3 == target.ReadingName) || (t.Value.Item2 == target.ReadingName && t.Value.Item3 == source.ReadingName))
                                    {
                                        return string.IsNullOrEmpty(connectionName) || connectionName.Equals(t.Key);
                                    }
                                }
                                return false;
                            }).Value?.Item4;

                            if (cxnType == null)
                            {
                                LogWarning(@"No connection type found for " + source.ReadingName + @" and " + target.ReadingName + @" " + (string.IsNullOrEmpty(connectionName) ? string.Empty : connectionName));
                                continue;
                            }

                            // Targets are moved to their element container in the same way as
                            // sources.
                            if (releaseBehaviour.GetReleaseCycleElementType((IEntity)targetItem)?.HasElementContainerType ?? false)
                            {
                                targetItem = releaseBehaviour.GetElementContainer((IEntity)targetItem);
                            }

                            var targetShape = target.Type == ObjectKind.Corona ? null : innerUsedDiagram.GetShapesOf(targetItem).First();
                            var currentSourceShape = sourceShape;

                            // Two coronas have no shape to anchor the connection, so the pair is
                            // skipped.
                            if (currentSourceShape == null && targetShape == null)
                            {
                                continue;
                            }

                            // A shape is not connected to itself.
                            if (currentSourceShape != null && currentSourceShape.Equals(targetShape))
                            {
                                continue;
                            }

                            // A missing source shape is created on the diagram in use, typed by
                            // the object's display type, set up by the method, stored and yielded.
                            if (currentSourceShape == null)
                            {
                                currentSourceShape = storage.CreateTransientShape();
                                currentSourceShape.Type = source.DisplayType;
                                currentSourceShape.Item = sourceItem;
                                currentSourceShape.Diagram = innerUsedDiagram;
                                _method.SetShapeFromShapeType(currentSourceShape);
                                storage.StoreWithDependencies(currentSourceShape);
                                yield return currentSourceShape;
                            }

                            if (targetShape == null)
                            {
                                targetShape = storage.CreateTransientShape();
                                targetShape.Type = target.DisplayType;
                                targetShape.Item = targetItem;
                                targetShape.Diagram = innerUsedDiagram;
                                _method.SetShapeFromShapeType(targetShape);
                                storage.StoreWithDependencies(targetShape);
                                yield return targetShape;
                            }

                            // Connects the two shapes with the connection type whose name equals
                            // cxnType, then stores and yields the connection shape.
                            currentSourceShape.Connect(targetShape, out IShape cxn, i => i.Name == cxnType);
                            storage.StoreWithDependencies(cxn);
                            yield return cxn;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses the given word document.
        /// </summary>
        public void ParseDocument(WordprocessingDocument doc, string filename = "")
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }

            // An empty filename is a valid key, so parsing several documents without names
            // replaces the earlier results under "".
            _currentFileName = filename;
            // Fresh per-file state, so REF and last-object lookups never reach objects read from
            // another document.
            _lastEntities[_currentFileName] = new Dictionary<string, ReadingObject>();
            _readEntities[_currentFileName] = new List<ReadingObject>();
            _mainContext.ParseInputElements(doc.MainDocumentPart.Document.Body.ChildElements.ToList(), doc);
            _currentFileName = null;
        }

        /// <summary>
        /// Parse the given elements.
        /// </summary>
        /// <param name="inputElement">The word element.</param>
        /// <param name="configElement">The configuration element.</param>
        /// <param name="document">The word document.</param>
        public bool ParseElement(OpenXmlElement inputElement, OpenXmlElement configElement, WordprocessingDocument document)
        {
            // Elements without visible text are skipped unless they contain an image, which a
            // READIMAGE tag may need.
            if (String.IsNullOrWhiteSpace(inputElement.InnerText) && !HasImageID(inputElement))
            {
                return false;
            }

            if (inputElement is Paragraph && configElement is Paragraph)
            {
                // For example, the configuration text "Owner: <% Role__AT_NAME %>." gives the
                // pattern "Owner:\ .*?\." (the escape also escapes the space), which the input
                // "Owner: Bob." matches.
                var cText = configElement.InnerText;
                if (!cText.Contains(BEGIN_TAG) || !cText.Contains(END_TAG))
                {
                    return false;
                }
                // Builds "prefix.*?suffix" from the literal text around the tag. The prefix and
                // suffix are escaped, so they match literally.
                var resultString = string.Format(MATCHINGPATTERN,
                    Regex.Escape(cText.Substring(0, cText.IndexOf(BEGIN_TAG, StringComparison.Ordinal))),
                    Regex.Escape(cText.Substring(cText.LastIndexOf(END_TAG, StringComparison.Ordinal) + END_TAG.Length)));
                if (Regex.IsMatch(inputElement.InnerText, resultString))
                {
                    return InterpreteMatching(configElement, inputElement, document);
                }
            }
            else if (inputElement is Table && configElement is Table)
            {
                // Key/value tables: the same row count and equal first columns. Each cell of the
                // second column is then matched against the configuration cell in the same row.
                if ((inputElement as Table).GetRowCount() == (configElement as Table).GetRowCount() && (inputElement as Table).ColEquals(configElement as Table, 0))
                {
                    var cCol = (configElement as Table).GetColumn(1);
                    var iCol = (inputElement as Table).GetColumn(1);
                    var success = true;
                    // Stops at the shorter column.
                    for (var i = 0; i < Math.Min(cCol.Count, iCol.Count); i++)
                    {
                        var input = iCol[i];
                        var config = cCol[i];
                        var cText = config.InnerText;
                        if (!cText.Contains(BEGIN_TAG) || !cText.Contains(END_TAG))
                        {
                            continue;
                        }
                        var resultString = string.Format(MATCHINGPATTERN,
                            Regex.Escape(cText.Substring(0, cText.IndexOf(BEGIN_TAG, StringComparison.Ordinal))),
                            Regex.Escape(cText.Substring(cText.LastIndexOf(END_TAG, StringComparison.Ordinal) + END_TAG.Length)));
                        if (Regex.IsMatch(input.InnerText, resultString))
                        {
                            // The result is the AND of all interpreted cells. Cells that have no
                            // tag, or whose text does not match, are skipped and do not count as
                            // failures.
                            success &= InterpreteMatching(config, input, document);
                        }
                    }
                    return success;
                }
                // Header tables: the same cell count in the first row and equal first rows.
                // Repetition applies only when the first cell of the configuration's last child
                // element reads exactly "<% repeat row %>".
                if ((inputElement as Table).GetCellCount(0) == (configElement as Table).GetCellCount(0) && (inputElement as Table).RowsEquals(configElement as Table, 0))
                {
                    if ((configElement.ChildElements[configElement.ChildElements.Count - 1].ChildElements.FirstOrDefault(e => e is TableCell)).InnerText == "<% repeat row %>")
                    {
                        // The configuration's second row is the template for every input row after
                        // the header.
                        var cRow = configElement.ChildElements.OfType<TableRow>().ElementAt(1);
                        var success = true;
                        var ignoreFirst = true;
                        var cCells = cRow.OfType<TableCell>().ToList();

                        foreach (var iRow in inputElement.ChildElements.OfType<TableRow>())
                        {
                            if (ignoreFirst)
                            {
                                ignoreFirst = false;
                                continue;
                            }
                            var iCells = new List<OpenXmlElement>(iRow.OfType<TableCell>());
                            for (var i = 0; i < Math.Min(iCells.Count, cCells.Count); i++)
                            {
                                var input = iCells[i];
                                var config = cCells[i];
                                var cText = config.InnerText;
                                if (!cText.Contains(BEGIN_TAG) || !cText.Contains(END_TAG))
                                {
                                    continue;
                                }
                                var resultString = string.Format(MATCHINGPATTERN,
                                    Regex.Escape(cText.Substring(0, cText.IndexOf(BEGIN_TAG, StringComparison.Ordinal))),
                                    Regex.Escape(cText.Substring(cText.LastIndexOf(END_TAG, StringComparison.Ordinal) +
                                                    END_TAG.Length)));
                                if (Regex.IsMatch(input.InnerText, resultString))
                                {
                                    success &= InterpreteMatching(config, input, document);
                                }
                            }
                        }
                        return success;
                    }
                }
            }
            // Element pairs of different kinds, and tables matching neither layout, report no
            // match.
            return false;
        }

        /// <summary>
        /// True when the element holds a VML image or a DrawingML picture.
        /// </summary>
        internal bool HasImageID(OpenXmlElement element)
        {
            return GetImageID(element) != null;
        }

        #region logging
        /// <summary>
        /// Each log method forwards to its callback and does nothing when that callback is null.
        /// </summary>
        internal void LogError(string messageTemplate, params object[] propertyValues)
        {
            _logError?.Invoke(messageTemplate, propertyValues);
        }

        internal void LogInformation(string messageTemplate, params object[] propertyValues)
        {
            _logInformation?.Invoke(messageTemplate, propertyValues);
        }

        internal void LogVerbose(string messageTemplate, params object[] propertyValues)
        {
            _logVerbose?.Invoke(messageTemplate, propertyValues);
        }

        internal void LogWarning(string messageTemplate, params object[] propertyValues)
        {
            _logWarning?.Invoke(messageTemplate, propertyValues);
        }
        #endregion

        /// <summary>
        /// Parses a constant expression.
        /// </summary>
        /// <param name="expression"></param>
        internal void ParseConstant(string expression)
        {
            #region
            // SET is handled first. The DEF/REF and CXN forms are then checked separately, and
            // only one of those two runs.
            if (Regex.IsMatch(expression, SETPATTERN))
            {
                var groups = Regex.Match(expression, SETPATTERN).Groups;
                var value = string.Empty;
                // The source value is taken in this order: a variable, an attribute of the last
                // object with that name, or a quoted constant. An unknown variable, object or
                // attribute throws InvalidOperationException.
                if (groups[SOURCEVAR].Success)
                {
                    var sourceVar = groups[SOURCEVAR].Value;
                    if (_variables.ContainsKey(sourceVar))
                    {
                        value = _variables[sourceVar];
                    }
                    else
                    {
                        throw new InvalidOperationException(String.Format("A variable with the name \"{0}\" had not been defined. The expression \"{1}\" cannot be interpreted.", sourceVar, expression));
                    }
                }
                else if (groups[SOURCENAME].Success && groups[SOURCEATTRIBUTE].Success)
                {
                    var sourceName = groups[SOURCENAME].Value;
                    var sourceAttribute = groups[SOURCEATTRIBUTE].Value;
                    if (_lastEntities[_currentFileName].ContainsKey(sourceName))
                    {
                        if (_lastEntities[_currentFileName][sourceName].Attributes.ContainsKey(sourceAttribute))
                        {
                            value = _lastEntities[_currentFileName][sourceName].Attributes[sourceAttribute];
                        }
                        else
                        {
                            throw new InvalidOperationException(String.Format("The attribute \"{0}\" is not set. The expression \"{1}\" cannot be interpreted.", sourceAttribute, expression));
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException(String.Format("No object of type \"{0}\" available. The expression \"{1}\" cannot be interpreted.", sourceName, expression));
                    }
                }
                else if (groups[CONST].Success)
                {
                    value = groups[CONST].Value;
                }

                if (groups[SET].Success)
                {
                    if (groups[TARGETNAME].Success && groups[TARGETATTRIBUTE].Success)
                    {
                        var targetName = groups[TARGETNAME].Value;
                        var targetAttribute = groups[TARGETATTRIBUTE].Value;
                        if (_lastEntities[_currentFileName].ContainsKey(targetName))
                        {
                            var target = _lastEntities[_currentFileName][targetName];
                            // With APP on an object attribute, a missing attribute is simply set.
                            // Otherwise the delimiter joins old and new, as in "a" with APP("; ")
                            // and "b" giving "a; b"; without a delimiter they are joined by two
                            // line breaks.
                            if (groups[APP].Success)
                            {
                                if (!target.Attributes.ContainsKey(targetAttribute))
                                {
                                    target.Attributes[targetAttribute] = value;
                                }
                                else if (groups[APPDELIM].Success)
                                {
                                    target.Attributes[targetAttribute] = target.Attributes[targetAttribute] + groups[APPDELIM].Value.Replace(@"\r", "\r").Replace(@"\n", "\n") + value;
                                }
                                else
                                {
                                    target.Attributes[targetAttribute] = target.Attributes[targetAttribute] + Environment.NewLine + Environment.NewLine + value;
                                }
                            }
                            else
                            {
                                // Without APP the attribute is overwritten.
                                _lastEntities[_currentFileName][targetName].Attributes[targetAttribute] = value;
                            }
                        }
                        else
                        {
                            // The target object has to have been read earlier in this file.
                            throw new InvalidOperationException(String.Format("No object of type \"{0}\" available. The expression \"{1}\" cannot be interpreted.", targetName, expression));
                        }
                    }
                    else if (groups[TARGETVAR].Success)
                    {
                        var targetVar = groups[TARGETVAR].Value;
                        if (_variables.ContainsKey(targetVar))
                        {
                            // For variables, APP appends only when the current value is non-empty;
                            // otherwise the value is replaced.
                            if (groups[APP].Success && !string.IsNullOrEmpty(_variables[targetVar]))
                            {
                                if (groups[APPDELIM].Success)
                                {
                                    _variables[targetVar] = _variables[targetVar] + groups[APPDELIM].Value.Replace(@"\r", "\r").Replace(@"\n", "\n") + value;
                                }
                                else
                                {
                                    _variables[targetVar] = _variables[targetVar] + Environment.NewLine + Environment.NewLine + value;
                                }
                            }
                            else
                            {
                                _variables[targetVar] = value;
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException(String.Format("A variable with the name \"{0}\" had not been defined. The expression \"{1}\" cannot be interpreted.", targetVar, expression));
                        }
                    }
                }
            }
            #endregion

            if (Regex.IsMatch(expression, DEFREFPATTERN))
            {
                var groups = Regex.Match(expression, DEFREFPATTERN).Groups;
                var value = string.Empty;
                if (groups[SOURCEVAR].Success)
                {
                    var sourceVar = groups[SOURCEVAR].Value;
                    if (_variables.ContainsKey(sourceVar))
                    {
                        value = _variables[sourceVar];
                    }
                    else
                    {
                        throw new InvalidOperationException(String.Format("A variable with the name \"{0}\" had not been defined. The expression \"{1}\" cannot be interpreted.", sourceVar, expression));
                    }
                }
                else if (groups[SOURCENAME].Success && groups[SOURCEATTRIBUTE].Success)
                {
                    var sourceName = groups[SOURCENAME].Value;
                    var sourceAttribute = groups[SOURCEATTRIBUTE].Value;
                    if (_lastEntities[_currentFileName].ContainsKey(sourceName))
                    {
                        if (_lastEntities[_currentFileName][sourceName].Attributes.ContainsKey(sourceAttribute))
                        {
                            value = _lastEntities[_currentFileName][sourceName].Attributes[sourceAttribute];
                        }
                        else
                        {
                            throw new InvalidOperationException(String.Format("The attribute \"{0}\" is not set. The expression \"{1}\" cannot be interpreted.", sourceAttribute, expression));
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException(String.Format("No object of type \"{0}\" available. The expression \"{1}\" cannot be interpreted.", sourceName, expression));
                    }
                }
                else if (groups[CONST].Success)
                {
                    value = groups[CONST].Value;
                }

                // DEF and REF act only when the source value is not blank and the target is in
                // Name__Attribute form. A blank value leaves everything unchanged.
                if (!String.IsNullOrWhiteSpace(value) && groups[TARGETNAME].Success && groups[TARGETATTRIBUTE].Success)
                {
                    var connName = groups[CXN].Success ? groups[CXN].Value : null;
                    var connType = groups[CXNNAME].Success ? groups[CXNNAME].Value : string.Empty;
                    ReadingObject conn = null;
                    // The CXN object has to have been read earlier in this file; otherwise the
                    // suffix is ignored.
                    if (connName != null && _lastEntities[_currentFileName].ContainsKey(connName))
                    {
                        conn = _lastEntities[_currentFileName][connName];
                    }

                    var targetName = groups[TARGETNAME].Value;
                    var targetAttribute = groups[TARGETATTRIBUTE].Value;
                    var attributes = new[] { new KeyValuePair<string, string>(targetAttribute, value) };

                    // REF reuses a matching earlier object or creates one; DEF always creates a
                    // new one. Either way the result becomes the last object under targetName.
                    if (groups[REF].Success)
                    {
                        ResolveREF(attributes, targetName);
                    }
                    else if (groups[DEF].Success)
                    {
                        ResolveDEF(attributes, targetName);
                    }

                    // The connection is recorded from the CXN object to the resolved target under
                    // the connection name, or under "" when there is none. Nothing is recorded
                    // when both are the same object.
                    if (conn != null && conn != _lastEntities[_currentFileName][targetName])
                    {
                        conn.ConnectionWith.GetOrAdd(connType, x => new List<ReadingObject>()).Add(_lastEntities[_currentFileName][targetName]);
                    }
                }
            }
            else if (Regex.IsMatch(expression, CONNECTPATTERN))
            {
                // Links the last source object to the last target object under the optional name.
                // If either is missing, or both are the same object, nothing happens.
                var groups = Regex.Match(expression, CONNECTPATTERN).Groups;

                ReadingObject source = null;
                ReadingObject target = null;
                var sourceName = string.Empty;
                var targetName = string.Empty;
                var cxnType = groups[CXNNAME].Success ? groups[CXNNAME].Value : string.Empty;
                if (groups[SOURCENAME].Success)
                {
                    sourceName = groups[SOURCENAME].Value;
                    if (_lastEntities[_currentFileName].ContainsKey(sourceName))
                    {
                        source = _lastEntities[_currentFileName][sourceName];
                    }
                }
                if (groups[TARGETNAME].Success)
                {
                    targetName = groups[TARGETNAME].Value;
                    if (_lastEntities[_currentFileName].ContainsKey(targetName))
                    {
                        target = _lastEntities[_currentFileName][targetName];
                    }
                }
                if (source != null && target != null && source != target)
                {
                    source.ConnectionWith.GetOrAdd(cxnType, x => new List<ReadingObject>()).Add(target);
                }
            }
        }

        #endregion
        #endregion

        #region Fields

        #endregion

        #region Private Interface

        #region Properties

        #endregion

        #region Methods

        /// <summary>
        /// Gets formatted string from list of paragraphs.
        /// </summary>
        /// <param name="paragraphs"></param>
        /// <param name="startParagraph"></param>
        /// <param name="endParagraph"></param>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        /// <returns></returns>
        private string GetFormattedInnerText(List<OpenXmlElement> paragraphs, int startParagraph,
            int endParagraph, int startIndex, int endIndex)
        {
            // startIndex and endIndex are offsets inside the start and end paragraphs; a negative
            // endIndex means up to the end. A collapsed or inverted range yields an empty string.
            if (startParagraph == endParagraph && startIndex >= endIndex && endIndex >= 0)
            {
                return string.Empty;
            }
            if (startParagraph > endParagraph)
            {
                return string.Empty;
            }
            var str = new StringBuilder();
            if (startParagraph == endParagraph)
            {
                // only one paragraph is addressed in the config given inner text

                foreach (var r in paragraphs[startParagraph].OfType<Run>())
                {
                    // A run lying wholly before the start moves both offsets into the next run's
                    // coordinates. For example, runs "Hello " and "World" with start 6 and end 9
                    // become 0 and 3 for "World", which then yields "Wor".
                    if (r.InnerText.Length <= startIndex && (r.InnerText.Length < endIndex || endIndex < 0))
                    {
                        // run is written before start
                        startIndex -= r.InnerText.Length;
                        endIndex -= r.InnerText.Length;
                    }
                    else if (r.InnerText.Length < endIndex)
                    {
                        endIndex -= r.InnerText.Length;
                        var props = GetFormatDeclaration(r);
                        str.AppendFormat(FORMATPATTERN, props, r.InnerText.Substring(startIndex));
                        startIndex = 0; // set startindex to 0 because otherwise it would be no valid value for next cycle of loop unless they move to next paragraph
                    }
                    else
                    {
                        // The run contains the end offset, or the range is open-ended. The slice
                        // is taken, and a fixed end stops the loop.
                        var props = GetFormatDeclaration(r);
                        str.AppendFormat(FORMATPATTERN, props, r.InnerText.Substring(startIndex, endIndex >= 0 ? endIndex - startIndex : r.InnerText.Length - startIndex));
                        if (endIndex >= 0)
                        {
                            break;
                        }
                        startIndex = 0;
                    }
                }
            }
            else
            {
                // iterate over paragraphs and add all runs to stringbuilder using correct startIndex and endIndex depending on wether their within startParagraph, endParagraph or none of both

                foreach (var item in paragraphs[startParagraph].OfType<Run>())
                {
                    // first iteration - only use start index to remove not wanted prefixes

                    if (item.InnerText.Length <= startIndex)
                    {
                        // all text of this run is before the startindex
                        startIndex -= item.InnerText.Length;
                    }
                    else
                    {

                        // found the first part of text that is of interest in configuration
                        var props = GetFormatDeclaration(item);
                        foreach (var re in item)
                        {
                            // Within the first run, children lying before the offset are skipped
                            // piece by piece.
                            if (re.InnerText.Length <= startIndex)
                            {
                                startIndex -= re.InnerText.Length;
                            }
                            else
                            {
                                if (re is Text)
                                {
                                    str.AppendFormat(FORMATPATTERN, props, re.InnerText.Substring(startIndex));
                                }
                                if (re is Break)
                                {
                                    str.AppendLine();
                                    str.AppendLine();
                                }
                            }
                        }
                        startIndex = 0;
                    }
                }
                str.AppendLine();
                str.AppendLine();

                // Paragraphs strictly between the start and end paragraphs are copied whole.
                for (var i = startParagraph + 1; i < endParagraph; i++)
                {
                    foreach (var item in paragraphs[i].OfType<Run>())
                    {
                        // second iteration - add every child element of every run that has neither startIndex nor endIndex in it
                        var props = GetFormatDeclaration(item);
                        foreach (var re in item)
                        {
                            if (re is Text)
                            {
                                str.AppendFormat(FORMATPATTERN, props, re.InnerText);
                            }
                            if (re is Break)
                            {
                                str.AppendLine();
                                str.AppendLine();
                            }
                        }
                    }
                    str.AppendLine();
                    str.AppendLine();
                }


                foreach (var item in paragraphs[endParagraph].OfType<Run>())
                {
                    // A run ending before the end offset, or any run when there is no positive end
                    // offset, is copied whole and the offset is moved past it.
                    if (item.InnerText.Length < endIndex || endIndex <= 0)
                    {
                        // endindex is not within this run
                        var props = GetFormatDeclaration(item);
                        foreach (var re in item)
                        {
                            if (re is Text)
                            {
                                str.AppendFormat(FORMATPATTERN, props, re.InnerText);
                            }
                            if (re is Break)
                            {
                                str.AppendLine();
                                str.AppendLine();
                            }
                        }
                        endIndex -= item.InnerText.Length;
                    }
                    else
                    {
                        // found the last part of text that is of interest in configuration
                        var props = GetFormatDeclaration(item);
                        // Children before the end offset are copied whole; the child that reaches
                        // it is cut at the remaining offset.
                        foreach (var re in item)
                        {
                            if (re.InnerText.Length < endIndex)
                            {
                                // text is not with endindex
                                if (re is Text)
                                {
                                    str.AppendFormat(FORMATPATTERN, props, re.InnerText);
                                }

                                if (re is Break)
                                {
                                    str.AppendLine();
                                    str.AppendLine();
                                }

                                endIndex -= re.InnerText.Length;
                            }
                            else
                            {
                                if (re is Text)
                                {
                                    str.AppendFormat(FORMATPATTERN, props, re.InnerText.Substring(0,
                                        endIndex >= 0 ? endIndex : item.InnerText.Length));
                                }
                                if (re is Break)
                                {
                                    str.AppendLine();
                                    str.AppendLine();
                                }
                            }
                        }

                        // Runs after the one holding the end offset are left out.
                        break;
                    }
                }
            }

            return str.ToString();
        }

        /// <summary>
        /// The emphasis marker that FORMATPATTERN puts on both sides of a run's text: "**" for bold,
        /// "*" for italic, "***" for both, nothing for plain text.
        /// </summary>
        private static string GetFormatDeclaration(Run run)
        {
            var properties = run.RunProperties;
            // A bold element without a value counts as bold, and an explicit false value turns it
            // off; italic works the same way.
            var bold = properties?.Bold != null && (properties.Bold.Val == null || properties.Bold.Val.Value);
            var italic = properties?.Italic != null && (properties.Italic.Val == null || properties.Italic.Val.Value);
            // With both set, the result is "**" + "*" = "***".
            return (bold ? "**" : string.Empty) + (italic ? "*" : string.Empty);
        }

        /// <summary>
        /// Gets a formatted string in a leopard like format.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        /// <returns></returns>
        private string GetFormattedString(OpenXmlElement element, int startIndex = 0, int endIndex = -1)
        {
            // Paragraphs are sliced as plain text without emphasis markers. A positive endIndex is
            // an exclusive end; otherwise the slice runs to the end. For example, "Owner: Bob."
            // from 7 to 10 gives "Bob".
            if (element is Paragraph || element.ChildElements.OfType<Paragraph>() == null)
            {
                return element.InnerText.Substring(startIndex, endIndex > 0 ? endIndex - startIndex : element.InnerText.Length - startIndex);
            }
            try
            {
                var paragraphs = new List<OpenXmlElement>(element.ChildElements.OfType<Paragraph>());

                var startParagraph = 0;
                // Converts the flat start offset into a paragraph and a local offset. For example,
                // paragraphs "abc" and "defg" with start 5 give paragraph 1, offset 2.
                for (; startParagraph < paragraphs.Count; startParagraph++)
                {
                    // get the paragraph which contains the start index

                    if (startIndex - paragraphs[startParagraph].InnerText.Length < 0)
                    {
                        break;
                    }
                    startIndex -= paragraphs[startParagraph].InnerText.Length;
                }

                // Without an end offset, the last paragraph is used and -1 is passed on to mean
                // its end.
                var endParagraph = paragraphs.Count - 1;

                if (endIndex >= 0)
                {
                    endParagraph = 0;
                    for (; endParagraph < paragraphs.Count; endParagraph++)
                    {
                        // get the paragraphs which contains the end index

                        if (endIndex - paragraphs[endParagraph].InnerText.Length < 0)
                        {
                            break;
                        }
                        endIndex -= paragraphs[endParagraph].InnerText.Length;
                    }
                }

                return GetFormattedInnerText(paragraphs, startParagraph, endParagraph, startIndex, endIndex);
            }
            catch
            {
                // Any failure while slicing reads as an empty string. For object attributes
                // InterpreteMatching then ignores the value.
                return string.Empty;
            }
        }

        private string GetImageID(OpenXmlElement element)
        {
            // VML image data is checked before a DrawingML picture. The first one found supplies
            // the relationship id that points at the image part.
            StringValue id = element.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().FirstOrDefault()?.RelationshipId;
            if (id == null)
            {
                id = element.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().FirstOrDefault()?.Embed;
            }
            return id;
        }

        /// <summary>
        /// Interprets the configuration matching for the concrete element.
        /// </summary>
        /// <param name="configElement">The configuration element.</param>
        /// <param name="inputElement">The input element.</param>
        /// <param name="document">The word document.</param>
        private bool InterpreteMatching(OpenXmlElement configElement, OpenXmlElement inputElement, WordprocessingDocument document)
        {
            // The tag's offset in the configuration text is also used as the start offset in the
            // input, so the literal text before the tag has to be the same length in both. For
            // example, "Owner: " means reading starts at index 7.
            var indexOfBegTag = configElement.InnerText.IndexOf(BEGIN_TAG, StringComparison.Ordinal);
            if (indexOfBegTag < 0)
            {
                return true;
            }
            // Only the first tag is interpreted, from "<% " up to the first " %>" after it.
            var Txt = configElement.InnerText.Substring(indexOfBegTag);
            Txt = Txt.Substring(0, Txt.IndexOf(END_TAG, StringComparison.Ordinal) + END_TAG.Length);
            // The tag is tried as REGEX first, then as a read tag, then as READIMAGE. Any other
            // non-empty tag text throws InvalidOperationException with the resource message.
            if (Regex.IsMatch(Txt, REGEXPATTERN))
            {
                var groups = Regex.Match(Txt, REGEXPATTERN).Groups;

                var pattern = groups[REGEX].Value;
                // The user pattern runs on the input from the tag offset onwards, and every match
                // is handed to ParseRegexMatch. If it does not match, the method ends at the final
                // return false.
                if (Regex.IsMatch(inputElement.InnerText.Substring(indexOfBegTag), pattern))
                {
                    var x = new Regex(pattern);
                    var results = x.Matches(inputElement.InnerText.Substring(indexOfBegTag));
                    foreach (Match m in results)
                    {
                        ParseRegexMatch(groups, x.GetGroupNames(), m);
                    }
                    return true;
                }
            }
            else if (Regex.IsMatch(Txt, READPATTERN))
            {
                var groups = Regex.Match(Txt, READPATTERN).Groups;
                // The end is the input length minus the length of the configuration text after the
                // tag. With "Owner: <% Role__AT_NAME %>." and "Owner: Bob." that is 11 - 1 = 10,
                // giving "Bob". With nothing after the tag the end becomes -1, meaning to the end.
                var endIndex = inputElement.InnerText.Length - (configElement.InnerText.Length - indexOfBegTag - Txt.Length);
                if (endIndex == inputElement.InnerText.Length)
                {
                    endIndex = -1;
                }
                var str = GetFormattedString(inputElement, indexOfBegTag, endIndex);
                // Blank values never create or change an object.
                if (groups[NAME].Success && !String.IsNullOrWhiteSpace(str))
                {
                    var name = groups[NAME].Value;
                    var attribute = groups[ATTRIBUTE].Value;
                    var connName = groups[CXN].Success ? groups[CXN].Value : null;
                    var connType = groups[CXNNAME].Success ? groups[CXNNAME].Value : string.Empty;
                    ReadingObject conn = null;
                    if (connName != null && _lastEntities[_currentFileName].ContainsKey(connName))
                    {
                        conn = _lastEntities[_currentFileName][connName];
                    }
                    if (groups[REF].Success)
                    {
                        ResolveREF(new[] { new KeyValuePair<string, string>(attribute, str) }, name);
                    }
                    else if (groups[DEF].Success)
                    {
                        ResolveDEF(new[] { new KeyValuePair<string, string>(attribute, str) }, name);
                    }
                    else
                    {
                        ReadingObject target = null;
                        if (_lastEntities[_currentFileName].ContainsKey(name))
                        {
                            target = _lastEntities[_currentFileName][name];
                        }
                        if (target == null)
                        {
                            // A new object is created when none has been read yet. Its name must
                            // be defined in _config, otherwise the dictionary lookup throws; the
                            // FAD comes from the entry that item 4 names.
                            target = new ReadingObject
                            {
                                Type = (ObjectKind)Enum.Parse(typeof(ObjectKind), _config[name].Item1),
                                DisplayType = _config[name].Item2,
                                ItemType = _config[name].Item3,
                                ReadingName = name
                            };
                            if (!String.IsNullOrEmpty(_config[name].Item4))
                            {
                                target.FAD = _config[_config[name].Item4];
                            }
                            _lastEntities[_currentFileName][name] = target;
                            _readEntities[_currentFileName].Add(target);
                        }
                        // APP appends only to an existing attribute, using the same delimiter
                        // rules as SET.
                        if (groups[APP].Success && target.Attributes.ContainsKey(attribute))
                        {
                            if (groups[APPDELIM].Success)
                            {
                                target.Attributes[attribute] = target.Attributes[attribute] + groups[APPDELIM].Value.Replace(@"\r", "\r").Replace(@"\n", "\n") + str;
                            }
                            else
                            {
                                target.Attributes[attribute] = target.Attributes[attribute] + Environment.NewLine + Environment.NewLine + str;
                            }
                        }
                        else
                        {
                            target.Attributes[attribute] = str;
                        }
                    }
                    // The optional CXN suffix links the earlier CXN object to the object just
                    // read.
                    if (conn != null && conn != _lastEntities[_currentFileName][name])
                    {
                        conn.ConnectionWith.GetOrAdd(connType, x => new List<ReadingObject>()).Add(_lastEntities[_currentFileName][name]);
                    }
                }
                else if (groups[VARNAME].Success)
                {
                    var varname = groups[VARNAME].Value;
                    if (_variables.ContainsKey(varname))
                    {
                        // Variables append only when they are non-empty; otherwise the read text
                        // replaces the value.
                        if (groups[APP].Success && !string.IsNullOrEmpty(_variables[varname]))
                        {
                            if (groups[APPDELIM].Success)
                            {
                                _variables[varname] = _variables[varname] + groups[APPDELIM].Value.Replace(@"\r", "\r").Replace(@"\n", "\n") + str;
                            }
                            else
                            {
                                _variables[varname] = _variables[varname] + Environment.NewLine + Environment.NewLine + str;
                            }
                        }
                        else
                        {
                            _variables[varname] = str;
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException(String.Format("A variable with the name \"{0}\" had not been defined.", varname));
                    }
                }
                return true;
            }
            else if (Regex.IsMatch(Txt, READIMAGEPATTERN))
            {
                // READIMAGE needs an image in the input element; without one it reports no match.
                var id = GetImageID(inputElement);
                if (id == null)
                {
                    return false;
                }

                // The relationship id is resolved to the image part of the main document part.
                var imagePart = document.MainDocumentPart.GetPartById(id) as ImagePart;
                using (var stream = imagePart.GetStream())
                {
                    // Reads until the buffer is full or the stream ends.
                    var bytes = new byte[stream.Length];
                    var total = 0;
                    int read;
                    while (total < bytes.Length && (read = stream.Read(bytes, total, bytes.Length - total)) > 0)
                    {
                        total += read;
                    }

                    // The file object's reading name is the relationship id. CreateEntities keys
                    // its files by it, and FILEGUID lists refer to it.
                    var fileObject = new ReadingObject
                    {
                        Type = ObjectKind.File,
                        ReadingName = id
                    };

                    SetFileBytesAfterConvertingIfNecessary(fileObject, imagePart.ContentType, bytes, Path.GetFileName(imagePart.Uri.OriginalString));

                    // The file object goes into the read list but not into _lastEntities.
                    _readEntities[_currentFileName].Add(fileObject);

                    var groups = Regex.Match(Txt, READIMAGEPATTERN).Groups;
                    if (groups[NAME].Success)
                    {
                        var name = groups[NAME].Value;
                        var attribute = groups[ATTRIBUTE].Value;

                        // The target object has to have been read earlier in this file, because
                        // the indexer throws otherwise.
                        var target = _lastEntities[_currentFileName][name];

                        if (target.Attributes.ContainsKey(attribute))
                        {
                            // For example, a first image rId5 gives marker<>rId5, and a second
                            // image rId6 extends that to marker<>rId5<>rId6.
                            target.Attributes[attribute] = target.Attributes[attribute] + "<>" + id;
                        }
                        else
                        {
                            target.Attributes[attribute] = FILEGUID + "<>" + id;
                        }
                    }
                    else if (groups[VARNAME].Success)
                    {
                        var varname = groups[VARNAME].Value;

                        // The variable has to exist, because the indexer throws otherwise. An
                        // empty value starts a new marker list.
                        if (!string.IsNullOrEmpty(_variables[varname]))
                        {
                            _variables[varname] = _variables[varname] + "<>" + id;
                        }
                        else
                        {
                            _variables[varname] = FILEGUID + "<>" + id;
                        }
                    }
                }
            }
            else if (!String.IsNullOrEmpty(Txt))
            {
                throw new InvalidOperationException(string.Format(Resources.Warning_ConfigurationExpression, Txt));
            }
            return false;
        }

        /// <summary>
        /// Gets the REGEX tag's groups (for REF, DEF, APP and CXN), the group names of the user
        /// pattern, and one match of that pattern.
        /// </summary>
        private void ParseRegexMatch(GroupCollection groups, string[] groupNames, Match match)
        {
            var matchGroups = match.Groups;

            var objects = new Dictionary<string, Dictionary<string, string>>();
            var cs = new Dictionary<string, Tuple<string, string>>();
            foreach (var groupName in groupNames)
            {
                // Only successful groups whose name fits REGEXGROUPNAMEPATTERN are used. Names
                // containing any digit are skipped, which also excludes numbered groups such as
                // "0".
                if (matchGroups[groupName].Success && Regex.IsMatch(groupName, REGEXGROUPNAMEPATTERN) && !Regex.IsMatch(groupName, "[0-9]+"))
                {
                    var nameGroups = Regex.Match(groupName, REGEXGROUPNAMEPATTERN).Groups;
                    var str = matchGroups[groupName].Value.Trim();
                    // Values for the same object are collected first, so all attributes read in
                    // one match are applied together below.
                    if (nameGroups[NAME].Success)
                    {
                        var name = nameGroups[NAME].Value;
                        if (!objects.ContainsKey(name))
                        {
                            objects.Add(name, new Dictionary<string, string>());
                        }
                        var attribute = nameGroups[ATTRIBUTE].Value;
                        objects[name].Add(attribute, str);
                        if (nameGroups[CXN].Success)
                        {
                            // A CXN suffix in the group name is remembered for each object and
                            // linked after every object has been resolved.
                            cs[name] = Tuple.Create(nameGroups[CXN].Value, nameGroups[CXNNAME].Success ? nameGroups[CXNNAME].Value : string.Empty);
                        }
                    }
                    else if (nameGroups[VARNAME].Success)
                    {
                        var varname = nameGroups[VARNAME].Value;
                        if (_variables.ContainsKey(varname))
                        {
                            // Variables are set directly; APP does not apply to them here.
                            _variables[varname] = str;
                        }
                        else
                        {
                            throw new InvalidOperationException(String.Format("A variable with the name \"{0}\" had not been defined.", varname));
                        }
                    }
                }
            }
            // The tag-level CXN object links to each object of this match in the loop below.
            var connName = groups[CXN].Success ? groups[CXN].Value : null;
            var connType = groups[CXNNAME].Success ? groups[CXNNAME].Value : string.Empty;
            ReadingObject conn = null;
            if (connName != null && _lastEntities[_currentFileName].ContainsKey(connName))
            {
                conn = _lastEntities[_currentFileName][connName];
            }
            foreach (var o in objects)
            {
                var name = o.Key;
                if (groups[REF].Success)
                {
                    ResolveREF(o.Value, name);
                }
                else if (groups[DEF].Success)
                {
                    ResolveDEF(o.Value, name);
                }
                else
                {
                    ReadingObject target = null;
                    if (_lastEntities[_currentFileName].ContainsKey(name))
                    {
                        target = _lastEntities[_currentFileName][name];
                    }
                    if (target == null)
                    {
                        target = new ReadingObject
                        {
                            Type = (ObjectKind)Enum.Parse(typeof(ObjectKind), _config[name].Item1),
                            DisplayType = _config[name].Item2,
                            ItemType = _config[name].Item3,
                            ReadingName = name
                        };
                        if (!String.IsNullOrEmpty(_config[name].Item4))
                        {
                            target.FAD = _config[_config[name].Item4];
                        }
                        _lastEntities[_currentFileName][name] = target;
                        _readEntities[_currentFileName].Add(target);
                    }
                    foreach (var attributePair in o.Value)
                    {
                        // Here APP always joins with two line breaks; the quoted delimiter is not
                        // used in this path.
                        if (groups[APP].Success && target.Attributes.ContainsKey(attributePair.Key))
                        {
                            target.Attributes[attributePair.Key] = target.Attributes[attributePair.Key] + Environment.NewLine + Environment.NewLine + attributePair.Value;
                        }
                        else
                        {
                            target.Attributes[attributePair.Key] = attributePair.Value;
                        }
                    }
                }
                if (conn != null && conn != _lastEntities[_currentFileName][name])
                {
                    conn.ConnectionWith.GetOrAdd(connType, x => new List<ReadingObject>()).Add(_lastEntities[_currentFileName][name]);
                }
            }
            // Group-name suffixes record a connection from the object to the named CXN object
            // under the given name. The object has to exist by now, otherwise a plain Exception is
            // thrown.
            foreach (var c in cs)
            {
                var name = c.Key;
                var tConnName = c.Value.Item1;
                var tConnType = c.Value.Item2;
                ReadingObject target = null;
                if (_lastEntities[_currentFileName].ContainsKey(name))
                {
                    target = _lastEntities[_currentFileName][name];
                }
                if (target == null)
                {
                    throw new Exception();
                }
                if (tConnName != null && _lastEntities[_currentFileName].ContainsKey(tConnName))
                {
                    target.ConnectionWith.GetOrAdd(tConnType, x => new List<ReadingObject>()).Add(_lastEntities[_currentFileName][tConnName]);
                }
            }
        }

        /// <summary>
        /// Defines a new object.
        /// </summary>
        /// <param name="attributes">The attributes and values.</param>
        /// <param name="name">The name.</param>
        private void ResolveDEF(IEnumerable<KeyValuePair<string, string>> attributes, string name)
        {
            // Only names defined in _config can be defined; others throw
            // InvalidOperationException.
            if (!_config.ContainsKey(name))
            {
                throw new InvalidOperationException(String.Format("{0} was not defined in the configuration document.", name));
            }

            // Always a new object, even when one with the same attributes exists. It takes the
            // next z-index and becomes the last object under its name.
            var target = new ReadingObject
            {
                Type = (ObjectKind)Enum.Parse(typeof(ObjectKind), _config[name].Item1),
                DisplayType = _config[name].Item2,
                ItemType = _config[name].Item3,
                ReadingName = name,
                ShapeZIndex = _nextShapeZIndex++
            };
            if (!String.IsNullOrEmpty(_config[name].Item4))
            {
                target.FAD = _config[_config[name].Item4];
            }
            _lastEntities[_currentFileName][name] = target;
            _readEntities[_currentFileName].Add(target);
            foreach (var attribute in attributes)
            {
                target.Attributes[attribute.Key] = attribute.Value;
            }
        }

        /// <summary>
        /// Resolves an object by its name and attribute values.
        /// </summary>
        /// <param name="attributes">The attributes and values.</param>
        /// <param name="name">The name.</param>
        private void ResolveREF(IEnumerable<KeyValuePair<string, string>> attributes, string name)
        {
            // Finds the first earlier object of this name whose attributes all equal the given
            // values exactly. For example, REF with AT_NAME "Bob" returns an earlier Role whose
            // AT_NAME is "Bob".
            var objects = _readEntities[_currentFileName].Where(x => x.ReadingName == name);
            foreach (var attribute in attributes)
            {
                objects = objects.Where(x => x.Attributes.ContainsKey(attribute.Key) && x.Attributes[attribute.Key] == attribute.Value);
            }
            _lastEntities[_currentFileName][name] = objects.FirstOrDefault();
            // When nothing matches, a new object is created from _config without a z-index and
            // given the attributes.
            if (_lastEntities[_currentFileName][name] == null)
            {
                var target = new ReadingObject
                {
                    Type = (ObjectKind)Enum.Parse(typeof(ObjectKind), _config[name].Item1),
                    DisplayType = _config[name].Item2,
                    ItemType = _config[name].Item3,
                    ReadingName = name
                };
                if (!String.IsNullOrEmpty(_config[name].Item4))
                {
                    target.FAD = _config[_config[name].Item4];
                }
                _lastEntities[_currentFileName][name] = target;
                _readEntities[_currentFileName].Add(target);
                foreach (var attribute in attributes)
                {
                    target.Attributes[attribute.Key] = attribute.Value;
                }
            }
        }

        /// <summary>
        /// Writes every attribute of the reading object to the proxy's secondary entities and then
        /// to its primary entity. An attribute that fails is logged at verbose level and skipped,
        /// so one bad value does not stop the others.
        /// </summary>
        private void SetProxyAttributes(ProxyBase proxy, CultureInfo importCulture, ReadingObject readingObject, Dictionary<string, IFile> files)
        {
            foreach (var entity in proxy.SecondaryEntities.Append(proxy.PrimaryEntity))
            {
                foreach (var attribute in readingObject.Attributes)
                {
                    // Invariant culture is used unless the method knows the attribute type and
                    // that type is not invariant, in which case the import culture applies.
                    var culture = _method.TryGetAttributeType(attribute.Key, out IAttributeType attributeType) ? (attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : importCulture) : CultureInfo.InvariantCulture;
                    var v = attribute.Value.Trim();
                    try
                    {
                        if (v.StartsWith(FILEGUID, StringComparison.Ordinal))
                        {
                            var linksValue = new LinksValue();
                            // Takes the text after each "<>" up to the next "<". For example,
                            // marker<>rId5<>rId6 yields rId5 and rId6, each of which has to be in
                            // files.
                            var regex = new Regex(@"\<\>(?<id>[^\<]+)");

                            foreach (Match m in regex.Matches(v))
                            {
                                if (m.Groups["id"].Success)
                                {
                                    if (!String.IsNullOrEmpty(m.Groups["id"].Value))
                                    {
                                        var fileKey = m.Groups["id"].Value;
                                        var file = files[fileKey];
                                        // Each link records the id, the stored file's origin key
                                        // and its MIME type, under the kind "Storage".
                                        linksValue.AddLink("Storage", fileKey, file.OriginKey, file.MimeType);
                                    }
                                }
                            }
                            entity.SetAttributeValue(attribute.Key, culture, linksValue);
                        }
                        else
                        {
                            entity.SetAttributeValue(attribute.Key, culture, v);
                        }

                    }
                    catch (Exception ex)
                    {
                        LogVerbose(@"Attribute " + attribute.Key + @" could not be set for proxy " + proxy.Name + @": " + ex.Message);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// The names serve both as the alternatives in CONFIGPATTERN and as the values parsed from
        /// _config item 1. File is also the attribute key under which image bytes are stored.
        /// </summary>
        internal enum ObjectKind
        {
            Diagram,

            Shape,

            Corona,

            FAD,

            CXN,

            Variable,

            File
        } ;
        #endregion
    }
    // ReSharper restore InconsistentNaming
}
