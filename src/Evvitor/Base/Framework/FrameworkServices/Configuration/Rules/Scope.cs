/*
 * Defines XML-bound scopes holding observers, and keyed type sets; each container is a get-only
 * list filled by deserialization, with a read-only lookup created in the constructor from that
 * same list instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public class Scope
	{
		public Scope()
		{
			// Observers already exists here because field initializers run before the constructor
			// body; the lookup groups observers by Sender.
			ObserversBySender = Observers.CreateGroupedDictionary(o => o.Sender);
		}

		[XmlAttribute]
		public string Key { get; set; }

		[XmlElement("Observer")]
		public Base.Framework.Utilities.SyncableLinkedList<LayoutFacetViewScopeObserver> Observers { get; } = new Base.Framework.Utilities.SyncableLinkedList<LayoutFacetViewScopeObserver>();

		/// <summary>
		/// Kept out of both XML and JSON output, since its content comes from Observers.
		/// </summary>
		[XmlIgnore, JsonIgnore]
		public ReadOnlyDictionary<string, IEnumerable<LayoutFacetViewScopeObserver>> ObserversBySender { get; private set; }
	}

	/// <summary>
	/// Names a sender and the selection modes on both sides; All is declared as DefaultValue, so
	/// that value is not written.
	/// </summary>
	public class LayoutFacetViewScopeObserver
	{
		[XmlAttribute]
		public string Sender { get; set; }

		[XmlAttribute]
		[System.ComponentModel.DefaultValue(FacetViewSelectionMode.All)]
		public FacetViewSelectionMode Source { get; set; }

		[XmlAttribute]
		[System.ComponentModel.DefaultValue(FacetViewSelectionMode.All)]
		public FacetViewSelectionMode Target { get; set; }
	}

	/// <summary>
	/// Keeps types both in declaration order and in a by-key lookup.
	/// </summary>
	public class TypeSet<T> where T : IKey<string>
	{
		[XmlAttribute("Key")]
		public string Key { get; set; }

		[XmlElement("Type")]
		public Base.Framework.Utilities.SyncableLinkedList<T> OrderedTypes { get; } = new Base.Framework.Utilities.SyncableLinkedList<T>();

		[XmlIgnore]
		public ReadOnlyDictionary<string, T> Types { get; }

		public TypeSet()
		{
			// Keys compare by ordinal, ignoring case, so "Grid" and "GRID" reach the same entry.
			Types = OrderedTypes.CreateDictionary(t => t.Key, StringComparer.OrdinalIgnoreCase);
		}
	}
}
