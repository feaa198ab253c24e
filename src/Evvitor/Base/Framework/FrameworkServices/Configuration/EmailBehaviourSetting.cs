/*
 * Lists the configured email types in XML order and also gives a lookup by key that ignores letter
 * case.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
	{
	public class EmailBehaviourSetting : BehaviourSetting
		{
		[XmlArray("Types", Order = 10)]
		[XmlArrayItem("Type")]
		public SyncableLinkedList<EmailType> OrderedTypes { get; } = new SyncableLinkedList<EmailType>();

		public EmailBehaviourSetting()
			{
			// The comparer makes a lookup for "welcome" find the type whose Key is "Welcome".
			Types = OrderedTypes.CreateDictionary(t => t.Key, StringComparer.OrdinalIgnoreCase);
			}

		[XmlIgnore]
		public ReadOnlyDictionary<string, EmailType> Types { get; }

		}
	}
