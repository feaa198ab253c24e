/*
 * Rewrites localised placeholder tokens in OTX_SYSSETTING_EMAIL_TEMPLATE items back to their
 * canonical tokens. Run finds the templates once and passes the same sequence to a Spanish pass
 * and then a French pass. Each pass reads only the attributes of one culture, LCID 1034 or 1036.
 * It applies case-insensitive regex replacements to non-blank values and writes each such value
 * back, whether or not it changed. Run always returns true.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Fixes the placeholder in the OTX_SYSSETTING_EMAIL_TEMPLATE which are used in the rule set.
	/// </summary>
	public class FixPlaceholderInEmailTemplate : CustomStorageOperationBase
	{
		/// <inheritdoc />
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			var templates = StorageFindEntitiesUtility.FindEntities<IItem>(storage,
				typeStringFilter: new HashSet<string>() { "OTX_SYSSETTING_EMAIL_TEMPLATE" },
				permissionType: PermissionType.OpenElement);
			FixSpanishText(templates);
			FixFrenchText(templates);
			return true;
		}

		private void FixFrenchText(IEnumerable<IEntity> templates)
		{
			foreach (var email in templates)
			{
				var attributes = email.GetAttributes(cultures: StorageUtility.YieldThis(CultureInfo.GetCultureInfo(1036)));

				foreach (var att in attributes)
				{
					// Null values are skipped, and other values are converted with ToString before
					// matching, so a non-string value is stored back as text.
					if (att.Value != null)
					{
						var text = att.Value.ToString();
						if (!string.IsNullOrWhiteSpace(text))
						{
							text = Regex.Replace(text, "\\[Link\u00A0: processus\\]", "[Link:Process]", RegexOptions.IgnoreCase);
							text = Regex.Replace(text, @"\[de\]", "[FROM]", RegexOptions.IgnoreCase);
							text = Regex.Replace(text, @"\[titre\]", "[TITLE]", RegexOptions.IgnoreCase);
							text = Regex.Replace(text, @"\[nom\]", "[NAME]", RegexOptions.IgnoreCase);
							// The value is written back under the attribute's own type and
							// culture, so only that culture's text changes.
							StorageUtility.SetAttributeValue(email, att.Type, att.Culture, text);
						}
					}
				}

			}
		}

		private void FixSpanishText(IEnumerable<IEntity> templates)
		{
			foreach (var email in templates)
			{
				var attributes = email.GetAttributes(cultures: StorageUtility.YieldThis(CultureInfo.GetCultureInfo(1034)));

				foreach (var att in attributes)
				{
					if (att.Value != null)
					{
						var text = att.Value.ToString();
						if (!string.IsNullOrWhiteSpace(text))
						{
							text = Regex.Replace(text, @"\[Mensaje\]", "[MESSAGE]", RegexOptions.IgnoreCase);
							text = Regex.Replace(text, @"\[Link: proceso\]", "[Link:Process]", RegexOptions.IgnoreCase);
							text = Regex.Replace(text, @"\[de\]", "[FROM]", RegexOptions.IgnoreCase);
							text = Regex.Replace(text, @"\[tipo\]", "[TYPE]", RegexOptions.IgnoreCase);
							// "[tipo]" and "[tipo de]" do not interfere with each other, because
							// "[tipo]" needs the closing bracket right after "tipo".
							text = Regex.Replace(text, @"\[tipo de\]", "[TYPE]", RegexOptions.IgnoreCase);
							text = Regex.Replace(text, @"\[nombre\]", "[NAME]", RegexOptions.IgnoreCase);
							text = Regex.Replace(text, @"\[título\]", "[TITLE]", RegexOptions.IgnoreCase);
							// Removes the literal text "&amp;#xD;", a doubly escaped
							// carriage-return entity, with no replacement.
							text = Regex.Replace(text, @"&amp;#xD;", "", RegexOptions.IgnoreCase);
							StorageUtility.SetAttributeValue(email, att.Type, att.Culture, text);
						}
					}
				}

			}
		}
	}
}
