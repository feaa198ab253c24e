/*
 * Turns on the legacy SAML single sign-on item, found by a fixed origin key, and hides the
 * standard default login item, but only when the SAML item has an entity ID, metadata links and a
 * single sign-on URL. Run returns false and changes nothing when any of these is missing. It
 * returns true once the SAML item's enabled and visible flags are set, whether or not the standard
 * item exists.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class ActivateSamlLegacySettingsIfMaintained : CustomStorageOperationBase
    {
        private const string SamlLegacyOriginKey = "5C723A67-D312-45BD-B733-87466F418201";
        private const string StandardDefaultOriginKey = "AFEBDA56-E400-4CD1-8642-3F3756ED16A1";

        public static IItem GetSamlLegacyItem(IStorage storage)
        {
            return StorageUtility.LoadByOriginKey<IItem>(storage, SamlLegacyOriginKey);
        }

        public static IItem GetStandardDefaultItem(IStorage storage)
        {
            return StorageUtility.LoadByOriginKey<IItem>(storage, StandardDefaultOriginKey);
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var singleSignOnItem = GetSamlLegacyItem(storage);
            if (singleSignOnItem == null)
            {
                return false;
            }

            var entityId = singleSignOnItem.GetAttributeValue<string>("ATX_SAML_IDP_ENTITY_ID");
            if (string.IsNullOrWhiteSpace(entityId))
            {
                return false;
            }

            var metaData = singleSignOnItem.GetAttributeValue<LinksValue>("ATX_SAML_IDP_METADATA");
            // A null metadata value gives null, which is not false, so it bails out just like an
            // empty link list. Only a non-empty link list passes.
            if (metaData?.Links.IsEmpty() != false)
            {
                return false;
            }

            var singleSignOnUrl = singleSignOnItem.GetAttributeValue<string>("ATX_SAML_IDP_SINGLESIGNONURL");
            if (string.IsNullOrWhiteSpace(singleSignOnUrl))
            {
                return false;
            }

            singleSignOnItem.SetAttributeValue("ATX_ENABLED", true);
            singleSignOnItem.SetAttributeValue("ATX_IS_VISIBLE", true);

            // The SAML item stays enabled even when there is no standard default item to switch
            // off.
            var standardLoginItem = GetStandardDefaultItem(storage);
            if (standardLoginItem == null)
            {
                return true;
            }

            standardLoginItem.SetAttributeValue("ATX_ENABLED", false);
            standardLoginItem.SetAttributeValue("ATX_IS_VISIBLE", false);
            return true;
        }
    }
}
