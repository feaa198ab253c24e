/*
 * Root XML object for an external system type: an AllowMultiple flag, a list of attribute defaults
 * and an optional detail view. The serializer fills OrderedAttributeDefaults from Default elements
 * inside an AttributeDefaults element. AttributeDefaults is a case-insensitive key lookup created
 * from that list in the constructor.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.ObjectModel;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	/// <summary>
	/// The element name and namespace come from ExternalSystemTypeReader constants, so a document
	/// must use that namespace to be read as this type.
	/// </summary>
	[XmlRoot(ExternalSystemTypeReader.ExternalSystemTypeElementName, Namespace = ExternalSystemTypeReader.ExternalSystemTypeNamespace, IsNullable = true)]
	[XmlType(Namespace = ExternalSystemTypeReader.ExternalSystemTypeNamespace)]
	[DotNetFrameworkXmlSerializer(true)]
	public class ExternalSystemType
	{
		public ExternalSystemType()
		{
			AttributeDefaults = OrderedAttributeDefaults.CreateDictionary(c => c.Key, StringComparer.InvariantCultureIgnoreCase);
		}

		[XmlAttribute]
		public bool AllowMultiple { get; set; }

		[XmlIgnore]
		public ReadOnlyDictionary<string, AttributeDefault> AttributeDefaults { get; private set; }

		/// <summary>
		/// The Order values put AttributeDefaults before DetailView. Once any element member uses
		/// Order, XmlSerializer requires every serialized element member to set it.
		/// </summary>
		[XmlArray("AttributeDefaults", Order = 10)]
		[XmlArrayItem("Default")]
		public SyncableLinkedList<AttributeDefault> OrderedAttributeDefaults { get; } = new SyncableLinkedList<AttributeDefault>();

		[XmlElement(Order = 11)]
		public DetailView DetailView { get; set; }
	}
}
