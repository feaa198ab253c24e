/*
 * Describes one shape type of a diagram through XML attributes: how many inbound and outbound
 * connections it may have, whether it is a singleton or structure building, whether modelling
 * offers it, its kind, object creation mode and shape type.
 */
using Evvitor.Base.Framework.Configuration;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines a shape.
	/// </summary>
	public class ShapeRef : TypeRef
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ShapeRef"/> class.
		/// </summary>
		public ShapeRef()
		{
			// Both maxima start at int.MaxValue, the same as their DefaultValue, so a shape read
			// without these attributes keeps that value while the minima stay 0.
			MaxInbound = int.MaxValue;
			MaxOutbound = int.MaxValue;
			// XmlSerializer does not write a value that equals its DefaultValue, so this
			// constructor value and the DefaultValue of true must agree for a shape to read back
			// unchanged.
			IsAvailableInModelling = true;
		}

		[XmlAttribute("InOutboundSwitchAllowed")]
		[DefaultValue(false)]
		public bool InOutboundSwitchAllowed { get; set; }

		[XmlAttribute("IsAvailableInModelling")]
		[DefaultValue(true)]
		public bool IsAvailableInModelling { get; set; }

		[XmlAttribute("IsSingleton")]
		[DefaultValue(false)]
		public bool IsSingleton { get; set; }

		[XmlAttribute("IsStructureBuilding")]
		[DefaultValue(false)]
		public bool IsStructureBuilding { get; set; }

		[XmlAttribute("Kind")]
		[DefaultValue(KindType.Optional)]
		public KindType Kind { get; set; }

		[XmlAttribute("MaxInbound")]
		[DefaultValue(int.MaxValue)]
		public int MaxInbound { get; set; }

		[XmlAttribute("MaxOutbound")]
		[DefaultValue(int.MaxValue)]
		public int MaxOutbound { get; set; }

		[XmlAttribute("MinInbound")]
		[DefaultValue(0)]
		public int MinInbound { get; set; }

		[XmlAttribute("MinOutbound")]
		[DefaultValue(0)]
		public int MinOutbound { get; set; }

		[XmlAttribute("ObjectCreation")]
		[DefaultValue(ObjectCreationMode.NewItems)]
		public ObjectCreationMode ObjectCreation { get; set; }

		[XmlAttribute("Type")]
		[DefaultValue(ShapeRefType.Unknown)]
		public ShapeRefType Type { get; set; }
	}
}
