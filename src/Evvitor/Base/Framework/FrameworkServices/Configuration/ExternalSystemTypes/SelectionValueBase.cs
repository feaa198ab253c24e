/*
 * Shared base of the selection items. It holds a list of keyed choice values read from a Values
 * element, a case-insensitive lookup built from that list in the constructor, and optional
 * ValuesEndpoint settings.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public abstract class SelectionValueBase : DetailItemBase
	{
		protected SelectionValueBase()
		{
			Values = OrderedValues.CreateDictionary(c => c.Key, StringComparer.InvariantCultureIgnoreCase);
		}

		[XmlIgnore]
		public ReadOnlyDictionary<string, Value> Values { get; private set; }

		[XmlArray("Values", Order = 10)]
		[XmlArrayItem("Value")]
		public SyncableLinkedList<Value> OrderedValues { get; } = new SyncableLinkedList<Value>();

		[XmlElement(Order = 15)]
		public ValuesEndpointSettings ValuesEndpoint { get; set; }

		/// <summary>
		/// Each choice is just a Localizable, carrying a key and its localized strings.
		/// </summary>
		public class Value : Localizable
		{
		}
	}
}
