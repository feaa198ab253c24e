using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{

	/// <summary>
	/// Defines a connection (or relation) between two symbols.
	/// </summary>
	public class Connection
	{
		/// <summary>
		/// Gets or sets the source.
		/// </summary>
		/// <value>The source.</value>
		[XmlAttribute("Source") ]
		public string SourceKey
		{
			// Holds a symbol key as written in the XML Source attribute; it is not resolved here.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the target.
		/// </summary>
		/// <value>The target.</value>
		[XmlAttribute("Target")]
		public string TargetKey
		{
			get;
			set;
		}
	}
}
