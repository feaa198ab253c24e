/*
 * Copies the locator of a single link, held in a links-value attribute, into a text attribute on
 * the same entity, and can then delete the source attributes. The settings supply both attribute
 * type names and the delete flag. Run checks that the target type is single-line or multi-line
 * text and picks a links value for each culture, with fallbacks. It then calls ConvertLinksValue
 * for each culture and deletes the source attributes only when every call succeeded.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	public class CopyLinksValueToTextAttribute : CustomEntityOperationBase
	{
		private readonly bool _deleteLinksValue;
		private readonly string _linksValueAttributeType;
		private readonly string _textAttributeType;

		public CopyLinksValueToTextAttribute(OperationSetting settings)
		{
			if (!(settings is null))
			{
				_linksValueAttributeType = settings.TryGetValue("LinksValueAttributeType", out KeyValueSetting linksValueType) ? linksValueType.Value : string.Empty;
				_textAttributeType = settings.TryGetValue("TextAttributeType", out KeyValueSetting textType) ? textType.Value : string.Empty;
				// If DeleteLinksValue is missing or does not parse as a boolean, the field keeps
				// its default of false.
				_deleteLinksValue = settings.TryGetValue("DeleteLinksValue", out KeyValueSetting deletePort) ? (bool.TryParse(deletePort.Value, out bool delete) ? delete : _deleteLinksValue) : _deleteLinksValue;
			}
		}

		public override bool Run(IEntity entity, ConverterOptions options)
		{
			if (entity is null)
			{
				return false;
			}

			var storage = entity.Storage;

			var method = StorageUtility.GetFromApplicationLayerStorage(storage, (ApplicationLayerStorage als) => als.Context.Method);

			// If the text attribute type is not in the method, the entity is left unchanged and
			// the operation reports failure.
			if (!method.AttributeTypes.TryGetValue(_textAttributeType, out IAttributeType attrType))
			{
				return false;
			}

			if (attrType.DataType != AttributeDataType.SingleLineText && attrType.DataType != AttributeDataType.MultiLineText)
			{
				return false;
			}

			bool processSucceeded = true;

			var attributesOnTheObject = entity.GetAttributes(_linksValueAttributeType.YieldThis());
			IAttribute firstLinksValueOfInvariantCulture = attributesOnTheObject.FirstOrDefault(a => a.Culture.LCID == CultureInfo.InvariantCulture.LCID);
			IAttribute firstLinksValue = attributesOnTheObject.FirstOrDefault(a => a.Culture.LCID == ExternalServices.GetDefaultDataCulture(storage).LCID);
			LinksValue invariantCultureLinksValue = firstLinksValueOfInvariantCulture?.Value as LinksValue;
			LinksValue defaultCultureLinkValue = firstLinksValue?.Value as LinksValue;

			// An invariant-culture target gets one value: the invariant links value, or the
			// default data culture's value if there is no invariant one.
			if (attrType.IsInvariantCulture)
			{
				processSucceeded = processSucceeded && ConvertLinksValue(entity, invariantCultureLinksValue ?? defaultCultureLinkValue, CultureInfo.InvariantCulture);
			}
			else
			{
				//Go through all cultures and create the attribute text for each culture or based on the default attribute
				foreach (var culture in storage.GetDataCultures())
				{
					IAttribute firstLinksValueOfCulture = attributesOnTheObject.FirstOrDefault(a => a.Culture.LCID == culture.LCID);
					LinksValue cultureLinksValue = firstLinksValueOfCulture?.Value as LinksValue;

					// The fallback order for each culture is that culture, then the default data
					// culture, then invariant. Because of the && short-circuit, once one culture
					// fails, the later cultures are not converted at all.
					processSucceeded = processSucceeded && ConvertLinksValue(entity, cultureLinksValue ?? defaultCultureLinkValue ?? invariantCultureLinksValue, culture);
				}
			}

			//Delete only if the conversion was successful
			if (processSucceeded && _deleteLinksValue)
			{
				foreach (var attr in attributesOnTheObject)
				{
					// Every attribute of the links-value type on the entity is deleted, across all
					// cultures, not just the ones that were read.
					storage.Delete(attr.PrimaryKey);
				}
			}

			return processSucceeded;
		}

		/// <summary>
		/// Create attribute value with the information of the link value
		/// </summary>
		/// <param name="entity">The entity who will receive the attribute value.</param>
		/// <param name="linksValue">The links value with the data which will be copied.</param>
		/// <param name="culture">The culture of the attribute.</param>
		/// <returns><see langword="false"/> if the links value holds more than one link, otherwise <see langword="true"/>.</returns>
		private bool ConvertLinksValue(IEntity entity, LinksValue linksValue, CultureInfo culture)
		{
			if (linksValue is null)
			{
				return true;
			}

			if (linksValue.Links.IsEmpty())
			{
				return true;
			}

			// More than one link counts as a failure, so the source attributes are not deleted.
			if (linksValue.Links.Count() > 1)
			{
				return false;
			}

			var firstLink = linksValue.Links.FirstOrDefault();
			var locatorValue = firstLink.Locator;

			// A blank locator counts as success but writes nothing. Deletion can therefore still
			// remove the source even though no text was written.
			if (string.IsNullOrWhiteSpace(locatorValue))
			{
				return true;
			}

			StorageUtility.SetAttributeValue(entity, _textAttributeType, culture, locatorValue);
			return true;
		}
	}
}
