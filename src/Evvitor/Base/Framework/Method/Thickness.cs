using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines the reservation of free space within an <see cref="Shape"/>.
	/// </summary>
	public class Thickness
	{
		/// <summary>
		/// Reservation of space at the bottom in pixels.
		/// </summary>
		/// <value>The bottom.</value>
		[XmlAttribute("Bottom")]
		[DefaultValue(0)]
		public int Bottom
		{
			// The XML attributes default to 0 and are omitted when zero; negative values are not
			// rejected.
			get;
			set;
		}

		/// <summary>
		/// Reservation of space on the left side in pixels.
		/// </summary>
		/// <value>The left.</value>
		[XmlAttribute("Left")]
		[DefaultValue(0)]
		public int Left
		{
			get;
			set;
		}

		/// <summary>
		/// Reservation of space on the right side in pixels.
		/// </summary>
		/// <value>The right.</value>
		[XmlAttribute("Right")]
		[DefaultValue(0)]
		public int Right
		{
			get;
			set;
		}

		/// <summary>
		/// Reservation of space at the top in pixels.
		/// </summary>
		/// <value>The top.</value>
		[XmlAttribute("Top")]
		[DefaultValue(0)]
		public int Top
		{
			get;
			set;
		}
	}
}
