using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	[XmlType(Namespace = "http://schemas.example/configuration/v3")]
	[XmlRoot("EvvitorConfigurationTemplate", Namespace = "http://schemas.example/configuration/v3", IsNullable = true)]
	[DotNetFrameworkXmlSerializer(true)]
	public class EvvitorConfigurationTemplate : IEvvitorConfigurationTemplate
	{
		/// <summary>
		/// One localised text; CultureName is compared with the two-letter language of the current
		/// UI culture, so "de" matches but "de-DE" does not.
		/// </summary>
		public class TemplateTextEntry
		{
			/// <summary>
			/// Gets the name of the culture.
			/// </summary>
			/// <value>The name of the culture.</value>
			[XmlAttribute("Culture")]
			public string CultureName { get; set; }

			/// <summary>
			/// Gets the value.
			/// </summary>
			/// <value>The value.</value>
			[XmlText]
			public string Value { get; set; }
		}

		/// <summary>
		/// Null until set or deserialized; the getter then reports the version of the assembly that
		/// holds this type.
		/// </summary>
		string _appliedVersion;

		/// <summary>
		/// Exposed through Titles without a setter, so the XML serializer adds entries to this same
		/// list.
		/// </summary>
		readonly List<TemplateTextEntry> _titles = new List<TemplateTextEntry>();

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="EvvitorConfigurationTemplate"/> class.
		/// </summary>
		/// <param name="filename">The filename.</param>
		/// <exception cref="ParameterException">When <paramref name="filename"/> is whitespace or null.</exception>
		public EvvitorConfigurationTemplate(string filename)
		{
			// Whitespace counts as missing because Name is derived from the file name below.
			if (string.IsNullOrWhiteSpace(filename))
				throw new ParameterException("filename", ".ctor");

			Filename = filename;
			// For "Process.xml" Name becomes "Process"; it is also the text used when no title or
			// description exists.
			Name = Path.GetFileNameWithoutExtension(filename);
		}

		/// <summary>
		/// Parameterless constructor needed by the XML serializer; Filename and Name stay null
		/// until deserialized.
		/// </summary>
		public EvvitorConfigurationTemplate()
		{
		}

		#endregion Constructors

		#region IEvvitorConfigurationTemplate

		/// <summary>
		/// Gets or sets the applied version.
		/// </summary>
		/// <value>The applied version.</value>
		[XmlAttribute("AppliedVersion")]
		public string AppliedVersion
		{
			get => _appliedVersion ?? string.Format(CultureInfo.InvariantCulture, "{0}", typeof(EvvitorConfigurationTemplate).Assembly.GetName().Version);
			set => _appliedVersion = value;
		}

		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <value>The description.</value>
		[XmlIgnore]
		public string Description
		{
			get
			{
				// Lookup order: the current UI language, then the first entry, then Name.
				var description = Descriptions.FirstOrDefault(t => t.CultureName == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
				if (description == null)
					description = Descriptions.FirstOrDefault();

				if (description != null)
					return description.Value;

				return Name;
			}
		}

		/// <summary>
		/// Gets the descriptions.
		/// </summary>
		/// <value>
		/// The descriptions.
		/// </value>
		[XmlElement("Description", Order = 1)]
		public List<TemplateTextEntry> Descriptions { get; } = new List<TemplateTextEntry>();

		/// <summary>
		/// Gets or sets the filename.
		/// </summary>
		/// <value>The filename.</value>
		[XmlAttribute]
		public string Filename { get; set; }

		/// <summary>
		/// Gets or sets the unique identifier of this template
		/// </summary>
		/// <value>The identifier.</value>
		[XmlAttribute]
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		[XmlAttribute]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the template version.
		/// </summary>
		/// <value>The template version.</value>
		[XmlAttribute("TemplateVersion")]
		public string TemplateVersion { get; set; }

		/// <inheritdoc />
		[XmlIgnore]
		public string Title
		{
			get
			{
				// Same fallback chain as Description: current UI language, first title, then Name.
				var title = _titles.FirstOrDefault(t => t.CultureName == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
				if (title == null)
					title = _titles.FirstOrDefault();

				if (title != null)
					return title.Value;

				return Name;
			}
		}

		/// <summary>
		/// Gets the titles.
		/// </summary>
		/// <value>The titles.</value>
		[XmlElement("Title", Order = 0)]
		public List<TemplateTextEntry> Titles
		{
			get => _titles;
		}

		#endregion

	}
}
