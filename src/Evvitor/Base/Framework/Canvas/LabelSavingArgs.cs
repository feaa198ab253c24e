/*
 * Adds a required label to the symbol saving arguments; a null label throws ArgumentNullException
 * after the base constructor has already checked stream and symbol.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace Evvitor.Base.Framework.Canvas
{
 [Serializable]
 public class LabelSavingArgs : SymbolSavingArgs
 {
  public LabelSavingArgs(Stream stream, bool isSvgCanvas, Encoding encoding, float scaling, RectangleF clipBounds, ISymbol symbol, ILabel label, SavingState state)
   : base(stream, isSvgCanvas, encoding, scaling, clipBounds, symbol, state)
  {
   if (label == null)
    throw new ArgumentNullException();

   Label = label;
  }

  public ILabel Label { get; }

  /// <summary>
  /// Hides the base Symbol property and returns exactly its value.
  /// </summary>
  public ISymbol Symbol
  {
   get { return base.Symbol; }
  }
 }
}
