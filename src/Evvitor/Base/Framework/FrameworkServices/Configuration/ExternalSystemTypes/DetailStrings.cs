/*
 * Holds the localized strings of one item and, for a chosen variant, picks one text for each data
 * culture of a context.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class DetailStrings
	{
		[XmlElement("String")]
		public SyncableLinkedList<DetailString> Strings { get; set; }

		internal IDictionary<CultureInfo, string> GetDescriptions(IContext context)
		{
			return GetStrings(context, CultureVariant.Description);
		}

		internal IDictionary<CultureInfo, string> GetNames(IContext context)
		{
			return GetStrings(context, CultureVariant.Standard);
		}

		internal IDictionary<CultureInfo, string> GetToolTips(IContext context)
		{
			return GetStrings(context, CultureVariant.ToolTip);
		}

		/// <summary>
		/// Indexes the strings of the requested variant by LCID, then maps each culture in
		/// context.DataCultures to its own string or, when it has none, to a copy of the LCID 1033
		/// string. For example, with strings for 1033 and 1031 and data cultures 1031 and 1036,
		/// 1036 gets the 1033 text. If the variant has no strings, the result is an empty map.
		/// </summary>
		private IDictionary<CultureInfo, string> GetStrings(IContext context, CultureVariant cultureVariant)
		{
			// ToDictionary throws if two strings of this variant share an LCID, and Where throws
			// if Strings is null.
			var strings = Strings.Where(s => s.Variant == cultureVariant).ToDictionary(s => s.Lcid);
			if (strings.IsEmpty())
			{
				return new Dictionary<CultureInfo, string>();
			}
			// The final ToDictionary is keyed by culture, so a culture listed twice in
			// DataCultures throws.
			return context.DataCultures.Select(c =>
			{
				if (strings.ContainsKey(c.LCID))
				{
					return strings[c.LCID];
				}
				// If the variant has strings but none for LCID 1033, this lookup throws
				// KeyNotFoundException for any culture without its own string.
				var fallback = strings[1033];
				return new DetailString { Culture = c, Variant = fallback.Variant, Value = fallback.Value };
			}).ToDictionary(s => CultureInfo.GetCultureInfo(s.Lcid), s => s.Value);
		}
	}
}
