/*
 * Abstract base for data inputs and outputs tied to a diagram shape; XmlInclude lets the
 * serializer handle both subclasses. Both constructors advance a static counter shared by every
 * handover, and the shape constructor builds the reference key and id from it.
 */
using System;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
	[XmlInclude(typeof(BpmlDataInput))]
	[XmlInclude(typeof(BpmlDataOutput))]
	public abstract class BpmlDataHandover : BpmlItemAwareElement
	{
		internal IShape Shape { get; set; }

		#region Public Properties
		[XmlAttribute("id")]
		public string Id { get; set; }

		[XmlAttribute("name")]
		public string Name { get; set; }

		[XmlIgnore]
		public string ReferenceOriginKey { get; private set; }

		[XmlIgnore]
		internal string ItemOriginKey { get; private set; }
		#endregion

		#region Private Members

		private static int _count;
		#endregion

		#region Public Methods

		public const string IdPrefixDef = "DataHandover";

		protected BpmlDataHandover()
		{
			Shape = null;
			_count++;
		}

		protected BpmlDataHandover(BpmlDefinitions container, IShape shape)
		{
      Shape = shape;
			ItemOriginKey = shape.Item.OriginKey;
			// Example: with _count at 12 and origin key 'K', ReferenceOriginKey is 'H00012_K' and
			// Id is 'DataHandover_H00012_K', so one item used by several handovers still gets
			// distinct ids.
			ReferenceOriginKey = String.Format("H{0:00000}_{1}", _count, ItemOriginKey);
			Id = "DataHandover_" + ReferenceOriginKey;
			Name = container.GetDisplayName(shape);
			_count++;
		}

		#endregion
	}
}
