/*
 * A keyed group of detail items read from XML. The serializer fills OrderedItems and picks each
 * item's class from its element name. Items is created once in the constructor from OrderedItems
 * through CreateDictionary, keyed by each item's Key.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.ObjectModel;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class DetailGroup : Localizable
	{
		public DetailGroup()
		{
			// The comparer treats keys that differ only in case, such as "Name" and "name", as the
			// same key.
			Items = OrderedItems.CreateDictionary(i => i.Key, StringComparer.InvariantCultureIgnoreCase);
		}

		[XmlIgnore]
		public ReadOnlyDictionary<string, DetailItemBase> Items { get; private set; }

		/// <summary>
		/// Each element name here maps to one item class. An item class that is not listed here
		/// cannot be read or written inside Items.
		/// </summary>
		[XmlArray("Items", Order = 10)]
		[XmlArrayItem("MultiLineText", typeof(MultiLineText))]
		[XmlArrayItem("SingleLineText", typeof(SingleLineText))]
		[XmlArrayItem("SelectionValue", typeof(SelectionValue))]
		[XmlArrayItem("MultiSelectionValue", typeof(MultiSelectionValue))]
		[XmlArrayItem("Integer", typeof(Integer))]
		[XmlArrayItem("Boolean", typeof(Boolean))]
		[XmlArrayItem("MaskedText", typeof(MaskedText))]
		[XmlArrayItem("Note", typeof(Note))]
		[XmlArrayItem("Html", typeof(Html))]
		public SyncableLinkedList<DetailItemBase> OrderedItems { get; } = new SyncableLinkedList<DetailItemBase>();
	}
}
