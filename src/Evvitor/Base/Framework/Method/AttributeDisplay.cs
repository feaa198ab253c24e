using Evvitor.Base.Framework.Serialization;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines how an attribute of a symbol or bound object should be displayed.
	/// </summary>
	public class AttributeDisplay
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AttributeDisplay"/> class.
		/// </summary>
		public AttributeDisplay()
		{
			// These assignments match the DefaultValue attributes, so a property still at its
			// default is left out when writing XML.
			Alignment = AttributeDisplayAlignment.Center;
			CreationMode = AttributeDisplayCreationMode.Default;
			DisplayFlags = null;
			Font = null;
			OrderNum = 0;
			Port = AttributeDisplayPort.Center;
			Rotation = 0;
			// Defaults to displaying the name attribute when no Type is given in the XML.
			Type = "AT_NAME";
		}

		/// <summary>
		/// Gets or sets the alignment.
		/// </summary>
		/// <value>The alignment.</value>
		[XmlAttribute("Alignment")]
		[DefaultValue(AttributeDisplayAlignment.Center)]
		public AttributeDisplayAlignment Alignment
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the creation mode.
		/// </summary>
		/// <value>The mode to create the attribute display.</value>
		[XmlAttribute("Create")]
		[DefaultValue(AttributeDisplayCreationMode.Default)]
		public AttributeDisplayCreationMode CreationMode
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the display flags.
		/// </summary>
		/// <value>The display flags.</value>
		[XmlArray("DisplayFlags", Order = 0), XmlArrayItem("DisplayFlag")]
		[DefaultValue(null)]
		public AttributeDisplayFlags[] DisplayFlags
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the referenced font key.
		/// </summary>
		/// <value>The font key.</value>
		[XmlAttribute("FontKey")]
		[DefaultValue(null)]
		public string Font
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the offset point for the <see cref="Size"/>.
		/// </summary>
		/// <value>
		/// The offset point for the <see cref="Size"/>.
		/// </value>
		[XmlElement("Offset", Order = 1, Type = typeof(PointFSerializer))]
		[DefaultValue(null)]
		public PointF Offset
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets index in the ordered collection of attribute displays.
		/// </summary>
		/// <value>The index (order number).</value>
		[XmlAttribute("OrderNum")]
		[DefaultValue(0)]
		public int OrderNum
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the port which will be used to dock the attribute display.
		/// </summary>
		/// <value>The type of the port.</value>
		[XmlAttribute("Port")]
		[DefaultValue(AttributeDisplayPort.Center)]
		public AttributeDisplayPort Port
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the rotation.
		/// </summary>
		/// <value>The rotation.</value>
		[XmlAttribute("Rotation")]
		[DefaultValue(0.0f)]
		public float Rotation
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the size of the attribute display.
		/// </summary>
		/// <value>The size.</value>
		[XmlElement("Size", Order = 2, Type = typeof(SizeFSerializer))]
		[DefaultValue(null)]
		public SizeF Size
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the type of the attribute (or derived) meta data value to display.
		/// </summary>
		/// <value>The type of the data.</value>
		/// <remarks>
		/// Do not change this for data bound displays.
		/// </remarks>
		[XmlAttribute("Type")]
		[DefaultValue("AT_NAME")]
		public string Type
		{
			get;
			set;
		}
	}
}
