using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines the mime-type used for the content of <see cref="Model.BusinessObjects.Document"/> items which match the specified file extension.
	/// </summary>
	public class MimeTypeMapping
	{
		/// <summary>
		/// File extension with a leading point (.) character.
		/// </summary>
		/// <value>The extension.</value>
		[XmlAttribute("Extension")]
		public string Extension
		{
			// Expected with its leading dot, for example ".pdf"; nothing here normalizes the
			// value.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the mime type. (e.g. "application/pdf")
		/// </summary>
		/// <value>The type of the MIME.</value>
		[XmlAttribute("MimeType")]
		public string MimeType
		{
			get;
			set;
		}
	}
}
