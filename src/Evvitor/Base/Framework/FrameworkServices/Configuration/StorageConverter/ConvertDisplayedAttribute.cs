/*
 * Rewraps long attribute values shown on a shape so that lines break near MaximalCharsPerLine
 * characters. Both Run overloads do nothing until a nonzero limit is set. The storage overload
 * applies DoConversion to every shape it finds, and the entity overload only to a shape passed in.
 * DoConversion reads the matching attributes from the shape's item and writes each wrapped value
 * back in the same culture. The result is true when at least one attribute was rewritten.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
	public class ConvertDisplayedAttribute : ConverterEntry
	{
		/// <summary>
		/// Serialized as an XML attribute. The getter reads MaximalCharsPerLineN.Value, so it
		/// throws while no limit is set and may only be read after MaximalCharsPerLineSpecified has
		/// been checked.
		/// </summary>
		[XmlAttribute]
		public int MaximalCharsPerLine
		{
			get
			{
				return MaximalCharsPerLineN.Value;
			}
			set
			{
				MaximalCharsPerLineN = value;
			}
		}

		[XmlIgnore]
		public int? MaximalCharsPerLineN { get; set; }

		/// <summary>
		/// Follows the XmlSerializer Specified convention: while this is false, MaximalCharsPerLine
		/// is left out of the XML.
		/// </summary>
		public bool MaximalCharsPerLineSpecified
		{
			get
			{
				return MaximalCharsPerLineN.HasValue;
			}
		}

		[XmlAttribute]
		[DefaultValue(false)]
		public bool OverwriteExistingLinebreaks { get; set; }

		[XmlAttribute]
		public string Type { get; set; }

		public override bool Run(IStorage context, ConverterOptions options)
		{
			// The Specified check comes first, so the MaximalCharsPerLine getter is never reached
			// without a value. A limit of zero also disables the converter.
			if (!MaximalCharsPerLineSpecified || MaximalCharsPerLine == 0)
			{
				return false;
			}
			var shapes = context.FindEntities<IShape>();

			if (shapes == null || shapes.Count() == 0)
			{
				return false;
			}

			bool performedAnyConversion = false;
			foreach (var shape in shapes)
			{
				if (DoConversion(shape))
				{
					performedAnyConversion = true;
				}
			}

			return performedAnyConversion;
		}

		public override bool Run(IEntity context, ConverterOptions options)
		{
			if (!MaximalCharsPerLineSpecified || MaximalCharsPerLine == 0)
			{
				return false;
			}
			if (!(context is IShape shape))
			{
				return false;
			}

			return DoConversion(shape);
		}

		private bool DoConversion(IShape shape)
		{
			bool performedConversion = false;
			var attributeTypes = Type.YieldThis().ToArray();
			var attributeDisplays = shape.GetAttributeDisplays(attributeTypes);

			// Attributes are processed only when the shape has at least one display of the type,
			// and they are read again for each display.
			foreach (var attributeDisplay in attributeDisplays)
			{
				var attributes = shape?.Item?.GetAttributes(attributeTypes);

				if (attributes != null)
				{
					foreach (var attr in attributes)
					{
						var convertedValueAsString = (attr.Value ?? string.Empty).ToString();
						if (convertedValueAsString.Length > MaximalCharsPerLine)
						{
							// do not touch existing line breaks, unless explicitly requested
							if (convertedValueAsString.IndexOf(System.Environment.NewLine) < 0 || OverwriteExistingLinebreaks)
							{
								// normalize to unix line breaks, to make further processing easier
								convertedValueAsString = convertedValueAsString
									.Replace("\r\n", "\n").Replace("\r", "\n")
									.Replace("\n", " ");
								var result = new List<string>();
								var temp = new System.Text.StringBuilder();
								var charsInLine = 0;
								// Spaces and hyphens act as break points only once a line is full.
								// With a limit of 5, "abcde fgh ij" becomes "abcde" and "fgh ij".
								// The space at the break is dropped, and a hyphen would stay at
								// the end of its line. A word that runs past the limit keeps
								// growing until the next break point.
								for (var i = 0; i < convertedValueAsString.Length; i++)
								{
									if (charsInLine < MaximalCharsPerLine)
									{
										temp.Append(convertedValueAsString[i]);
									}
									else
									{
										if (convertedValueAsString[i] == ' ')
										{
											charsInLine = 0;
										}
										else if (convertedValueAsString[i] == '-')
										{
											temp.Append("-");
											charsInLine = 0;
										}
										else
										{
											temp.Append(convertedValueAsString[i]);
										}

										if (charsInLine == 0)
										{
											result.Add(temp.ToString());
											temp = new System.Text.StringBuilder();
										}
									}

									++charsInLine;
								}
								// Adds the remaining text as a last line unless it is empty.
								if (temp.Length > 0)
								{
									result.Add(temp.ToString());
								}
								convertedValueAsString = string.Join(System.Environment.NewLine, result);
								shape.Item.SetAttributeValue(attr.Type, attr.Culture, convertedValueAsString);
								performedConversion = true;
							}
						}
					}
				}
			}
			return performedConversion;
		}
	}
}
