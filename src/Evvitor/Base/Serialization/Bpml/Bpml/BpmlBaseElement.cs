/*
 * Gives every derived element a lazily created extension list that code fills through
 * ExtensionElements, while the XmlSerializer reads and writes it through
 * SerializableExtensionElements.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
	public abstract class BpmlBaseElement
	{
		private BpmlExtensionElements _extensionElements;

		protected BpmlBaseElement()
		{
			_extensionElements = null;
		}

		[XmlIgnore]
		public BpmlExtensionElements ExtensionElements
		{
			get
			{
				if (_extensionElements == null)
				{
					_extensionElements = new BpmlExtensionElements();
				}

				return _extensionElements;
			}
		}

		[XmlElement("extensionElements", Order = 1)]
		[DefaultValue(null)]
		public BpmlExtensionElements SerializableExtensionElements
		{
			get
			{
				// Returning null for a missing or empty list, together with DefaultValue(null),
				// keeps an empty extensionElements tag out of the output.
				if (_extensionElements == null || _extensionElements.Elements.Count == 0)
				{
					return null;
				}

				return _extensionElements;
			}

			set
			{
				_extensionElements = value;
			}
		}
	}
}
