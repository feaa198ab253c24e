// Stands in for mxConstants of the mxGraph .NET port (namespace com.mxgraph), which no registry serves: the style
// keys and values that the MxGraph canvas writes into the cells' style strings, with mxGraph's spellings.
namespace com.mxgraph
{
    public static class mxConstants
    {
        public const string NONE = "none";

        public const string STYLE_SHAPE = "shape";
        public const string STYLE_IMAGE = "image";
        public const string STYLE_EDGE = "edgeStyle";
        public const string STYLE_ROUNDED = "rounded";
        public const string STYLE_FILLCOLOR = "fillColor";
        public const string STYLE_STROKECOLOR = "strokeColor";
        public const string STYLE_STROKEWIDTH = "strokeWidth";
        public const string STYLE_STARTARROW = "startArrow";
        public const string STYLE_ENDARROW = "endArrow";
        public const string STYLE_ALIGN = "align";
        public const string STYLE_VERTICAL_ALIGN = "verticalAlign";
        public const string STYLE_WHITE_SPACE = "whiteSpace";
        public const string STYLE_OVERFLOW = "overflow";
        public const string STYLE_SPACING = "spacing";
        public const string STYLE_SPACING_TOP = "spacingTop";
        public const string STYLE_FONTCOLOR = "fontColor";
        public const string STYLE_FONTSIZE = "fontSize";
        public const string STYLE_FONTSTYLE = "fontStyle";

        public const string SHAPE_IMAGE = "image";
        public const string SHAPE_ELLIPSE = "ellipse";
        public const string ARROW_BLOCK = "block";

        public const string ALIGN_LEFT = "left";
        public const string ALIGN_CENTER = "center";
        public const string ALIGN_RIGHT = "right";
        public const string ALIGN_TOP = "top";
    }
}
