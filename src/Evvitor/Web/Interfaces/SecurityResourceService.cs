/*
 * Resolves special placeholder names matched by SecurityResourceRegex to values about the current
 * user, tenant and storage collection. The regex supplies a KEY group, which is lower-cased and
 * checked through IsKeyMatch. It also supplies an ATTRIBUTE group, used only by the
 * currentuserattribute key. Names that are null, fail to match or carry an unknown key yield null.
 * Its Sequence is 2, lower than the 90 and 100 of the other resource services shown here.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Web.Interfaces
{
    public class SecurityResourceService : IResourceService
    {
        private static string[] COLORS = { "" };

        /// <summary>
        /// One Regex instance per service object is reused for every lookup.
        /// </summary>
        private readonly Regex nameExp = new SecurityResourceRegex();

        public int Sequence
        {
            get { return 2; }
        }

        public string ServiceName
        {
            get { return "Security Resource Service"; }
        }

        public string Localize(IContext context, string name, CultureInfo culture)
        {
            if (name != null)
            {
                var match = nameExp.Match(name);
                if (match.Success)
                {
                    var user = context.Storage.CurrentUserEntity;
                    // Lower-casing makes keys case-insensitive: "CurrentUser.Tooltip" becomes
                    // "currentuser.tooltip", which IsKeyMatch accepts for currentuser.
                    var key = match.Groups["KEY"].Value.ToLower();
                    var attributeString = match.Groups["ATTRIBUTE"].Value;

                    // Matching is exact, so branch order does not matter: currentusername never
                    // falls into the currentuser branch.
                    if (IsKeyMatch("currentuser", key))
                    {
                        if (user == null)
                        {
                            // The Anonymous text is itself passed through localization.
                            return System.Web.LocalizationHelpers.Localize("Anonymous");
                        }

                        // Missing first or last name attributes become empty strings, so a user
                        // with only a last name gets a leading space.
                        return StorageUtility.GetAttributeValue<string>(user, "ATX_FIRST_NAME", "")
                                + " "
                                + StorageUtility.GetAttributeValue<string>(user, "ATX_LAST_NAME", "");
                    }
                    else if (IsKeyMatch("currentuserlang", key))
                    {
                        if (user == null)
                        {
                            // Example: an anonymous visitor under culture de-DE gets the localized
                            // Anonymous text followed by " (DE)".
                            return System.Web.LocalizationHelpers.Localize("Anonymous")
                                + " (" + culture.TwoLetterISOLanguageName.ToUpperInvariant() + ")";
                        }

                        return StorageUtility.GetAttributeValue<string>(user, "ATX_FIRST_NAME", "")
                            + " "
                            + StorageUtility.GetAttributeValue<string>(user, "ATX_LAST_NAME", "")
                            + " (" + culture.TwoLetterISOLanguageName.ToUpperInvariant() + ")";
                    }
                    else if (IsKeyMatch("currentusername", key))
                    {
                        if (user == null)
                        {
                            return System.Web.LocalizationHelpers.Localize("Anonymous");
                        }

                        return user.Name;
                    }
                    else if (IsKeyMatch("currentroles", key))
                    {
                        if (user == null)
                        {
                            // The currentroles and currentuserimage keys return null for an
                            // anonymous user instead of the Anonymous text.
                            return null;
                        } 

                        // Each role is formatted to a string, localized, and joined with ", ".
                        return string.Join(", ", UserUtility.GetRoles(user).Select(m => System.Web.LocalizationHelpers.Localize(string.Format("{0}", m))));
                    }
                    else if (IsKeyMatch("currenttenant", key))
                    {
                        // The as-casts give null instead of throwing when the context does not
                        // implement the storage interfaces.
                        return (context as IStorageContext)?.StorageId;
                    }
                    else if (IsKeyMatch("currentstoragecollection", key))
                    {
                        return (context as IStorageCollectionContext)?.StorageCollectionId;
                    }
                    else if (IsKeyMatch("currentuserid", key))
                    {
                        return user?.OriginKey;
                    }
                    else if (IsKeyMatch("currentuserimage", key))
                    {
                        if (user == null)
                        {
                            return null;
                        }

                        return StorageUtility.GetUserProfileImageUrl(user, 31);
                    }
                    else if (IsKeyMatch("currentuserattribute", key))
                    {
                        // Without a user, this returns the same anonymous text with a language
                        // suffix as currentuserlang.
                        if (user == null || attributeString == null)
                        {
                            return System.Web.LocalizationHelpers.Localize("Anonymous")
                                + " (" + culture.TwoLetterISOLanguageName.ToUpperInvariant() + ")";
                        }

                        IAttributeType attribute;
                        // The attribute name is resolved against context.Method. If that fails,
                        // the branch falls through to the final return null.
                        if (MethodHelper.TryGetAttributeType(context.Method, attributeString, out attribute))
                        {
                            // Attributes marked invariant are read with InvariantCulture and
                            // others with the requested culture. string.Format turns a null value
                            // into an empty string.
                            return string.Format("{0}",
                                StorageUtility.GetAttributeValue(user, attribute.Name, attribute.IsInvariantCulture ? CultureInfo.InvariantCulture : culture));
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts the bare key or the key followed by .accesskey, .description or .tooltip,
        /// compared exactly. Example: for currentuser it accepts currentuser.description.
        /// </summary>
        private bool IsKeyMatch(string referencePattern, string key)
        {
            var isKeyMatch = false;
            // Blank arguments give false.
            if (!string.IsNullOrWhiteSpace(referencePattern) && !string.IsNullOrWhiteSpace(key))
            {
                var patternConnectionWord = ".";
                List<string> targetPatterns = new List<string>() { referencePattern, referencePattern + patternConnectionWord + "accesskey", referencePattern + patternConnectionWord + "description", referencePattern + patternConnectionWord + "tooltip" };

                //Apply direct equal comparison - be aware of 'CurrentUsernameTop', which does not match the above for none tile items
                if (targetPatterns.Contains(key))
                {
                    isKeyMatch = true;
                }
            }

            return isKeyMatch;
        }
    }
}
