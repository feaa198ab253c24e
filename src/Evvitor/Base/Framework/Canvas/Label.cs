using System.Collections.Generic;
using System.Drawing;

namespace Evvitor.Base.Framework.Canvas
{
  public interface ISymbol
  {
    #region Properties

    /// <summary>
    /// Brushes and pens are arrays so that a symbol can hold several, matching the defaults of its
    /// ISymbolType.
    /// </summary>
    BrushInfo[] Brushes { get; set; }

    /// <summary>
    /// Should the symbol cast a shadow?
    /// </summary>
    bool HasShadow { get; set; }

    /// <summary>
    /// Active symbols highlight their meaning for the current context.
    /// </summary>
    bool IsActive { get; set; }

    /// <summary>
    /// All <see cref="ILabel" />s in the <see cref="LabelArray" />.
    /// </summary>
    IEnumerable<ILabel> Labels { get; }

    PenInfo[] Pens { get; set; }

    PointF Position { get; set; }

    SizeF Size { get; set; }

    /// <summary>
    /// Free slot for caller data attached to the symbol.
    /// </summary>
    object Tag { get; set; }

    #endregion

    #region Methods

    ILabel CreateLabel();

    bool RemoveLabel(ILabel label);

    #endregion
  }

  /// <summary>
  ///   Specifies the shape or container representation and its default colors.
  /// </summary>
  public interface ISymbolType
  {
    #region Properties

    /// <summary>
    /// All default <see cref="BrushInfo" />s of the <see cref="ISymbol" />s of this <see cref="ISymbolType" />.
    /// </summary>
    IEnumerable<BrushInfo> DefaultBrushes { get; }

    /// <summary>
    /// All default <see cref="PenInfo" />s of the <see cref="ISymbol" />s of this <see cref="ISymbolType" />.
    /// </summary>
    IEnumerable<PenInfo> DefaultPens { get; }

    #endregion
  }
}
