namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	using System;
	using System.Drawing;

	/// <summary>
	/// A reference device context for recording metafiles: the handle of a GDI device context of a
	/// 1x1 pixel bitmap, released with the bitmap on dispose.
	/// </summary>
	public sealed class HDC : IDisposable
	{
		private readonly Bitmap _bitmap;
		private readonly Graphics _graphics;
		private bool _disposed;

		public HDC()
		{
			_bitmap = new Bitmap(1, 1);
			_graphics = Graphics.FromImage(_bitmap);
			Handle = _graphics.GetHdc();
		}

		/// <summary>
		/// The device context handle, valid until the instance is disposed.
		/// </summary>
		public IntPtr Handle { get; }

		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}

			_disposed = true;
			_graphics.ReleaseHdc(Handle);
			_graphics.Dispose();
			_bitmap.Dispose();
		}
	}
}
