using System;
using System.ComponentModel;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Flag values start at 65536, leaving the lower bits free.
    /// </summary>
    [Flags, TypeConverter(typeof(DiagramDisplayFlagsTypeConverter))]
    public enum DiagramDisplayFlags
    {
        /// <summary>
        /// No flag set (the renderers' default for diagrams without display flags).
        /// </summary>
        None = 0,

        /// <summary>
        /// Obsolete
        /// </summary>
        [Obsolete("Use ShowBackgroundPicture instead.")]
        ShowBockgroundPicture = 65536,

        /// <summary>
        /// Shares the value of the obsolete misspelled member, so both names mean the same bit.
        /// </summary>
        ShowBackgroundPicture = 65536,

        HideAssignmentSymbols = 131072,

        AttributesOverlapShape = 262144,

        AttributesResizeShape = 524288,

        AttributesAutoLineBreak = 1048576,

        AttributesShortened = 2097152,

        ConnectionsOnlyVertical = 4194304,

        ConnectionsAngular = 8388608,

        NoShadowSymbols = 16777216,

        /// <summary>
        /// Label rendering: labels may overlap (see EnableNameLabelRendering; only one of the two is in effect).
        /// </summary>
        LabelRenderingDisplayOverlapping = 33554432,

        /// <summary>
        /// Label rendering: name labels are limited to the symbol's size.
        /// </summary>
        EnableNameLabelRendering = 67108864
    }
}
