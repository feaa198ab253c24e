/*
 * Normalizes permanent-link items. The stored link properties are deserialized, and any facet view
 * key other than "review", "comparison" or "mytasks" is cleared. The properties are then
 * serialized back to XML, and the new XML is stored together with its freshly computed hash.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services.ContextService;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	public class UpdatePermaLink : CustomEntityOperationBase
	{

		public override bool Run(IEntity entity, ConverterOptions options)
		{
			// Only items of type LNK_PERMANENT are changed. Every such item is rewritten and
			// reported as converted, even when its facet view key was already allowed.
			if (!(entity is IItem item) || item.Type != "LNK_PERMANENT")
			{
				return false;
			}

			var propertiesAsString = item.GetAttributeValue<string>(PermaLink.LinkPropertiesAttributeType, CultureInfo.InvariantCulture);
			var permaLinkProperties = new PermaLinkProperties();
			permaLinkProperties.Deserialize(propertiesAsString);
			switch (permaLinkProperties.FacetViewKey)
			{
				case "review":
				case "comparison":
				case "mytasks":
					break;
				default:
					permaLinkProperties.FacetViewKey = null;
					break;
			}
			// Storing the hash from the same serialization keeps the hash attribute consistent
			// with the rewritten properties.
			propertiesAsString = permaLinkProperties.GetXmlString(out var hash);
			item.SetAttributeValue(PermaLink.LinkPropertiesAttributeType, CultureInfo.InvariantCulture, propertiesAsString);
			item.SetAttributeValue(PermaLink.LinkHashAttributeType, CultureInfo.InvariantCulture, hash);

			return true;
		}
	}
}
