/*
 * Read-only bundle of what a symbol writer needs: output stream, canvas kind, text encoding,
 * scaling, clip rectangle, symbol and saving state. Both constructors reject a null stream or
 * symbol with ArgumentNullException and repeat the same assignments. They differ only in whether
 * IsInEditingMode is set.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace Evvitor.Base.Framework.Canvas
{
 [Serializable]
 public class SymbolSavingArgs
 {
  private RectangleF _clipBounds;
  private bool _noAssignmentSymbol;
  private ISymbol _symbol;

  public SymbolSavingArgs(Stream stream, bool isSvgCanvas, Encoding encoding, float scaling, RectangleF clipBounds, ISymbol symbol, SavingState state, bool noAssignmentSymbol = false)
  {
   if (stream == null)
    throw new ArgumentNullException();

   if (symbol == null)
    throw new ArgumentNullException();

   Stream = stream;
   IsSvgCanvas = isSvgCanvas;
   // A null encoding falls back to Encoding.Default, so Encoding is never null afterwards.
   Encoding = encoding ?? Encoding.Default;
   Scaling = scaling;
   _clipBounds = clipBounds;
   _symbol = symbol;
   State = state;

   _noAssignmentSymbol = noAssignmentSymbol;
  }

  public SymbolSavingArgs(Stream stream, bool isSvgCanvas, Encoding encoding, float scaling, RectangleF clipBounds, ISymbol symbol, SavingState state, bool noAssignmentSymbol, bool isInEditingMode)
  {
   if (stream == null)
    throw new ArgumentNullException();

   if (symbol == null)
    throw new ArgumentNullException();

   Stream = stream;
   IsSvgCanvas = isSvgCanvas;
   Encoding = encoding ?? Encoding.Default;
   Scaling = scaling;
   _clipBounds = clipBounds;
   _symbol = symbol;
   State = state;

   _noAssignmentSymbol = noAssignmentSymbol;
   // Only this constructor sets the flag; the first one leaves it false.
   IsInEditingMode = isInEditingMode;
  }

  public RectangleF ClipBounds
  {
   get { return _clipBounds; }
  }

  public Encoding Encoding { get; }
  public bool IsInEditingMode { get; }
  public bool IsSvgCanvas { get; }
  public bool NoAssignmentSymbol { get { return _noAssignmentSymbol; } }
  public float Scaling { get; }
  public SavingState State { get; }
  public Stream Stream { get; }

  public ISymbol Symbol
  {
   get { return _symbol; }
  }
 }
}
