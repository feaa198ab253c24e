namespace Evvitor.Plugin.Document.Scapi
{
    using System;
    using System.Collections.Generic;
    using DocumentFormat.OpenXml;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using static System.String;

    using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;

    /// <summary>
    /// RTF interpreter class to prepare expression texts separately from rendering logic.
    /// </summary>
    public sealed partial class Interpreter {

        /// <summary>
        /// Determines whether the given value is a bool that is <code>false</code>.
        /// </summary>
        /// <param name="possibleBool">The possible bool.</param>
        /// <returns><code>true</code> if the value is not null and converts to <code>false</code>, otherwise <code>false</code>.</returns>
        internal static bool IsDefinedFalse(object possibleBool) {
            // Only a non-null value that converts to false counts; null yields false, so "not set"
            // and "set to true" both read as not defined-false. Convert.ToBoolean can throw for
            // values that cannot convert, such as a non-boolean string.
            return possibleBool != null && true != Convert.ToBoolean(possibleBool);
        }

        /// <summary>
        /// Determines the resolution.
        /// </summary>
        public enum Resolution { PostScript, Printer }

        /// <summary>
        /// Wraps a diagram shape and gives it its own z index.
        /// </summary>
        private sealed class InterpreterShape : Base.Framework.IShape {

            /// <summary>
            /// Gets or sets the brush.
            /// </summary>
            /// <value>The brush.</value>
            public Base.Framework.BrushInfo Brush { get => this._baseShape.Brush; set => this._baseShape.Brush = value; }

            /// <summary>
            /// Gets or sets the diagram.
            /// </summary>
            /// <value>The diagram.</value>
            public Base.Framework.IDiagram Diagram { get => this._baseShape.Diagram; set => this._baseShape.Diagram = value; }

            /// <summary>
            /// Gets or sets the diagram key.
            /// </summary>
            /// <value>The diagram key.</value>
            public Base.Framework.IPrimaryKey DiagramKey { get => this._baseShape.DiagramKey; set => this._baseShape.DiagramKey = value; }

            /// <summary>
            /// Gets or sets a value indicating whether this shape has a shadow.
            /// </summary>
            /// <value><c>true</c> if this instance has shadow; otherwise, <c>false</c>.</value>
            public bool HasShadow { get => this._baseShape.HasShadow; set => this._baseShape.HasShadow = value; }

            /// <summary>
            /// Gets or sets a value indicating whether this instance is active.
            /// </summary>
            /// <value><c>true</c> if this instance is active; otherwise, <c>false</c>.</value>
            public bool IsActive { get => this._baseShape.IsActive; set => this._baseShape.IsActive = value; }

            /// <summary>
            /// Gets a value indicating whether this instance is persistent.
            /// </summary>
            /// <value><c>true</c> if this instance is persistent; otherwise, <c>false</c>.</value>
            public bool IsPersistent => ((Base.Framework.IStorable)this._baseShape).IsPersistent;

            /// <summary>
            /// Gets a value indicating whether this instance is transient.
            /// </summary>
            /// <value><c>true</c> if this instance is transient; otherwise, <c>false</c>.</value>
            public bool IsTransient => ((Base.Framework.IStorable)this._baseShape).IsTransient;

            /// <summary>
            /// Gets or sets a value indicating whether this instance is visible.
            /// </summary>
            /// <value><c>true</c> if this instance is visible; otherwise, <c>false</c>.</value>
            public bool IsVisible { get => this._baseShape.IsVisible; set => this._baseShape.IsVisible = value; }

            /// <summary>
            /// Gets or sets the item.
            /// </summary>
            /// <value>The item.</value>
            public Base.Framework.IItem Item { get => this._baseShape.Item; set => this._baseShape.Item = value; }

            /// <summary>
            /// Gets or sets the item key.
            /// </summary>
            /// <value>The item key.</value>
            public Base.Framework.IPrimaryKey ItemKey { get => this._baseShape.ItemKey; set => this._baseShape.ItemKey = value; }

            /// <summary>
            /// Gets or sets the origin app.
            /// </summary>
            /// <value>The origin app.</value>
            public string OriginApp { get => ((Base.Framework.IEntity)this._baseShape).OriginApp; set => ((Base.Framework.IEntity)this._baseShape).OriginApp = value; }

            /// <summary>
            /// Gets or sets the origin key.
            /// </summary>
            /// <value>The origin key.</value>
            public string OriginKey { get => ((Base.Framework.IEntity)this._baseShape).OriginKey; set => ((Base.Framework.IEntity)this._baseShape).OriginKey = value; }

            /// <summary>
            /// Gets or sets the pen.
            /// </summary>
            /// <value>The pen.</value>
            public Base.Framework.PenInfo Pen { get => this._baseShape.Pen; set => this._baseShape.Pen = value; }

            /// <summary>
            /// Gets or sets the points.
            /// </summary>
            /// <value>The points.</value>
            public System.Drawing.PointF[] Points { get => this._baseShape.Points; set => this._baseShape.Points = value; }

            /// <summary>
            /// Gets or sets the position.
            /// </summary>
            /// <value>The position.</value>
            public System.Drawing.PointF Position { get => this._baseShape.Position; set => this._baseShape.Position = value; }

            /// <summary>
            /// Gets the primary key.
            /// </summary>
            /// <value>The primary key.</value>
            public Base.Framework.IPrimaryKey PrimaryKey => ((Base.Framework.IStorable)this._baseShape).PrimaryKey;

            /// <summary>
            /// Gets or sets the release version entity.
            /// </summary>
            /// <value>The release version entity.</value>
            public Base.Framework.IEntity ReleaseVersionEntity { get => ((Base.Framework.IEntity)this._baseShape).ReleaseVersionEntity; set => ((Base.Framework.IEntity)this._baseShape).ReleaseVersionEntity = value; }

            /// <summary>
            /// Gets or sets the size.
            /// </summary>
            /// <value>The size.</value>
            public System.Drawing.SizeF Size { get => this._baseShape.Size; set => this._baseShape.Size = value; }

            /// <summary>
            /// Gets or sets the source arrow.
            /// </summary>
            /// <value>The source arrow.</value>
            public Base.Framework.ArrowheadInfo SourceArrow { get => this._baseShape.SourceArrow; set => this._baseShape.SourceArrow = value; }

            /// <summary>
            /// Gets the storage of this shape.
            /// </summary>
            /// <value>The storage.</value>
            public Base.Framework.IStorage Storage => ((Base.Framework.IStorable)this._baseShape).Storage;

            /// <summary>
            /// Gets or sets the target arrow.
            /// </summary>
            /// <value>The target arrow.</value>
            public Base.Framework.ArrowheadInfo TargetArrow { get => this._baseShape.TargetArrow; set => this._baseShape.TargetArrow = value; }

            /// <summary>
            /// The type identifier.
            /// </summary>
            /// <value>The type identifier.</value>
            public string Type { get => ((Base.Framework.IEntity)this._baseShape).Type; set => ((Base.Framework.IEntity)this._baseShape).Type = value; }

            /// <summary>
            /// Sort index value for diagram shapes.
            /// </summary>
            /// <value>The z index.</value>
            public int ZIndex { get => this._zIndex; set => this._zIndex = value; }

            /// <summary>
            /// The members from here on forward directly to the wrapped shape, some through
            /// IEntity; only ZIndex is held by the wrapper, so two wrappers over one shape can sort
            /// differently while sharing every other state.
            /// </summary>
            public object AddOrUpdateCustomData(string key, Func<string, object> addValueFactory, Func<string, object, object> updateValueFactory) => ((Base.Framework.IEntity)this._baseShape).AddOrUpdateCustomData(key, addValueFactory, updateValueFactory);
            public void AddSourceShape(Base.Framework.IShape shape) => this._baseShape.AddSourceShape(shape);
            public void AddTargetShape(Base.Framework.IShape shape) => this._baseShape.AddTargetShape(shape);
            public Base.Framework.IAttribute GetAttribute(string type, CultureInfo culture) => ((Base.Framework.IEntity)this._baseShape).GetAttribute(type, culture);
            public Base.Framework.IAttributeDisplay GetAttributeDisplay(string type) => this._baseShape.GetAttributeDisplay(type);

            public IEnumerable<Base.Framework.IAttributeDisplay> GetAttributeDisplays(IEnumerable<string> types) => this._baseShape.GetAttributeDisplays(types);
            public IEnumerable<Base.Framework.IAttribute> GetAttributes(IEnumerable<string> types, IEnumerable<CultureInfo> cultures) => ((Base.Framework.IEntity)this._baseShape).GetAttributes(types, cultures);
            public object GetCustomData(string key) => ((Base.Framework.IEntity)this._baseShape).GetCustomData(key);
            public object GetOrAddCustomData(string key, Func<string, object> valueFactory) => ((Base.Framework.IEntity)this._baseShape).GetOrAddCustomData(key, valueFactory);
            public IEnumerable<Base.Framework.IShape> GetSourceShapes() => this._baseShape.GetSourceShapes();
            public IEnumerable<Base.Framework.IShape> GetSourceShapes(params string[] shapeTypes) => this._baseShape.GetSourceShapes(shapeTypes);
            public IEnumerable<Base.Framework.IShape> GetTargetShapes() => this._baseShape.GetTargetShapes();
            public IEnumerable<Base.Framework.IShape> GetTargetShapes(params string[] shapeTypes) => this._baseShape.GetTargetShapes(shapeTypes);
            public void RemoveCustomData(string key) => ((Base.Framework.IEntity)this._baseShape).RemoveCustomData(key);
            public bool RemoveSourceShape(Base.Framework.IShape shape) => this._baseShape.RemoveSourceShape(shape);
            public bool RemoveTargetShape(Base.Framework.IShape shape) => this._baseShape.RemoveTargetShape(shape);

            /// <summary>
            /// Initializes a new instance of the <see cref="InterpreterShape"/> class.
            /// </summary>
            /// <param name="baseShape">The base shape.</param>
            /// <param name="zIndex">Index of the z.</param>
            public InterpreterShape(Base.Framework.IShape baseShape, int zIndex) {
                // The wrapped shape is stored as given with no null check; a null here surfaces
                // only when a forwarded member is first used.
                _baseShape = baseShape;
                _zIndex = zIndex;
            }

            /// <summary>
            /// The base shape.
            /// </summary>
            private readonly Base.Framework.IShape _baseShape;
            /// <summary>
            /// Not readonly, because ZIndex has a setter that lets the drawing order be changed
            /// after construction.
            /// </summary>
            private int _zIndex;
        }

        /// <summary>
        /// Otherwises the end internal handler.
        /// </summary>
        /// <param name="callDepth">The call depth.</param>
        /// <param name="suppressOutput">if set to <c>true</c> [suppress output].</param>
        /// <param name="suppressParsing">if set to <c>true</c> [suppress parsing].</param>
        /// <exception cref="System.InvalidOperationException"></exception>
        private void __otherwiseend(
                int callDepth,
                ref bool suppressOutput,
                ref bool suppressParsing)
        {
            //This is an internal function dynamically inserted within queries,
            //cannot be called externally, because you don't know at which block level you are actually
            if (callDepth > 0)
            {
                // A nested call cannot tell which block is on top of the stack, so popping from
                // there could close the wrong block.
                throw new InvalidOperationException();
            }

            // The pop happens before the type check, so a mismatched block is already removed when
            // the exception is thrown. Pop also throws if the stack is empty.
            var poppedObj = this._blockStack.Pop();
            // Closing is strict: the top of the stack must be the Otherwise block, or the blocks
            // were nested wrongly.
            if (poppedObj is Otherwise == false)
            {
                throw new InvalidOperationException(GetInvalidStackMessage("otherwiseend", "otherwise", poppedObj));
            }

            // Peek assumes at least one block is left under the Otherwise, so an enclosing block
            // must always remain. The enclosing block's skip flag decides parsing again, and
            // output stays suppressed inside a code block as well.
            suppressParsing = this._blockStack.Peek().SkipContent;
            suppressOutput = suppressParsing || this._codeBlock.Item1;
        }

        /// <summary>
        /// Switches the culture internal handler.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <param name="callDepth">The call depth.</param>
        /// <param name="suppressOutput">if set to <c>true</c> [suppress output].</param>
        /// <param name="suppressParsing">if set to <c>true</c> [suppress parsing].</param>
        /// <exception cref="System.InvalidOperationException"></exception>
        /// <exception cref="System.ArgumentException">
        /// The number of arguments must be 1.
        /// </exception>
        private void __switchtoculture(
            object[] parameterValues,
            int callDepth,
            ref bool suppressOutput,
            ref bool suppressParsing)
        {
            //This is an internal function dynamically inserted within queries,
            //cannot be called externally
            if (callDepth > 0)
            {
                // Switching culture pushes a block that only a top-level end command pops, so it
                // is refused when called from inside another call.
                throw new InvalidOperationException();
            }

            if (parameterValues.Length != 1)
            {
                // Exactly one argument is accepted, and it must convert to an integer culture
                // identifier (LCID).
                throw new ArgumentException("The number of arguments must be 1.");
            }

            //ensure the culture stack is empty
            if (this._blockStack.Any(b => b is SwitchToCulture))
            {
                // Culture switches cannot nest. A second switch before the matching end is
                // rejected, so at most one SwitchToCulture block is ever on the stack.
                throw new ArgumentException("The culture stack must be empty to switch the culture.");
            }

            // GetCultureInfo throws for an unknown identifier rather than returning null, so an
            // invalid LCID normally fails here and not at the null check below.
            var cultureInfo = CultureInfo.GetCultureInfo(Convert.ToInt32(parameterValues[0]));
            if (cultureInfo == null)
            {
                throw new ArgumentException("The culture is invalid.");
            }
            // The current culture and skip flag are saved in the block before Culture is replaced,
            // so the end command can restore both. The counter is incremented after its value is
            // used, giving each switch a sequence number starting at the current count.
            this._blockStack.Push(new SwitchToCulture(Culture, suppressParsing, this.CountSwitchToCultureStatements++));
            Culture = cultureInfo;
            // Both flags are recomputed from the block just pushed, and output is also suppressed
            // inside a code block.
            suppressParsing = this._blockStack.Peek().SkipContent;
            suppressOutput = suppressParsing || this._codeBlock.Item1;
        }

        /// <summary>
        /// Switches the culture end internal handler.
        /// </summary>
        /// <param name="callDepth">The call depth.</param>
        /// <param name="suppressOutput">if set to <c>true</c> [suppress output].</param>
        /// <param name="suppressParsing">if set to <c>true</c> [suppress parsing].</param>
        /// <exception cref="System.InvalidOperationException"></exception>
        private void __switchtocultureend(
            int callDepth,
            ref bool suppressOutput,
            ref bool suppressParsing) {
            //This is an internal function dynamically inserted within queries,
            //cannot be called externally, because you don't know at which block level you are actually
            if (callDepth > 0) {
                // This end command must run at the same block level as the matching switch.
                throw new InvalidOperationException();
            }

            var poppedObj = this._blockStack.Pop();
            // The top block must be the one pushed by the switch; any other block on top means the
            // nesting is broken.
            if (!(poppedObj is SwitchToCulture switchToCulture)) {
                throw new InvalidOperationException(GetInvalidStackMessage("switchtocultureend", "switchtoculture", poppedObj));
            }

            // The culture and skip flag saved when the switch began are restored, leaving the
            // state as it was before the switch.
            Culture = switchToCulture.InitialCulture;
            suppressParsing = switchToCulture.SkipContent;
            suppressOutput = suppressParsing || this._codeBlock.Item1;
        }

        /// <summary>
        /// The fallback prefixing string (font) when no value or unknown value for string property font is
        /// provided.
        /// </summary>
        public static string FallbackListPrefixFont = "\\f0";

        /// <summary>
        /// The numbered list definition RTF.
        /// </summary>
        public static string NumberedListDefinition =
$@"{{\list\listsimple0{{\listlevel\levelnfc0\levelnfcn0\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'02\'00.;}}{{\levelnumbers\'01;}}--list-prefix-font-placeholder--\fi-284\ri0\li284\rin0\lin284}}
{{\listlevel\levelnfc0\levelnfcn0\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'01;}}{{\levelnumbers\'01;}}--list-prefix-font-placeholder--\fi-284\ri0\li568\rin0\lin568}}
{{\listlevel\levelnfc0\levelnfcn0\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'02;}}{{\levelnumbers\'01;}}--list-prefix-font-placeholder--\fi-284\ri0\li852\rin0\lin852}}
{{\listlevel\levelnfc0\levelnfcn0\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'03;}}{{\levelnumbers\'01;}}--list-prefix-font-placeholder--\fi-284\ri0\li1136\rin0\lin1136}}
{{\listlevel\levelnfc0\levelnfcn0\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'04;}}{{\levelnumbers\'01;}}--list-prefix-font-placeholder--\fi-284\ri0\li1420\rin0\lin1420}}
{{\listlevel\levelnfc0\levelnfcn0\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'05;}}{{\levelnumbers\'01;}}--list-prefix-font-placeholder--\fi-284\ri0\li1704\rin0\lin1704}}
{{\listlevel\levelnfc0\levelnfcn0\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'06;}}{{\levelnumbers\'01;}}--list-prefix-font-placeholder--\fi-284\ri0\li1988\rin0\lin1988}}
{{\listlevel\levelnfc0\levelnfcn0\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'07;}}{{\levelnumbers\'01;}}--list-prefix-font-placeholder--\fi-284\ri0\li2272\rin0\lin2272}}
{{\listlevel\levelnfc0\levelnfcn0\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'08;}}{{\levelnumbers\'01;}}--list-prefix-font-placeholder--\fi-284\ri0\li2556\rin0\lin2556}}
{{\listname Evvitor_numbered_2d8e24be-e775-4f0c-a879-1aedb74af9b4 ;}}\listid--list-id-placeholder--}}
";
        /// <summary>
        /// The unnumbered list definition RTF.
        /// </summary>
        public static string UnnumberedListDefinition =
$@"{{\list\listsimple0{{\listlevel\levelnfc23\levelnfcn23\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'95;}}{{\levelnumbers;}}--list-prefix-font-placeholder--\fi-284\ri0\li284\rin0\lin284}}
{{\listlevel\levelnfc23\levelnfcn23\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'95;}}{{\levelnumbers;}}--list-prefix-font-placeholder--\fi-284\ri0\li568\rin0\lin568}}
{{\listlevel\levelnfc23\levelnfcn23\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'95;}}{{\levelnumbers;}}--list-prefix-font-placeholder--\fi-284\ri0\li852\rin0\lin852}}
{{\listlevel\levelnfc23\levelnfcn23\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'95;}}{{\levelnumbers;}}--list-prefix-font-placeholder--\fi-284\ri0\li1136\rin0\lin1136}}
{{\listlevel\levelnfc23\levelnfcn23\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'95;}}{{\levelnumbers;}}--list-prefix-font-placeholder--\fi-284\ri0\li1420\rin0\lin1420}}
{{\listlevel\levelnfc23\levelnfcn23\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'95;}}{{\levelnumbers;}}--list-prefix-font-placeholder--\fi-284\ri0\li1704\rin0\lin1704}}
{{\listlevel\levelnfc23\levelnfcn23\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'95;}}{{\levelnumbers;}}--list-prefix-font-placeholder--\fi-284\ri0\li1988\rin0\lin1988}}
{{\listlevel\levelnfc23\levelnfcn23\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'95;}}{{\levelnumbers;}}--list-prefix-font-placeholder--\fi-284\ri0\li2272\rin0\lin2272}}
{{\listlevel\levelnfc23\levelnfcn23\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace0\levelindent0{{\leveltext\'01\'95;}}{{\levelnumbers;}}--list-prefix-font-placeholder--\fi-284\ri0\li2556\rin0\lin2556}}
{{\listname Evvitor_unnumbered_c8d54271-5e56-4c9e-8dab-fdceed1d5f26 ;}}\listid--list-id-placeholder--}}
";

        /// <summary>
        /// Index of the reverse for cell content format.
        /// </summary>
        private static readonly int REVERSE_INDEX_FOR_CELLCONTENTFORMAT = 4;
        /// <summary>
        /// The nameof value makes the field's text equal its own name, so it can be used as a key
        /// without a separate literal.
        /// </summary>
        static readonly string ColorTableEntries = nameof(ColorTableEntries);
        static readonly string FontTableEntries = nameof(FontTableEntries);

        private static readonly string[] INTERFACESHAPETYPES = new string[] { "ST_PRCS_IF", "ST_PRCS_IF_SIPOC", "STX_MAIN_PROCESS_IF", "STX_SUB_PROCESS_IF" };

        private void GetEntityAndProxy(
            object[] parameterValues,
            out Base.Framework.IEntity entity,
            out Base.Framework.BusinessObjects.ProxyBase proxy) {
            // The first argument may be an entity or a proxy, and whichever is missing is derived
            // from the other. Both null throws.
            entity = parameterValues[0] as Base.Framework.IEntity;
            proxy = parameterValues[0] as Base.Framework.BusinessObjects.ProxyBase;
            if(entity is null && proxy == null) { throw new ArgumentException("First parameter is null, or can't be converted to IEntity or ProxyBase. (permalink)"); }
            if(entity is null) { entity = proxy.PrimaryEntity; }
            // A proxy built from an entity also receives the entity as a shape when it is one, or
            // null otherwise.
            if(proxy is null) { proxy = Base.Framework.BusinessObjects.ProxyBase.Get(_contextToken.Context, entity, entity as Base.Framework.IShape); }
        }
        internal static void GetVersionDependent(
            object[] parameterValues,
            out bool versionDependent) {
            // The second argument is optional and defaults to false. When present it must be a
            // boxed bool; other types are not converted.
            versionDependent = false;
            if(parameterValues.Length > 1)
            {
                var vd = parameterValues[1];
                if(vd is bool)
                {
                    versionDependent = (bool)vd;
                }
                else
                {
                    throw new ArgumentException("Second parameter is null, or can't be converted to bool. (permalink)");
                }
            }
        }
        internal static void GetDisplayTextFormatString(
            object[] parameterValues,
            out string displayTextFormatString) {
            // The third argument is optional and stays null when absent. When present it must be a
            // non-null string, and an empty string is accepted.
            displayTextFormatString = null;
            if(parameterValues.Length > 2)
            {
                var vd = parameterValues[2] as string;
                if(vd != null)
                {
                    displayTextFormatString = vd;
                }
                else
                {
                    throw new ArgumentException("Third parameter is null, or can't be converted to string. (permalink)");
                }
            }
        }


        /// <summary>
        /// The standard inflation.
        /// </summary>
        private static readonly SizeF StandardInflation = new SizeF(40, 40);
        /// <summary>
        /// Holds the render image lock object.
        /// </summary>
        private static readonly object _RENDERIMAGE_LOCK = new object();
        private delegate RectangleF[,] TilesCreator(Plugin.Document.Utilities.ImageData data, SizeF maxTileSize);
    }

    /// <summary>
    /// Orders lists element by element and descends into nested lists. For example, [1,2] &lt;
    /// [1,3], and [1,2] &lt; [1,2,0] by length.
    /// </summary>
    internal sealed class ListComparer : Comparer<System.Collections.IList>
    {
        private readonly System.Collections.IComparer _innerComparer;

        public ListComparer(System.Collections.IComparer comparer)
        {
            this._innerComparer = comparer ?? throw new ArgumentNullException(nameof(comparer));
        }

        public override int Compare(System.Collections.IList x, System.Collections.IList y)
        {
            // Null lists sort first, and two nulls are equal.
            if (x == null && y == null)
            {
                return 0;
            }

            if (x == null)
            {
                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            for (var i = 0; i < x.Count && i < y.Count; i++)
            {
                var subResult = this.GetSubResult(x, y, i);
                if (subResult != 0)
                {
                    return subResult;
                }
            }

            // All shared positions are equal, so the shorter list sorts first; [1] against [1,2,3]
            // gives -2.
            return x.Count - y.Count;
        }

        private int GetSubResult(System.Collections.IList x, System.Collections.IList y, int i)
        {
            var subResult = 0;
            var list1 = x[i] as System.Collections.IList;
            var list2 = y[i] as System.Collections.IList;
            // A nested list always sorts after a scalar at the same position. Two nested lists
            // compare recursively.
            switch (list1 != null)
            {
                case true when list2 != null:
                    subResult = this.Compare(list1, list2);
                    break;
                case true:
                    subResult = 1;
                    break;
                default:
                    if (list2 != null)
                    {
                        subResult = -1;
                        break;
                    }

                    // If the inner comparer throws, for example on incomparable types, the
                    // elements are treated as equal and comparison moves to the next position.
                    try
                    {
                        subResult = this._innerComparer.Compare(x[i], y[i]);
                    }

                    catch
                    {
                    }

                    break;
            }

            return subResult;
        }
    }
}
