/*
 * Holds the shape mappings of one diagram, named by DiagramKey, both as an ordered list that XML
 * serialization reads and writes and as a read-only dictionary keyed by each shape's Key.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines Shape to Symbol mappings for a specific diagram.
	/// </summary>
	public class DiagramMapping
	{
		private readonly ReadOnlyDictionary<string, ShapeRef> _shapes;

		[XmlElement("Shape", Order = 0)]
		public Utilities.SyncableLinkedList<ShapeRef> OrderedShapes { get; } = new Utilities.SyncableLinkedList<ShapeRef>();

		public DiagramMapping()
		{
			// The dictionary view is created from OrderedShapes in the constructor, so the list
			// must already exist when this runs.
			_shapes = OrderedShapes.CreateDictionary(s => s.Key, null);
		}

		[XmlAttribute("DiagramKey")]
		public string DiagramKey { get; set; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, ShapeRef> Shapes => _shapes;
	}
}
