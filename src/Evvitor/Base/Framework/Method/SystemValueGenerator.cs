using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines a system generated value.
	/// </summary>
	public class SystemValueGenerator : ValueGenerator
	{
		/// <summary>
		/// Gets or sets a value indicating
		/// whether the system value shall
		/// create new value on item change.
		/// </summary>
		/// <value><c>true</c> if on changing; otherwise, <c>false</c>.</value>
		[XmlAttribute]
		public bool OnChange
		{
			// Missing OnChange and OnCreate attributes read as false.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether
		/// this system value creates new value on
		/// item creation.
		/// </summary>
		/// <value><c>true</c> if on creation; otherwise, <c>false</c>.</value>
		[XmlAttribute]
		public bool OnCreate
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether the system
		/// value may be changed manually by using the modeller.
		/// </summary>
		/// <value><c>true</c> if the value is readonly in the modeller; otherwise, <c>false</c>.</value>
		/// <remarks>
		/// Without the items attribute this setting is completely inactive and allows easy manual edits.
		/// </remarks>
		[XmlAttribute]
		[DefaultValue(false)]
		public bool ProhibitChangeByViewer
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the type of the <see cref="SystemValue"/>.
		/// </summary>
		/// <value>The type.</value>
		[XmlAttribute]
		public SystemValueGeneratorType Type
		{
			get;
			set;
		}
	}
}
