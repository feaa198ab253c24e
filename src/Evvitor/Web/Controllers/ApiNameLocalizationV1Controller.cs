/*
 * Exposes a read-only endpoint that lists every API name defined in the storage's invariant
 * strings, with its localized name, description and tooltip for each reporting culture. Get
 * selects strings whose keys end in the API name suffix, strips the suffix to get the localizable
 * key and calls GetLocalization for each culture. Entries with the same API name are merged,
 * keeping one that has a translation.
 */
#pragma warning disable CS1591
using Newtonsoft.Json;
using NSwag.Annotations;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Binders.Api;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.ModelBinding;

namespace Evvitor.Web.Controllers
{
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/apiname")]
    [JsonConfiguration]
    [OpenApiTag("Api Name Localization Api (Version 1)", Description = @"By using this API you can all localizations of the API names.", AddToDocument = true)]
    [OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
    public class ApiNameLocalizationV1Controller : ApiController
    {
        /// <summary>
        /// A key such as "Customer" plus this suffix marks a string whose value is an API name; the
        /// suffix length is later used to strip it back off.
        /// </summary>
        private static string _apiNameSuffix = $".{CultureVariant.ApiName}";

        private static ApiNameLocalization.Localization GetLocalization(IContext context, string key, CultureInfo culture)
        {
            var localizablePropertyName = key.AsLocalizable();

            string localizedDisplayName = localizablePropertyName.GetLocalizedDisplayName(context.Storage, culture);
            // IsLocalized records whether a display name was found before the fallback below
            // replaces a missing one with the raw key.
            bool isLocalized = !string.IsNullOrEmpty(localizedDisplayName);

            if (!isLocalized)
            {
                localizedDisplayName = key;
            }

            string localizedDescription = localizablePropertyName.GetLocalizedDescription(context.Storage, culture);
            string localizedToolTip = localizablePropertyName.GetLocalizedToolTip(context.Storage, culture);

            // Whitespace-only texts become null. Name is null only when the key itself is blank or
            // the found display name is whitespace only, since a missing name was replaced by the
            // key.
            return new ApiNameLocalization.Localization()
            {
                Lcid = culture.LCID,
                Name = string.IsNullOrWhiteSpace(localizedDisplayName) ? null : localizedDisplayName,
                Description = string.IsNullOrWhiteSpace(localizedDescription) ? null : localizedDescription,
                Tooltip = string.IsNullOrWhiteSpace(localizedToolTip) ? null : localizedToolTip,
                IsLocalized = isLocalized
            };
        }

        /// <summary>
        /// Get the translations of the API names.
        /// </summary>
        /// <returns></returns>
        /// <response code="200">All API names will be returned. The operation was successful.</response>
        /// <response code="400">Invalid request.</response>
        [Route("")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, null, Description = "All API names will be returned. The operation was successful.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request.")]
        public IHttpActionResult Get([OpenApiIgnore, ModelBinder(typeof(ApiContextBinder))] IContext context)
        {
            // The null-conditional comparison also rejects a null context.
            if (context?.IsValid != true)
            {
                return BadRequest("Invalid request. Context not valid.");
            }

            // Invariant strings Customer.ApiName="customer" and Client.ApiName="customer" both
            // yield Key "customer"; grouping keeps the entry where any culture is localized,
            // otherwise the first, so each API name appears once.
            var response = new ApiNameLocalizationResponse
            {
                Values = context.GetStrings(System.Globalization.CultureInfo.InvariantCulture)
                    .AllStrings.Where(x => x.Key.EndsWith(_apiNameSuffix))
                    .Select(x => new { Key = x.Key.Substring(0, x.Key.Length - _apiNameSuffix.Length), x.Value.Value })
                    .Select(x => new ApiNameLocalization { Key = x.Value, Values = context.ReportingCultures.Select(c => GetLocalization(context, x.Key, c)).ToList() })
                    .GroupBy(x => x.Key)
                    .Select(x => x.FirstOrDefault(a => a.Values.Any(y => y.IsLocalized)) ?? x.FirstOrDefault())
                    .ToList()
            };

            return Ok(response);
        }

        public class ApiNameLocalizationResponse
        {
            public List<ApiNameLocalization> Values { get; set; }
        }

        public class ApiNameLocalization
        {
            public string Key { get; set; }
            public List<Localization> Values { get; set; }

            public class Localization
            {
                public string Description { get; set; }

                /// <summary>
                /// IsLocalized only drives the group selection in Get and is left out of the JSON.
                /// </summary>
                [JsonIgnore]
                public bool IsLocalized { get; set; }

                public int Lcid { get; set; }
                public string Name { get; set; }
                public string Tooltip { get; set; }
            }
        }
    }
}
#pragma warning restore CS1591
