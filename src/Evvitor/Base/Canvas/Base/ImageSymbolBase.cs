/*
 * Abstract symbol wrapping a System.Drawing image with a z-index. If it is given an empty size, it
 * sizes itself from the image's pixel dimensions converted by GraphicUtility.ToLoMetric. Disposing
 * the symbol disposes the image, so the symbol owns the image after construction.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Canvas.Base
{
	[DebuggerDisplay("Image, Position = {Position}, Size = {Size}")]
	public abstract class ImageSymbolBase : SymbolBase, IDisposable
	{
		#region Explicit Interface Methods

		#region IDisposable Member

		public void Dispose()
		{
			#region Body

			// Once this runs, the Image instance passed to the constructor can no longer be used
			// by anyone.
			Image?.Dispose();
			GC.SuppressFinalize(this); // prevent finalization since all unmanaged ressources are released

			#endregion
		}
		#endregion

		#endregion

		#region Public Properties

		public override SizeF Size
		{
			get => base.Size;
			set
			{
				// An empty size means both dimensions are zero. A 100 by 50 pixel image then gives
				// the ToLoMetric conversion of (100,50) with no rounding.
				if (value.IsEmpty)
				{
					base.Size = GraphicUtility.ToLoMetric(new SizeF(Image.Size.Width, Image.Size.Height), GraphicUtility.RoundingType.None);
				}
				else
				{
					base.Size = value;
				}
			}
		}
		public int ZIndex { get; private set; }

		#endregion

		#region Internal Properties

		protected internal Image Image { get; }
		/// <summary>
		/// An image symbol has no outline points. Each read returns a new empty array.
		/// </summary>
		internal override PointF[] Points => new PointF[0];

		#endregion

		#region Constructors and Destructors

		internal ImageSymbolBase(CanvasBase canvas, PointF position, SizeF size, Image image, int zIndex, bool addToCanvas)
			: base(canvas, position, size, addToCanvas)
		{
			#region Require

			if (image == null)
			{
				throw new ArgumentNullException();
			}

			#endregion

			Image = image;
			// Assigned after Image, because an empty size makes the setter read the image's
			// dimensions.
			Size = size;
			ZIndex = zIndex;
		}

		#endregion
	}
}
