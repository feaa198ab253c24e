/*
 * Reference that points back to a BpmlDataObject through dataObjectRef and carries its own id, its
 * own name and a State object that is not serialized. A static counter, advanced by both
 * constructors, keeps ReferenceOriginKey distinct across references to the same data object.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
  public class BpmlDataObjectReference : BpmlItemAwareElement
  {
    public const string IdPrefixDef = "DataObjectReference";
    #region Private Members to set
    private static int _count;
    #endregion

    public BpmlDataObjectReference()
    {
      _count++;
    }

    public BpmlDataObjectReference(BpmlDataObject dataObject, IEntity ioEntity, object state)
    {
      if (dataObject == null)
				throw new ArgumentNullException("dataObject");

			DataObjectId = dataObject.Id;
			ItemOriginKey = dataObject.ItemOriginKey;
			// Example: with _count at 3 and the data object's key 'K', this gives 'D00003_K' and
			// Id 'DataObjectReference_D00003_K'.
			ReferenceOriginKey = String.Format("D{0:00000}_{1}", _count, ItemOriginKey);
			Id = "DataObjectReference_" + ReferenceOriginKey;
			// The name comes from ioEntity rather than the data object, resolved through the data
			// object's container.
			Name = dataObject.Container.GetDisplayName(ioEntity);
			State = state;

			_count++;
    }

		[XmlAttribute("dataObjectRef")]
		public string DataObjectId { get; set; }

		[XmlAttribute("id")]
		public string Id { get; set; }

    [XmlIgnore]
    public string ItemOriginKey { get; private set; }

		[XmlAttribute("name")]
		public string Name { get; set; }

    [XmlIgnore]
    public string ReferenceOriginKey { get; private set; }

    [XmlIgnore]
    public object State { get; set; }
  }
}
