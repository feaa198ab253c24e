namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	using Evvitor.Base.Framework.Utilities;

	using System;
	using System.Drawing;
	using System.IO;
	using System.Runtime.InteropServices;

	/// <summary>
	/// This utility is used to fix the issue whereby metafiles returned from 64-bit applications are not 
	/// being scaled correctly for inclusion in 32-bit applications/documents.
	/// </summary>
	public static class MetafileUtility
	{
		/// <summary>
		///		struct ENHMETAHEADER 
		///		{ 
		///			 DWORD iType; // Record type EMR_HEADER 
		///			 DWORD nSize; // Record size in bytes 
		///			 RECTL rclBounds; // Inclusive-inclusive bounds in device units 
		///			 RECTL rclFrame; // Inclusive-inclusive Picture Frame of metafile in .01mm units 
		///			 DWORD dSignature; // Signature. Must be ENHMETA_SIGNATURE. 
		///			 DWORD nVersion; // Version number 
		///			 DWORD nBytes; // Size of the metafile in bytes 
		///			 DWORD nRecords; // Number of records in the metafile 
		///			 WORD nHandles; // Number of handles in the handle table 
		///			 WORD sReserved; // Reserved. Must be 0. 
		///			 DWORD nDescription; // Number of chars in the unicode description string 
		///			 DWORD offDescription; // Offset to the metafile description record 
		///			 DWORD nPalEntries; // Number of entries in the metafile palette 
		///			 SIZEL szlDevice; // Size of the reference device in pixels 
		///			 SIZEL szlMillimeters; // Size of the reference device in millimeters 
		///		};
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private class EnhMetaHeader
		{
			internal Rectangle Bounds;
			internal uint DescriptionLength;
			internal uint DescriptionOffset;
			internal Size Device;
			internal Rectangle Frame;
			internal Size Millimeters;
			internal uint NumberOfBytes;
			internal ushort NumberOfHandles;
			internal uint NumberOfPaletteEntries;
			internal uint NumberOfRecords;
			internal ushort Reserved;
			internal uint Signature;
			internal uint Size;
			internal uint Type;
			internal uint Version;
		};

		#region Constructors

		static MetafileUtility()
		{
			_hasScalingValues = false;
			_xScale = 1f;
			_yScale = 1f;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns the scale from the most recent repaired header; false, with 1 and 1, until a
		/// header has been repaired.
		/// </summary>
		public static bool GetLastScalingValues(out float xScale, out float yScale)
		{
			xScale = _xScale;
			yScale = _yScale;
			return _hasScalingValues;
		}

		public static void RepairMetafileHeader(Stream stream, long metafileStartPosition, RectangleF adjustedMetafileBounds)
		{
			// Streams that cannot be read, sought and written are left untouched and the last
			// scaling values are kept.
			if (stream.CanRead && stream.CanSeek && stream.CanWrite)
			{
				var currentPosition = stream.Position;
				stream.Position = metafileStartPosition;
				// The header is read from the bytes at the start position onward, so offsets below
				// are relative to metafileStartPosition.
				byte[] buffer = stream.ToByteArray();
				var header = new EnhMetaHeader();
				// Check if it is an EMF file
				header.Type = BitConverter.ToUInt32(buffer, 0);
				header.Size = BitConverter.ToUInt32(buffer, 4);
				// Record type 1 is the EMF header; 88 bytes covers every field read below up to
				// the millimetre size at offset 84.
				if (header.Type == 1 && header.Size >= 88)
				{
					header.Bounds = GetRectangle(buffer, 8);
					header.Frame = GetRectangle(buffer, 24);
					header.Signature = BitConverter.ToUInt32(buffer, 40);
					header.Version = BitConverter.ToUInt32(buffer, 44);
					header.NumberOfBytes = BitConverter.ToUInt32(buffer, 48);
					header.NumberOfRecords = BitConverter.ToUInt32(buffer, 52);
					header.NumberOfHandles = BitConverter.ToUInt16(buffer, 56);
					header.Reserved = BitConverter.ToUInt16(buffer, 58);
					header.DescriptionLength = BitConverter.ToUInt32(buffer, 60);
					header.DescriptionOffset = BitConverter.ToUInt32(buffer, 64);
					header.NumberOfPaletteEntries = BitConverter.ToUInt32(buffer, 68);
					header.Device = new Size(BitConverter.ToInt32(buffer, 72), BitConverter.ToInt32(buffer, 76));
					header.Millimeters = new Size(BitConverter.ToInt32(buffer, 80), BitConverter.ToInt32(buffer, 84));
					// Scale is the stored device-to-millimetre ratio relative to 72 per inch, e.g.
					// 1920 px over 508 mm gives 1920/508/72*25.4, about 1.33.
					_xScale = (float)header.Device.Width / header.Millimeters.Width / 72 * 25.4f;
					_yScale = (float)header.Device.Height / header.Millimeters.Height / 72 * 25.4f;
					_hasScalingValues = true;
					// The millimetre size is rewritten as if the device were 72 pixels per inch,
					// e.g. 1920 px becomes 677 mm; truncation, not rounding, is applied.
					header.Millimeters.Width = (int)(header.Device.Width / 72d * 25.4);
					header.Millimeters.Height = (int)(header.Device.Height / 72d * 25.4);
					SetBytes(buffer, 80, BitConverter.GetBytes(header.Millimeters.Width));
					SetBytes(buffer, 84, BitConverter.GetBytes(header.Millimeters.Height));
					stream.Position = metafileStartPosition;
					// The whole buffer is written back from the start position, overwriting the
					// header in place and rewriting the rest unchanged.
					stream.Write(buffer, 0, buffer.Length);
				}
				// The caller's stream position is restored whether or not the header was changed.
				stream.Position = currentPosition;
			}
		}

		private static Rectangle GetRectangle(byte[] buffer, int startIndex)
		{
			Point p1 = new Point(BitConverter.ToInt32(buffer, startIndex), BitConverter.ToInt32(buffer, startIndex + 4));
			Point p2 = new Point(BitConverter.ToInt32(buffer, startIndex + 8), BitConverter.ToInt32(buffer, startIndex + 12));
			// EMF rectangles are stored as left, top, right, bottom, converted here to location
			// plus width and height.
			return new Rectangle(p1.X, p1.Y, p2.X - p1.X, p2.Y - p1.Y);
		}
		
		private static void SetBytes(byte[] buffer, int startIndex, byte[] newBytes)
		{
			for (var newBytesIndex = 0; newBytesIndex < newBytes.Length; newBytesIndex++)
			{
				// Overwrites in place starting at startIndex; the caller ensures the buffer is
				// long enough.
				buffer[newBytesIndex + startIndex] = newBytes[newBytesIndex];
			}
		}

		#endregion

		#region Private and protected

		#region Fields

		private static bool _hasScalingValues;
		private static float _xScale;
		private static float _yScale;

		#endregion

		#endregion
	}
}
