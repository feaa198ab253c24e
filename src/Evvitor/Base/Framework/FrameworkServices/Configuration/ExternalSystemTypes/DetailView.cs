/*
 * Top-level container of detail groups. The serializer fills OrderedGroups from repeated Group
 * elements, and Groups, built in the constructor through CreateDictionary, looks groups up by key
 * ignoring case.
 */
using System;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.ObjectModel;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class DetailView
	{
		public DetailView()
		{
			Groups = OrderedGroups.CreateDictionary(c => c.Key, StringComparer.InvariantCultureIgnoreCase);
		}

		[XmlIgnore]
		public ReadOnlyDictionary<string, DetailGroup> Groups { get; private set; }

		/// <summary>
		/// XmlElement without XmlArray means groups appear directly as repeated Group elements,
		/// with no wrapping element.
		/// </summary>
		[XmlElement("Group")]
		public SyncableLinkedList<DetailGroup> OrderedGroups { get; } = new SyncableLinkedList<DetailGroup>();
	}
}
