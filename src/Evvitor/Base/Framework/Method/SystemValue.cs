using System.Xml.Serialization;


namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines the <see cref="SystemValueGenerator"/> that should be applied on creation and updates.
	/// </summary>
	public class SystemValue
	{
		/// <summary>
		/// Gets or sets the generator name (<see cref="SystemValueGenerator"/>).
		/// </summary>
		/// <value>The generator.</value>
		[XmlAttribute]
		public string Generator
		{
			// Names the generator; both flags default to false when their attributes are missing
			// from the XML.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="SystemValue"/> recalculate on changes.
		/// </summary>
		/// <value><c>true</c> if recalculate on changes; otherwise, <c>false</c>.</value>
		[XmlAttribute]
		public bool OnChange
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether [on create].
		/// </summary>
		/// <value><c>true</c> if [on create]; otherwise, <c>false</c>.</value>
		[XmlAttribute]
		public bool OnCreate
		{
			get;
			set;
		}
	}
}
