using Evvitor.Base.Framework.Configuration;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Attribute type entry of the meta model; the constructor values mirror the DefaultValue
	/// attributes, so defaults are not written back to XML.
	/// </summary>
	public class AttributeTypeRef : TypeRef
	{
		public AttributeTypeRef()
		{
			Kind = KindType.Optional;
			ValueGenerator = null;
			CopyMode = AttributeCopyMode.Allways;
		}

		/// <summary>
		/// Gets the customization data.
		/// </summary>
		/// <value>The customization data.</value>
		/// <remarks>It is used to transmit the measured text of an attribute to the modeller client.</remarks>
		[XmlIgnore]
		internal Dictionary<string, object> CustomizationData { get; } = new Dictionary<string, object>();

		/// <summary>
		/// Gets or sets the changing event handler definition.
		/// </summary>
		/// <value>The changing event handler.</value>
		[XmlElement("ChangingEventHandler", typeof(AttributeChangingEventHandlerDefinition), Order = 1)]
		public AttributeChangingEventHandlerDefinition ChangingEventHandlerDefinition
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the copy mode for the attribute.
		/// </summary>
		/// <value>The copy mode.</value>
		[XmlAttribute("CopyMode")]
		[DefaultValue(AttributeCopyMode.Allways)]
		public AttributeCopyMode CopyMode
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the mode (kind) of the attribute.
		/// </summary>
		/// <value>The mode.</value>
		[XmlAttribute("Kind")]
		[DefaultValue(KindType.Optional)]
		public KindType Kind
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the selection filter definition.
		/// </summary>
		/// <value>The selection filter.</value>
		[XmlElement("SelectionFilter", typeof(AttributeSelectionFilterDefinition), Order = 2)]
		public AttributeSelectionFilterDefinition SelectionFilterDefinition
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the default value generator.
		/// </summary>
		/// <value>The default value generator.</value>
		/// <remarks>The <see cref="Key"/> is ignored, if the generator is defined as default value.</remarks>
		[XmlElement("SystemValue", typeof(SystemValueGenerator), Order = 0),
		XmlElement("DisplayNameValue", typeof(DisplayNameValueGenerator)),
		XmlElement("DefaultValue", typeof(DefaultValueGenerator)),
		XmlElement("LocalizedDefaultValue", typeof(LocalizedDefaultValueGenerator)),
		XmlElement("ComputedDefaultDateValue", typeof(ComputedDefaultDateValueGenerator)),
		XmlElement("ReleaseBehaviourValue", typeof(ReleaseBehaviourValueGenerator))]
		[DefaultValue(null)]
		public ValueGenerator ValueGenerator
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the value provider definition.
		/// </summary>
		/// <value>The value provider.</value>
		[XmlElement("ValueProvider", typeof(AttributeValueProviderDefinition), Order = 3)]
		public AttributeValueProviderDefinition ValueProviderDefinition
		{
			get;
			set;
		}

		/// <summary>
		/// Shallow copy: the definitions and the generator are shared with the original rather than
		/// duplicated, and CustomizationData is not carried over.
		/// </summary>
		internal AttributeTypeRef Clone()
		{
			return new AttributeTypeRef
			{
				Key = Key,
				CopyMode = CopyMode,
				ChangingEventHandlerDefinition = ChangingEventHandlerDefinition,
				Kind = Kind,
				SelectionFilterDefinition = SelectionFilterDefinition,
				ValueGenerator = ValueGenerator,
				ValueProviderDefinition = ValueProviderDefinition
			};
		}
	}
}
