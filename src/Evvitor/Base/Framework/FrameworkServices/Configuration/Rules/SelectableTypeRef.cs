/*
 * Adds to a type reference a list of named filter settings read from Filter elements, plus a
 * lookup by name and culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public class SelectableTypeRef : TypeRef
	{
		/// <summary>
		/// The first entry matching both name and culture wins; when none matches, filter is null
		/// and the result is false.
		/// </summary>
		public bool TryGetFilter(string name, CultureInfo culture, out KeyValueSetting filter)
		{
			filter = Filters.FirstOrDefault(f => f.Name == name && f.Culture == culture);
			return filter != null;
		}

		[XmlElement("Filter")]
		public List<KeyValueSetting> Filters { get; } = new List<KeyValueSetting>();
	}
}
