/*
 * Flattens one IAttribute into XML attributes holding its type, its culture LCID, its value text
 * and the value's runtime type name with the assembly name. The parameterless constructor lets
 * XmlSerializer create instances when reading.
 */
using System.ComponentModel;
using System.Xml.Serialization;

using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Evvitor
{
	public class EvvitorAttribute
	{
		public EvvitorAttribute()
		{
		}

		public EvvitorAttribute(IAttribute attribute) : this()
		{
			this.Type = attribute.Type;
			this.LCID = attribute.Culture.LCID;

			// A null value becomes an empty string typed as System.Object. For example, an int
			// value 42 gives Value "42" and a DataType of "System.Int32, " followed by its
			// assembly's simple name.
			if (attribute.Value != null)
			{
				this.Value = attribute.Value.ToString();
				var type = attribute.Value.GetType();
				this.DataType = $"{type.FullName}, {type.Assembly.GetName().Name}";
			}
			else
			{
				this.Value = string.Empty;
				var type = typeof(object);
				this.DataType = $"{type.FullName}, {type.Assembly.GetName().Name}";
			}
		}

		[XmlAttribute("dataType")]
		[DefaultValue(null)]
		public string DataType { get; set; }

		[XmlAttribute("culture")]
		[DefaultValue(null)]
		public int LCID { get; set; }

		[XmlAttribute("type")]
		[DefaultValue(null)]
		public string Type { get; set; }

		[XmlAttribute("value")]
		[DefaultValue(null)]
		public string Value { get; set; }
	}
}
