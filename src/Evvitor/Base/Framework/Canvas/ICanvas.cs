using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.Canvas
{
  /// <summary>
  ///   Interface for Graphics Canvases used by the <see cref="RenderingBase"/>
  /// </summary>
  public interface ICanvas
  {
    BrushInfo Background { get; set; }

    RectangleF Bounds { get; set; }

    /// <summary>
    /// Content type of the rendered output, read together with HasBinaryResult to decide how the
    /// result is delivered.
    /// </summary>
    string ContentType { get; }

    bool HasBinaryResult { get; }

    IEnumerable<ISymbol> Symbols { get; }

    Dictionary<string, ISymbolType> SymbolTypes { get; }

    /// <summary>
    /// When addToCanvas is false, the symbol is created but not added to Symbols.
    /// </summary>
    ISymbol CreateImage(PointF position, SizeF size, Image image, int zIndex, bool addToCanvas = true);

    /// <summary>
    /// Arrowheads are nullable; null means no arrow at that end.
    /// </summary>
    ISymbol CreateLines(PointF[] points, PenInfo pen, ArrowheadInfo? startArrow, ArrowheadInfo? endArrow, string cxnShapeId);

    ISymbol CreatePolygon(PointF[] points, PenInfo pen, BrushInfo brush);

    ISymbol CreateRectangle(PointF position, SizeF size, SizeF curvatureSize, PenInfo pen, BrushInfo brush);

    /// <summary>
    /// The symbol type name must match an entry in SymbolTypes, which is keyed by name.
    /// </summary>
    ISymbol CreateSymbol(string symbolTypeName, PointF position, SizeF size, IEnumerable<PenInfo> pens, IEnumerable<BrushInfo> brushes);

    ISymbolType CreateSymbolType(IShapeType shapeType);

    ISymbolType CreateSymbolType(IAttributeSymbol attributeSymbolType);

    /// <summary>
    /// Rendered output is passed in as a string. Links whose origin key fails the predicate are
    /// removed, and the rest of the text is returned.
    /// </summary>
    string RemoveInvalidLinks(string renderedDiagram, System.Predicate<string> isValidOriginKey);

    /// <summary>
    /// The scaling factor is applied to output within clipBounds. The action is invoked per symbol
    /// as it is saved.
    /// </summary>
    void SaveImage(Stream stream, float scaling, RectangleF clipBounds, System.Action<SymbolSavingArgs> symbolSavingAction);

    /// <summary>
    /// referenceDiagram is optional and defaults to null.
    /// </summary>
    void SaveImage(Stream stream, float scaling, RectangleF clipBounds, System.Action<SymbolSavingArgs> symbolSavingAction, bool noAssignmentSymbol, bool isInEditingMode, IDiagram referenceDiagram = null);

    /// <summary>
    /// Reorders Symbols using the given comparison.
    /// </summary>
    void SortSymbols(System.Comparison<ISymbol> comparison);
  }

  public interface ILabel
  {
    #region Properties

    /// <summary>
    /// Alignment
    /// </summary>
    AttributeDisplayAlignment Alignment { get; set; }

    /// <summary>
    /// Font
    /// </summary>
    FontInfo Font { get; set; }

    /// <summary>
    /// Notebox Brush
    /// </summary>
    BrushInfo NoteBrush { get; set; }

    /// <summary>
    /// Notebox Pen
    /// </summary>
    PenInfo NotePen { get; set; }

    /// <summary>
    /// Offset
    /// </summary>
    PointF Offset { get; set; }

    /// <summary>
    /// Content Text
    /// </summary>
    string PlainText { get; set; }

    /// <summary>
    /// Port
    /// </summary>
    AttributeDisplayPort Port { get; set; }

    /// <summary>
    /// Rotation
    /// </summary>
    float Rotation { get; set; }

    /// <summary>
    /// Size Limit
    /// </summary>
    SizeF SizeLimit { get; set; }

    /// <summary>
    /// Free slot for caller data attached to the label.
    /// </summary>
    object Tag { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Create an Image in the parent symbol
    /// </summary>
    /// <param name="image">Image object</param>
    /// <param name="position">Position</param>
    /// <param name="size">Size</param>
    /// <returns>Symbol with image</returns>
    ISymbol CreateImage(Image image, PointF position, SizeF size);

    /// <summary>
    /// Creates a symbol of the given type inside the label's parent symbol.
    /// </summary>
    ISymbol CreateSymbol(ISymbolType symbolType);

    #endregion
  }

  public interface IFixed
  {
    /// <summary>
    /// Is this "fixed" to a parent sheet as a footer or header?
    /// </summary>
    Fixation Fixation { get; set; }
  }

  /// <summary>
  ///   Behavior for <see cref="ISymbol" />s that are placed on a <see cref="PlaneTypes.Base" /> <see cref="ISymbol" /> which
  ///   depends on their <see cref="ILabel.Port">Port</see>.
  /// </summary>
  /// <seealso cref="ILabel.Port" />
  public interface IPlane
  {
    /// <summary>
    /// Gets the type of the plane.
    /// </summary>
    /// <value>
    /// The type of the plane.
    /// </value>
    PlaneTypes PlaneType { get; set; }
  }

  /// <summary>
  /// Serializable so it can be passed between application domains or persisted.
  /// </summary>
  [System.Serializable]
  public enum SavingState
  {
    Saving,
    Saved
  }
}
