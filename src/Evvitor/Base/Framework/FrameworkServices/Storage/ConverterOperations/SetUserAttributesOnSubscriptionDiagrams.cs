/*
 * Normalises each user's related-entities attribute and links the diagrams it names back to the
 * user. Users whose attribute value is null, not a string, or only whitespace are skipped. Each
 * origin key parsed from the normalised text is loaded as a diagram. Every diagram found gets the
 * user's origin key in its related-user attribute, and keys with no matching diagram are ignored.
 * The operation always returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	//Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations.SetUserAttributesOnSubscriptionDiagrams
	public class SetUserAttributesOnSubscriptionDiagrams: CustomStorageOperationBase
	{
		//Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations.SetUserAttributesOnSubscriptionDiagrams.Run(Evvitor.Base.Framework.IStorage, Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.ConverterOptions)
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			IEnumerable<IUser> enumerable = storage.FindEntities<IUser>(null, null, new string[1] { SubscriptionLinkGroup.UserRelatedEntitiesAttributeType }.ToList(), new System.Globalization.CultureInfo[1] { System.Globalization.CultureInfo.InvariantCulture }.ToList(), null, default(bool?), Evvitor.Base.Framework.PermissionType.OpenElement);
			foreach (IUser item in enumerable)
			{
				IAttribute attribute = item.GetAttribute(SubscriptionLinkGroup.UserRelatedEntitiesAttributeType, System.Globalization.CultureInfo.InvariantCulture);
				if (!(attribute?.Value is string text) || string.IsNullOrWhiteSpace(text))
				{
					continue;
				}
				// The value is wrapped in "||" delimiters when they are missing: "abc" becomes
				// "||abc||", and "||abc" also becomes "||abc||".
				if (!text.StartsWith("||", StringComparison.OrdinalIgnoreCase))
				{
					text = "||" + text;
				}
				if (!text.EndsWith("||", StringComparison.OrdinalIgnoreCase))
				{
					text += "||";
				}
				// The text is compared with the stored value so that the attribute is written only
				// when normalisation actually changed it.
				if (!text.Equals(attribute.Value))
				{
					attribute.Value = text;
				}
				// The origin keys are parsed from the normalised text rather than the stored
				// value, so they reflect the added delimiters.
				IEnumerable<string> originKeys = RelatedEntitiesContext.GetOriginKeys(text);
				foreach (string item2 in originKeys)
				{
					IDiagram diagram = StorageUtility.LoadByOriginKey<IDiagram>(storage, item2);
					if (diagram != null)
					{
						// Only the current user's single origin key is passed for each diagram
						// this user references.
						RelatedEntitiesContext.SetOriginKeys(diagram, SubscriptionLinkGroup.DiagramRelatedUserAttributeType, item.OriginKey.YieldThis());
					}
				}
			}
			return true;
		}
	}
}
