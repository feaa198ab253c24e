/*
 * Collects an entity's attributes for one culture plus the invariant culture into EvvitorAttribute
 * entries, serialized as an extension element. By default it leaves out attributes whose type
 * starts with "application/".
 */
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Globalization;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Serialization.Bpml.Bpml;

namespace Evvitor.Base.Serialization.Bpml.Evvitor
{
	[XmlType(Namespace = Namespaces.SYMEXT)]
	[XmlRoot("evvitorAttributes", Namespace = Namespaces.SYMEXT, IsNullable = true)]
	[DotNetFrameworkXmlSerializer(true)]
	public class EvvitorAttributeList : BpmlExtensionElement
	{
		public EvvitorAttributeList()
		{
		}

		public EvvitorAttributeList(IEntity entity, CultureInfo culture, bool ignoreApplicationAttributes = true) : this()
		{
			// Invariant-culture attributes are requested together with the chosen culture.
			var cultures = new[] { culture, CultureInfo.InvariantCulture };

			foreach (var attribute in entity.GetAttributes(null, cultures))
			{
				if (ignoreApplicationAttributes)
				{
					// Null attributes or types are not skipped here and reach the EvvitorAttribute
					// constructor.
					if (attribute?.Type?.StartsWith("application/") == true)
					{
						continue;
					}
				}

				this.Attributes.Add(new EvvitorAttribute(attribute));
			}
		}

		/// <summary>
		/// Each entry is written as its own repeated "attribute" element, with no wrapping element
		/// around the collection.
		/// </summary>
		[XmlElement("attribute", Type = typeof(EvvitorAttribute), Namespace = Namespaces.SYMEXT)]
		public ObservableCollection<EvvitorAttribute> Attributes { get; } = [];
	}
}
