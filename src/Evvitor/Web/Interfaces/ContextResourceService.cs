/*
 * Resolves two special localization names. A name that matches ContextNameRegex and whose KEY
 * group is "variant" or "name", optionally followed by "." and a CultureVariant member name,
 * yields the current variant's title or the context's name. Every other name, and a null name,
 * yields null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System.Web;
using System.Text.RegularExpressions;
using Evvitor.Base.RegularExpressions;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Web.Interfaces
{
    public class ContextResourceService : IResourceService
    {
        private readonly Regex nameExp = new ContextNameRegex();
        private const string SEPARATOR = ".";

        public int Sequence
        {
            get { return 3; }
        }

        public string ServiceName
        {
	        get { return "Context Resource Service"; }
        }

        public string Localize(IContext context, string name, CultureInfo culture)
        {
            if (name != null)
            {
                var match = nameExp.Match(name);
                if (match.Success)
                {
                    // The KEY group is the only part of the match that is used; the comparison
                    // below already ignores case.
                    var key = match.Groups["KEY"].Value.ToLower();

                    if (IsKeyMatch("variant", key))
                    {
                        // Uses the title from the current variant's metadata and falls back to the
                        // raw variant id when no metadata is found.
                        var variant = VariantMetaData.Get(context.Storage, WebApplication.CurrentVariantId);
                        return variant?.Title ?? WebApplication.CurrentVariantId;
                    }

                    if (IsKeyMatch("name", key))
                    {
                        // Falls back from the name to the id, and then to "???" when both are null
                        // or there is no context.
                        return context?.Name ?? context?.Id ?? "???";
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Produces the bare key and one suffixed form for each CultureVariant member name; for
        /// example, "name" gives "name" followed by "name.&lt;member&gt;" for every member.
        /// </summary>
        private IEnumerable<string> GetAllowedKeys(string referencePattern)
        {
            yield return referencePattern;

            foreach (var variant in Enum.GetNames(typeof(CultureVariant)))
            {
                yield return referencePattern + SEPARATOR + variant;
            }
        }

        private bool IsKeyMatch(string referencePattern, string key)
        {
            // Blank inputs never match; otherwise the key must equal one of the allowed forms
            // under ordinal case-insensitive comparison.
            return !string.IsNullOrWhiteSpace(referencePattern) && !string.IsNullOrWhiteSpace(key) && GetAllowedKeys(referencePattern).Any(k => StringComparer.OrdinalIgnoreCase.Equals(k, key));
        }
    }
}
