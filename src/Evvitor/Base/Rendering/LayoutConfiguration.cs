/*
 * Turns an XML layout document into two optional parsed sections and exposes lookups that the
 * layouter calls through replaceable delegates. A constructor passes XML text to InitValues, which
 * moves a reader to the root element and walks its direct children. A processFlow child becomes a
 * ProcessFlowConfig and a corona child becomes a CoronaConfig; each consumes its own subtree from
 * the shared reader, so the walk resumes at the next sibling. The instance lookups return 0 (and
 * no structure object) when a section was never read, and forward to the section otherwise. The
 * two static properties read the text of embedded XML resources once and then return the cached
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// Layout settings read from an XML document whose root holds processFlow and corona elements.
    /// Either section is null if the document lacks it.
    /// </summary>
    public class LayoutConfiguration
    {
        #region Constants

        /// <summary>
        /// Attribute names below are passed to GetAttribute, which matches them exactly, so "Index"
        /// would not be found for "index" and the setting would take its default.
        /// </summary>
        private const string AttributeArisConnectionType        = "arisConnectionType";
        private const string AttributeArisSymbolType            = "arisSymbolType";
        private const string AttributeCoronaCenterHeight        = "coronaCenterHeight";
        private const string AttributeCoronaCenterWidth         = "coronaCenterWidth";
        private const string AttributeCoronaLayoutClass         = "coronaLayoutClass";
        private const string AttributeCoronaMinHorzDist         = "coronaMinHorzDist";
        private const string AttributeCoronaMinVertDist         = "coronaMinVertDist";
        private const string AttributeCxnPathMinOrthoDist       = "cxnPathMinOrthoDist";
        private const string AttributeEdgeSeperationSpace       = "edgeSeperationSpace";
        private const string AttributeFlowLaneSpacing           = "flowLaneSpacing";
        private const string AttributeHorizontalCompressionLevels = "horizontalCompressionLevels";
        private const string AttributeId                        = "id";
        private const string AttributeIndex                     = "index";
        private const string AttributeLeftHalfOrientationBottom = "leftHalfOrientationBottom";
        private const string AttributeLeftHalfOrientationTop    = "leftHalfOrientationTop";
        private const string AttributeMaximumCompression        = "maximumCompression";
        private const string AttributeMaxObjectsInCoronaLane    = "maxObjectsInCoronaLane";
        private const string AttributeNodeClass                 = "nodeClass";
        private const string AttributeOptimizationStrategy      = "optimizationStrategy";
        private const string AttributeRightHalfOrientationBottom = "rightHalfOrientationBottom";
        private const string AttributeRightHalfOrientationTop   = "rightHalfOrientationTop";
        private const string AttributeSuppressUnassigned        = "suppressUnassigned";
        private const string AttributeSwimLaneSpacing           = "swimLaneSpacing";
        private const string AttributeUseVerticalLayout         = "useVerticalLayout";
        private const string AttributeVerticalCompressionLevels = "verticalCompressionLevels";
        /// <summary>
        /// Element names are compared with the reader's Name in switch and equality tests, which
        /// are ordinal and case-sensitive.
        /// </summary>
        private const string TagConnectionType                  = "connectionType";
        private const string TagCorona                          = "corona";
        private const string TagLeftHalfLane                    = "leftHalfLane";
        private const string TagProcessFlow                     = "processFlow";
        private const string TagRightHalfLane                   = "rightHalfLane";
        private const string TagSymbolType                      = "symbolType";

        #endregion

        /// <summary>
        /// Corona settings: quadrant orientations, distances, and the lane classes for each of nine
        /// lane slots per half.
        /// </summary>
        internal class CoronaConfig
        {
            #region Fields

            /// <summary>
            /// Filled by ReadLaneClasses from connectionType elements and keyed by the
            /// arisConnectionType attribute; read by GetCoronaLayoutClass.
            /// </summary>
            readonly Dictionary<string,int> _connectionTypeLayoutClasses;
            /// <summary>
            /// Backing array for RightHalfLaneClasses; the nine-slot array itself is fixed by the
            /// private constructor, and only its slots are replaced during parsing.
            /// </summary>
            readonly int[][] _rightHalfLaneClasses;

            #endregion

            #region Constructors

            /// <summary>
            /// The reader must be positioned on the corona element. At EOF every setting keeps its
            /// default and the lane arrays stay as nine empty slots.
            /// </summary>
            internal CoronaConfig(XmlReader reader, ContextToken token)
                :this()
            {
                // Reached when InitValues found no element at all; the private constructor has
                // already set up the empty lane arrays and map.
                if (reader.EOF)
                {
                    return;
                }
                // Lane classes are first gathered per index in these lists, because an index can
                // appear several times and in any order before the arrays are built.
                var leftHalfLaneClassesPre = new SortedList<int, List<int>>();
                var rightHalfLaneClassesPre = new SortedList<int, List<int>>();
                // Reading a subtree leaves the outer reader positioned after this element, so the
                // caller's loop continues with the next sibling.
                using (var subtreeReader = reader.ReadSubtree())
                {
                    // A fresh subtree reader starts before any node, so this Read moves it onto
                    // the corona element itself, making its attributes readable.
                    subtreeReader.Read();
                    // Orientation text matches enum names case-insensitively; for example
                    // "vertical" or "Vertical" both parse, and a missing attribute gives
                    // Horizontal.
                    LeftHalfOrientationTop = EnumParse<QuadrantOrientation>(subtreeReader.GetAttribute(AttributeLeftHalfOrientationTop), QuadrantOrientation.Horizontal);
                    LeftHalfOrientationBottom = EnumParse<QuadrantOrientation>(subtreeReader.GetAttribute(AttributeLeftHalfOrientationBottom), QuadrantOrientation.Horizontal);
                    RightHalfOrientationTop = EnumParse<QuadrantOrientation>(subtreeReader.GetAttribute(AttributeRightHalfOrientationTop), QuadrantOrientation.Horizontal);
                    RightHalfOrientationBottom = EnumParse<QuadrantOrientation>(subtreeReader.GetAttribute(AttributeRightHalfOrientationBottom), QuadrantOrientation.Horizontal);
                    // Distances and sizes fall back to 0 when the attribute is missing or is not a
                    // whole number, for example "12.5".
                    CoronaMinHorzDist = IntParse(subtreeReader.GetAttribute(AttributeCoronaMinHorzDist));
                    CoronaMinVertDist = IntParse(subtreeReader.GetAttribute(AttributeCoronaMinVertDist));
                    CoronaCenterWidth = IntParse(subtreeReader.GetAttribute(AttributeCoronaCenterWidth));
                    CoronaCenterHeight = IntParse(subtreeReader.GetAttribute(AttributeCoronaCenterHeight));
                    OptimizationStrategy = ShortParse(subtreeReader.GetAttribute(AttributeOptimizationStrategy));
                    // The second argument makes 8 the fallback here, unlike the other short
                    // settings, which fall back to 0.
                    MaxObjectsInCoronaLane = ShortParse(subtreeReader.GetAttribute(AttributeMaxObjectsInCoronaLane), 8);
                    // Managers and above with ExpandedDetailedLayoutFeature active get 64,
                    // whatever the attribute says. Everyone else gets the attribute value, or 8
                    // when it is missing or unparsable.
                    if (token != null && token.Role >= Role.Approver && 
                        token.Context.ActivatedFeatures.Contains("ExpandedDetailedLayoutFeature"))
                    {
                        MaxObjectsInCoronaLane = 64;
                    }
                    CxnPathMinOrthoDist = ShortParse(subtreeReader.GetAttribute(AttributeCxnPathMinOrthoDist));
                    SuppressUnassigned = BoolParse(subtreeReader.GetAttribute(AttributeSuppressUnassigned), false);
                    UsesMaximumCompression = BoolParse(subtreeReader.GetAttribute(AttributeMaximumCompression), false);
                    // Reads every child of corona; after this returns, the subtree reader has
                    // reached the end of the corona element.
                    ReadLaneClasses(leftHalfLaneClassesPre, rightHalfLaneClassesPre, subtreeReader);

                    // Only lane indices 0 to 8 are copied. Entries with any other index, including
                    // the -1 used for a missing or invalid index, are read but dropped. Classes
                    // keep their document order within each index.
                    for (int i = 0; i < 9; i++)
                    {
                        if (leftHalfLaneClassesPre.ContainsKey(i))
                        {
                            // The array length equals the number of classes read for this index; a
                            // lane element with no content adds an index with an empty list, which
                            // yields an empty array here.
                            LeftHalfLaneClasses[i] = new int[leftHalfLaneClassesPre[i].Count];
                            int index = 0;
                            foreach (int laneClass in leftHalfLaneClassesPre[i])
                            {
                                LeftHalfLaneClasses[i][index] = laneClass;
                                index++;
                            }
                        }
                        else
                        {
                            // Overwrites the empty array the private constructor put here with
                            // another empty array, so every slot stays non-null.
                            LeftHalfLaneClasses[i] = new int[0];
                        }

                        if (rightHalfLaneClassesPre.ContainsKey(i))
                        {
                            _rightHalfLaneClasses[i] = new int[rightHalfLaneClassesPre[i].Count];
                            int index = 0;
                            foreach (int laneClass in rightHalfLaneClassesPre[i])
                            {
                                _rightHalfLaneClasses[i][index] = laneClass;
                                index++;
                            }
                        }
                        else
                        {
                            _rightHalfLaneClasses[i] = new int[0];
                        }
                    }
                }
            }

            /// <summary>
            /// Guarantees nine non-null lane arrays even when nothing is parsed; __CreateLayouter
            /// rejects any other length.
            /// </summary>
            private CoronaConfig()
            {
                // Every constructor path runs this first through the this() call, so the map and
                // both nine-slot arrays exist even when parsing stops early.
                _connectionTypeLayoutClasses = new Dictionary<string, int>();
                LeftHalfLaneClasses = new int[9][];
                for (int i = 0; i < 9; i++)
                {
                    LeftHalfLaneClasses[i] = new int[0];
                }
                _rightHalfLaneClasses = new int[9][];
                for (int i = 0; i < 9; i++)
                {
                    _rightHalfLaneClasses[i] = new int[0];
                }
            }

            #endregion

            #region Static and private methods

            /// <summary>
            /// The parse helpers never throw: missing or invalid text yields the default value.
            /// Enum names match case-insensitively.
            /// </summary>
            private static bool BoolParse(string input, bool defaultValue = false)
            {
                // Boolean.TryParse accepts "true" and "false" in any letter case but not "1" or
                // "yes"; those return defaultValue.
                return Boolean.TryParse(input, out var result) ? result : defaultValue;
            }

            private static TEnum EnumParse<TEnum>(string input, TEnum defaultValue = default(TEnum)) where TEnum : struct
            {
                // Enum.TryParse also accepts numeric text such as "3", giving that numeric value
                // even when no named member has it.
                return Enum.TryParse(input, true, out TEnum result) ? result : defaultValue;
            }

            private static int IntParse(string input, int defaultValue = 0)
            {
                // Null, empty, decimal or out-of-range text fails TryParse and returns
                // defaultValue.
                return int.TryParse(input, out int result) ? result : defaultValue;
            }

            private static short ShortParse(string input, short defaultValue = 0)
            {
                // Values outside -32768 to 32767 fail to parse; for example "40000" yields the
                // default, not a clipped value.
                return short.TryParse(input, out short result) ? result : defaultValue;
            }

            #endregion

            #region Properties

            /// <summary>
            /// Holds 0 unless the corona element carries a valid integer for coronaCenterHeight.
            /// </summary>
            public int CoronaCenterHeight { get; private set; }

            public int CoronaCenterWidth { get; private set; }

            public int CoronaMinHorzDist { get; private set; }

            public int CoronaMinVertDist { get; private set; }

            public short CxnPathMinOrthoDist { get; private set; }

            /// <summary>
            /// The same jagged array is returned on each call, so changes a caller makes to its
            /// slots are seen by this object.
            /// </summary>
            public int[][] LeftHalfLaneClasses { get; }

            public QuadrantOrientation LeftHalfOrientationBottom { get; private set; }

            public QuadrantOrientation LeftHalfOrientationTop { get; private set; }

            /// <summary>
            /// Either the attribute value, 8, or the forced 64 chosen in the constructor.
            /// </summary>
            public short MaxObjectsInCoronaLane { get; private set; }

            public short OptimizationStrategy { get; private set; }

            /// <summary>
            /// Same nine-slot layout as LeftHalfLaneClasses, exposed through an explicit getter
            /// over the readonly field.
            /// </summary>
            public int[][] RightHalfLaneClasses
            {
                get { return _rightHalfLaneClasses; }
            }

            public QuadrantOrientation RightHalfOrientationBottom { get; private set; }

            public QuadrantOrientation RightHalfOrientationTop { get; private set; }

            public bool SuppressUnassigned { get; private set; }

            public bool UsesMaximumCompression { get; private set; }

            #endregion

            #region Methods

            /// <summary>
            /// Connection types with no mapping, and null shapes or items, yield class 0.
            /// </summary>
            public int GetCoronaLayoutClass(IShape connectionShape)
            {
                // A null shape or a shape whose Item is null short-circuits to class 0 before the
                // map is consulted.
                if (connectionShape?.Item == null)
                    return 0;

                // The lookup is keyed by the item's Type, not the shape's own Type;
                // Dictionary.ContainsKey throws ArgumentNullException if that Type is null.
                return _connectionTypeLayoutClasses.ContainsKey(connectionShape.Item.Type) ? _connectionTypeLayoutClasses[connectionShape.Item.Type] : 0;
            }

            #endregion

            #region Private methods

            /// <summary>
            /// Consumes child elements up to the end of the corona subtree. Repeated lane elements
            /// with the same index accumulate classes. A later connectionType entry replaces an
            /// earlier one for the same type.
            /// </summary>
            private void ReadLaneClasses(SortedList<int, List<int>> leftHalfLaneClassesPre, SortedList<int, List<int>> rightHalfLaneClassesPre, XmlReader subtreeReader)
            {
                // Walks all nodes after the corona element; the lane and connectionType cases
                // consume their own subtrees, so only direct children of corona reach the switch.
                while (subtreeReader.Read())
                {
                    // Text, whitespace, comments and end tags are passed over; only elements are
                    // dispatched.
                    if (subtreeReader.NodeType != XmlNodeType.Element) continue;

                    switch (subtreeReader.Name)
                    {
                        case TagLeftHalfLane:
                            using (var laneSubtreeReader = subtreeReader.ReadSubtree())
                            {
                                // Positions the lane reader on the leftHalfLane element so its
                                // index attribute can be read.
                                laneSubtreeReader.Read();
                                // Example: index="3" gives 3, while a missing index or index="x"
                                // gives -1, which is collected but later dropped by the 0 to 8
                                // copy loop.
                                int index = IntParse(laneSubtreeReader.GetAttribute(AttributeIndex), -1);
                                if (!leftHalfLaneClassesPre.ContainsKey(index))
                                {
                                    leftHalfLaneClassesPre.Add(index, new List<int>());
                                }
                                // An element written as an open and close tag pair with no text is
                                // not an empty element, so it goes to the integer read rather than
                                // being skipped.
                                if (!laneSubtreeReader.IsEmptyElement)
                                {
                                    // Throws if the content is not an integer. An empty lane
                                    // element only registers its index.
                                    var laneClass = laneSubtreeReader.ReadElementContentAsInt();
                                    // The index key was added just above if absent, so this
                                    // indexer never misses.
                                    leftHalfLaneClassesPre[index].Add(laneClass);
                                }
                            }

                            break;
                        case TagRightHalfLane:
                            // Same handling as leftHalfLane, filling the right-half lists instead.
                            using (var laneSubtreeReader = subtreeReader.ReadSubtree())
                            {
                                laneSubtreeReader.Read();
                                int index = IntParse(laneSubtreeReader.GetAttribute(AttributeIndex), -1);
                                if (!rightHalfLaneClassesPre.ContainsKey(index))
                                {
                                    rightHalfLaneClassesPre.Add(index, new List<int>());
                                }
                                if (!laneSubtreeReader.IsEmptyElement)
                                {
                                    // The integer read throws on non-integer content, as for the
                                    // left half.
                                    var laneClass = laneSubtreeReader.ReadElementContentAsInt();
                                    rightHalfLaneClassesPre[index].Add(laneClass);
                                }
                            }
                            break;
                        case TagConnectionType:
                            using (var laneSubtreeReader = subtreeReader.ReadSubtree())
                            {
                                laneSubtreeReader.Read();
                                // A missing arisConnectionType attribute gives null, and the
                                // dictionary indexer below then throws ArgumentNullException.
                                var connectionType = laneSubtreeReader.GetAttribute(AttributeArisConnectionType);
                                // A missing or non-integer coronaLayoutClass maps the connection
                                // type to class 0.
                                var coronaLayoutClass = IntParse(laneSubtreeReader.GetAttribute(AttributeCoronaLayoutClass));

                                // The indexer adds or replaces, so duplicate types never throw;
                                // the last entry in document order wins.
                                _connectionTypeLayoutClasses[connectionType] = coronaLayoutClass;
                            }
                            break;
                        default:
                            // Skips the unknown element together with its whole subtree.
                            using (var unknownSubtreeReader = subtreeReader.ReadSubtree())
                            {
                                // Reading and then disposing the subtree moves the outer reader to
                                // the end of the unknown element, so lane or connectionType
                                // elements nested inside it are never picked up.
                                unknownSubtreeReader.Read();
                            }
                            break;
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Process-flow settings: spacings, compression levels, and a map from symbol type to node
        /// class.
        /// </summary>
        internal class ProcessFlowConfig
        {
            #region Fields

            /// <summary>
            /// Filled from symbolType elements keyed by arisSymbolType; read by GetFlowLayoutClass.
            /// </summary>
            readonly Dictionary<string, short> _symbolTypeNodeClasses;

            #endregion

            #region Constructors

            /// <summary>
            /// Expects the reader on the processFlow element; at EOF all spacings and levels stay
            /// 0, UseVerticalLayout stays false and the symbol map stays empty.
            /// </summary>
            internal ProcessFlowConfig(XmlReader reader)
                : this()
            {
                if (reader.EOF)
                {
                    return;
                }            
                
                using (var subtreeReader = reader.ReadSubtree())
                {
                    // Moves the subtree reader onto the processFlow element so its attributes can
                    // be read.
                    subtreeReader.Read();
                    // A missing or unparsable value falls back to false or 0, so an incomplete
                    // element does not throw.
                    UseVerticalLayout = Boolean.TryParse(subtreeReader.GetAttribute(AttributeUseVerticalLayout), out bool b) && b;
                    // The out variable i is reused for each short setting; each value is taken
                    // only when its own TryParse succeeds.
                    HorizontalCompressionLevels = Int16.TryParse(subtreeReader.GetAttribute(AttributeHorizontalCompressionLevels), out short i) ? i : (short)0;
                    VerticalCompressionLevels = Int16.TryParse(subtreeReader.GetAttribute(AttributeVerticalCompressionLevels), out i) ? i : (short)0;
                    FlowLaneSpacing = Int16.TryParse(subtreeReader.GetAttribute(AttributeFlowLaneSpacing), out i) ? i : (short)0;
                    SwimLaneSpacing = Int16.TryParse(subtreeReader.GetAttribute(AttributeSwimLaneSpacing), out i) ? i : (short)0;
                    EdgeSeperationSpace = Int16.TryParse(subtreeReader.GetAttribute(AttributeEdgeSeperationSpace), out i) ? i : (short)0;
                    // Only direct children of processFlow are examined, because symbolType and
                    // unknown elements each consume their whole subtree.
                    while (subtreeReader.Read())
                    {
                        if (subtreeReader.NodeType == XmlNodeType.Element)
                        {
                            if (subtreeReader.Name == TagSymbolType)
                            {
                                using (var symbolSubtreeReader = subtreeReader.ReadSubtree())
                                {
                                    symbolSubtreeReader.Read();
                                    var arisSymbolType = symbolSubtreeReader.GetAttribute(AttributeArisSymbolType);
                                    // A missing or non-numeric nodeClass maps the symbol type to
                                    // 0, which GetFlowLayoutClass then returns as a structure
                                    // object.
                                    var nodeClass = Int16.TryParse(symbolSubtreeReader.GetAttribute(AttributeNodeClass), out i) ? i : (short)0;

                                    // A later symbolType entry replaces an earlier one for the
                                    // same type.
                                    _symbolTypeNodeClasses[arisSymbolType] = nodeClass;
                                }
                            }
                            else
                            {
                                // Consuming the unknown element's subtree keeps symbolType
                                // elements nested inside it from being read as mappings.
                                using (var unknownSubtreeReader = subtreeReader.ReadSubtree())
                                {
                                    unknownSubtreeReader.Read();
                                }
                            }
                        }
                    }

                }
            }

            /// <summary>
            /// Runs first for every public construction, so the map exists even when the reader is
            /// at EOF.
            /// </summary>
            private ProcessFlowConfig()
            {
                _symbolTypeNodeClasses = new Dictionary<string, short>();
            }

            #endregion

            #region Properties

            /// <summary>
            /// Holds 0 unless edgeSeperationSpace parsed as a short.
            /// </summary>
            public short EdgeSeperationSpace { get; private set; }

            public short FlowLaneSpacing { get; private set; }

            public short HorizontalCompressionLevels { get; private set; }

            public short SwimLaneSpacing { get; private set; }

            /// <summary>
            /// Also surfaced on LayoutConfiguration.UseVerticalLayout.
            /// </summary>
            public bool UseVerticalLayout { get; private set; }

            public short VerticalCompressionLevels { get; private set; }

            #endregion

            #region Methods

            /// <summary>
            /// Mapped symbol types return their node class and count as structure objects. Any
            /// other type returns 0, and counts as a structure object only if it starts with
            /// ST_FUNC or STX_FUNC. objectShape must not be null.
            /// </summary>
            public short? GetFlowLayoutClass(IShape objectShape, out bool isStructureObject)
            {
                // The fallback class for unmapped types; returned only when the map has no entry.
                short layoutClass = 0;
                isStructureObject = false;

                // Keyed by the shape's own Type; a null Type makes ContainsKey throw
                // ArgumentNullException.
                if (_symbolTypeNodeClasses.ContainsKey(objectShape.Type))
                {
                    isStructureObject = true;
                    return _symbolTypeNodeClasses[objectShape.Type];
                }

                // Example: an unmapped "ST_FUNC_X" returns 0 with isStructureObject true, while an
                // unmapped "ST_EV" returns 0 with false.
                isStructureObject = objectShape.Type.StartsWith("ST_FUNC") || objectShape.Type.StartsWith("STX_FUNC");
                return layoutClass;
            }

            #endregion
        }

        /// <summary>
        /// Starts null rather than pointing at GetContainingLanes; the other three start wired to
        /// this instance's methods.
        /// </summary>
        public ContainingLanesGetter GetContainingLanesDelegate;
        public CoronaLayoutClassGetter GetCoronaLayoutClassDelegate;
        public FlowLayoutClassGetter GetFlowLayoutClassDelegate;
        /// <summary>
        /// Defaults to IsNodeOfInterest, so the structure-object rule of GetFlowLayoutClass decides
        /// which nodes count.
        /// </summary>
        public Predicate<IShape> NodesOfInterestPredicate;

        #region Fields

        /// <summary>
        /// Cache for ArisConfiguration; static, so one load serves every instance.
        /// </summary>
        static string _arisConfiguration;
        /// <summary>
        /// Cache for DefaultConfiguration, filled on first access.
        /// </summary>
        static string _defaultConfiguration;

        #endregion

        #region Constructors

        /// <summary>
        /// With useDefaultValues false nothing is parsed, so Corona and ProcessFlow stay null.
        /// </summary>
        public LayoutConfiguration(bool useDefaultValues, ContextToken token)
            : this()
        {
            // When true, the embedded standard document is read on first use through
            // DefaultConfiguration and parsed with the given token.
            if (useDefaultValues)
                InitValues(DefaultConfiguration, token);
        }

        /// <summary>
        /// Null or empty text leaves both sections null and Id "noId"; malformed XML makes the
        /// reader throw XmlException out of this constructor.
        /// </summary>
        public LayoutConfiguration(string xmlString, ContextToken token)
            : this()
        {
            InitValues(xmlString, token);
        }

        /// <summary>
        /// Wires the delegates to this instance's own lookups; callers may replace them afterwards.
        /// </summary>
        private LayoutConfiguration()
        {
            // Placeholder that stays only when no root element is parsed; InitValues overwrites it
            // from the root's id attribute.
            Id = "noId";
            // Method group conversions bind these delegates to this instance, so they consult its
            // own sections.
            GetFlowLayoutClassDelegate = GetFlowLayoutClass;
            GetCoronaLayoutClassDelegate = GetCoronaLayoutClass;
            GetContainingLanesDelegate = null;
            NodesOfInterestPredicate = IsNodeOfInterest;
        }

        #endregion

        #region Static and private methods

        private static string LoadConfigFromResources(string configFilename)
        {
            string config;
            // The resource is looked up in the assembly that defines EvvitorProcessLayouter, under
            // "Evvitor.Base.Rendering.Config." followed by the given file name.
            var assembly = Assembly.GetAssembly(typeof(EvvitorProcessLayouter));
            // Throws if the named resource is not embedded in the layouter assembly, because the
            // stream is then null.
            using (var sr = new StreamReader(assembly.GetManifestResourceStream("Evvitor.Base.Rendering.Config." + configFilename)))
            {
                // The whole resource is read as text; the stream reader is disposed when the using
                // block ends.
                config = sr.ReadToEnd();
            }

            return config;
        }

        private void InitValues(string xmlString, ContextToken token)
        {
            // Nothing is parsed, so Corona and ProcessFlow keep their null values.
            if (string.IsNullOrEmpty(xmlString))
                return;
            
            // ReSharper disable once AssignNullToNotNullAttribute
            var reader = XmlReader.Create(new StringReader(xmlString));
            // Moves to the first element so the subtree read below starts at the root element.
            while (reader.Read())
            {
                // Stops on the first element, which is the root; if none is found the loop ends
                // with the reader at EOF.
                if (reader.NodeType == XmlNodeType.Element) break;
            }

            // Passes a reader that is either on the root element or at EOF; the second overload
            // handles both.
            InitValues(reader, token);
        }

        private void InitValues(XmlReader reader, ContextToken token)
        {
            // Returns without creating any section when given no reader.
            if (reader == null)
                return;

            // When the document has no element, both sections are still created with defaults
            // rather than left null.
            if (reader.EOF)
            {
                // These constructors see EOF and return at once, so both sections hold only their
                // defaults.
                ProcessFlow = new ProcessFlowConfig(reader);
                Corona = new CoronaConfig(reader, token);
                return;
            }


            // The root element's name is not checked; any root whose children are processFlow or
            // corona is accepted.
            using (var subtreeReader = reader.ReadSubtree())
            {
                // Moves onto the root element so its id attribute can be read.
                subtreeReader.Read();
                // Null when the root element has no id attribute, replacing "noId".
                Id = subtreeReader.GetAttribute(AttributeId);
                // Walks the root's content; each case below consumes its own element's subtree, so
                // only direct children of the root are dispatched.
                while (subtreeReader.Read())
                {
                    if (subtreeReader.NodeType == XmlNodeType.Element)
                    {
                        switch (subtreeReader.Name)
                        {
                            case TagProcessFlow:
                                // The section constructor consumes the processFlow subtree; a
                                // second processFlow element replaces the first one.
                                ProcessFlow = new ProcessFlowConfig(subtreeReader);
                                break;
                            case TagCorona:
                                // The token travels to CoronaConfig, where it can raise
                                // MaxObjectsInCoronaLane to 64.
                                Corona = new CoronaConfig(subtreeReader, token);
                                break;
                            default:
                                using (var unknownSubtreeReader = subtreeReader.ReadSubtree())
                                {
                                    // Skips any other child of the root, including its
                                    // descendants.
                                    unknownSubtreeReader.Read();
                                }
                                break;
                        }
                    }
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Null until a corona element is read, or after the EOF case creates an empty default
        /// section.
        /// </summary>
        internal CoronaConfig Corona { get; private set; }

        /// <summary>
        /// These pass-throughs throw if the processFlow section was never read.
        /// </summary>
        public short HorizontalCompressionLevels => ProcessFlow.HorizontalCompressionLevels;

        /// <summary>
        /// "noId" before parsing; afterwards the root's id attribute, which can be null.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Null when the document had no processFlow element or nothing was parsed.
        /// </summary>
        internal ProcessFlowConfig ProcessFlow { get; private set; }

        /// <summary>
        /// Throws NullReferenceException when ProcessFlow is null, like the other pass-throughs.
        /// </summary>
        public bool UseVerticalLayout => ProcessFlow.UseVerticalLayout;

        /// <summary>
        /// Same null behaviour as HorizontalCompressionLevels.
        /// </summary>
        public short VerticalCompressionLevels => ProcessFlow.VerticalCompressionLevels;

        /// <summary>
        /// Lazily loaded and cached for the process lifetime. The caching is not synchronized, so
        /// concurrent first calls may each load the resource.
        /// </summary>
        public static string ArisConfiguration => _arisConfiguration ?? (_arisConfiguration = LoadConfigFromResources("CoronaLayoutConfigAris.xml"));

        /// <summary>
        /// The text that the bool constructor parses when useDefaultValues is true; cached the same
        /// way as ArisConfiguration.
        /// </summary>
        public static string DefaultConfiguration => _defaultConfiguration ?? (_defaultConfiguration = LoadConfigFromResources("CoronaLayoutConfigStandard.xml"));

        #endregion

        #region Methods

        /// <summary>
        /// Always reports no containing lanes.
        /// </summary>
        public void GetContainingLanes(IShape objectShape, out ILane primaryLane, out ILane secondaryLane, out int virtualSecondaryLaneOffset)
        {
            // All three outputs are cleared, so any shape is treated as lying in no lane with no
            // offset.
            primaryLane = null;
            secondaryLane = null;
            virtualSecondaryLaneOffset = 0;
            return;
        }

        /// <summary>
        /// Default target of GetCoronaLayoutClassDelegate.
        /// </summary>
        public int GetCoronaLayoutClass(IShape connectionShape)
        {
            int layoutClass = 0;

            // Without a corona section every connection gets class 0.
            if (Corona == null)
                return layoutClass;

            return Corona.GetCoronaLayoutClass(connectionShape);
        }

        /// <summary>
        /// Default target of GetFlowLayoutClassDelegate; it returns a value in every shown path.
        /// </summary>
        public short? GetFlowLayoutClass(IShape objectShape, out bool isStructureObject)
        {
            short layoutClass = 0;
            isStructureObject = false;

            // Without a processFlow section every shape gets class 0 and is not a structure
            // object.
            if (ProcessFlow == null)
                return layoutClass;

            // A null objectShape reaches ProcessFlowConfig.GetFlowLayoutClass, which reads its
            // Type and so throws.
            return ProcessFlow.GetFlowLayoutClass(objectShape, out isStructureObject);
        }

        /// <summary>
        /// Used as the default NodesOfInterestPredicate: a node is of interest exactly when it is a
        /// structure object.
        /// </summary>
        public bool IsNodeOfInterest(IShape shape)
        {
            // The returned class is discarded; only the structure-object flag matters here.
            bool isStructureObject = false;
            // Goes through this instance's method, not GetFlowLayoutClassDelegate, so replacing
            // that delegate does not change this result.
            GetFlowLayoutClass(shape, out isStructureObject);
            return isStructureObject;
        }

        #endregion
    }
}
