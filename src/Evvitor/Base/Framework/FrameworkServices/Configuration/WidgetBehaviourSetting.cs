using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BehaviourProviders.Widgets;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Class representing the widget behaviour setting of the current context. Extends <see cref="BehaviourSetting"/>
	/// </summary>
	public class WidgetBehaviourSetting : BehaviourSetting
	{
		/// <summary>
		/// Default constructor for <see cref="WidgetBehaviourSetting"/>.
		/// </summary>
		public WidgetBehaviourSetting()
		{
			// Types is built once here from OrderedTypes, keyed by TypeString, so it must be
			// created after the list initializer runs; widgets the XML serializer adds to the list
			// later are expected to reach it through the list.
			Types = OrderedTypes.CreateDictionary(t => t.TypeString);
		}

		/// <summary>
		/// Gets the widget types in their configured order.
		/// </summary>
		[XmlArray("Widgets", Order = 0)]
		[XmlArrayItem("Widget")]
		public SyncableLinkedList<WidgetType> OrderedTypes { get; } = new SyncableLinkedList<WidgetType>();

		/// <summary>
		/// Gets the available widgets.
		/// </summary>
		[XmlIgnore]
		public ReadOnlyDictionary<string, WidgetType> Types
		{
			get;
		}
	}

	/// <summary>
	/// Configuration element designating a widget by its implementing type.
	/// </summary>
	public class WidgetType : ProviderSetting<IWidgetProvider>
	{
		/// <summary>
		/// Namespace used by the base provider setting when a widget type name is given without
		/// one.
		/// </summary>
		private const string NS = "Evvitor.Base.Framework.BehaviourProviders.Widgets";

		/// <inheritdoc />
		[XmlIgnore]
		protected override string DefaultNamespace => NS;

		/// <summary>
		/// Gets/sets the key of this widget type.
		/// </summary>
		[XmlAttribute("Type")]
		public string TypeString { get; set; }
	}
}
