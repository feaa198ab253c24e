/*
 * Data object built from a diagram item: it keeps the container, copies the item's origin key,
 * derives Id as 'DataObject_' plus that key, and asks the container for the display name.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework;


namespace Evvitor.Base.Serialization.Bpml.Bpml
{
	public class BpmlDataObject : BpmlItemAwareElement
	{
		/// <summary>
		/// This stays null after the parameterless constructor, and BpmlDataObjectReference reads
		/// it to get names.
		/// </summary>
		internal BpmlDefinitions Container { get; }

    public const string IdPrefixDef = "DataObject";

		#region Public Methods

		public BpmlDataObject()
		{
		}

		public BpmlDataObject(BpmlDefinitions container, IItem item)
		{
			Container = container;
			ItemOriginKey = item.OriginKey;
			Id = "DataObject_" + ItemOriginKey;
			Name = container.GetDisplayName(item);
		}

		#endregion

		#region Public Properties

		[XmlAttribute("id")]
		public string Id { get; set; }

		[XmlIgnore]
    public string ItemOriginKey { get; set; }

		[XmlAttribute("name")]
		public string Name { get; set; }

		#endregion
	}
}
