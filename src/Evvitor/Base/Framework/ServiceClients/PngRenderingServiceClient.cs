/*
 * Sends a diagram's SVG to an HTTP rendering endpoint and stores the returned PNG on the diagram
 * as a base64 string in a file-related attribute. The endpoint URL comes from a settings item
 * found by a fixed origin key, searched up the context chain for application-layer storage, and
 * otherwise from an app setting. Before posting, images in the SVG can be fetched with the
 * caller's cookies and embedded as data URIs. The cookies and fallback domain given to the
 * constructor are used only for those image fetches.
 */
namespace Evvitor.Base.Framework.ServiceClients {
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Threading.Tasks;
    using System.Web;
    using FrameworkServices.Configuration.Rules;
    using FrameworkServices.Services;
    using FrameworkServices.Storage.ApplicationLayer;
    using FrameworkServices.Utilities;
    using Evvitor.Base.RegularExpressions;
    using Services;
    using Services.ContextService;
    using Utilities;

    public class PngRenderingServiceClient {
        #region Attribute Keys
        private const string ATX_PNG_RENDERING_ENDPOINT = "ATX_PNG_RENDERING_ENDPOINT";
        #endregion
        #region Origin Keys
        private const string RenderingServiceSettingsOriginKey = "A8D060EB-4BD2-4B40-9451-5019C59B6545";
        #endregion
        #region State
        /// <summary>
        /// Copied onto every image request in InlineImages, so the images are fetched with the
        /// caller's session.
        /// </summary>
        private readonly HttpCookieCollection _cookies;
        /// <summary>
        /// Used as the cookie domain whenever a copied cookie has no domain of its own.
        /// </summary>
        private readonly string _fallbackDomain;
        #endregion
        #region Init
        public PngRenderingServiceClient(HttpCookieCollection cookies, string fallbackDomain) {
            if (cookies == null) {
                throw new ArgumentNullException(nameof(cookies));
            }
            if (fallbackDomain == null) {
                throw new ArgumentNullException(nameof(fallbackDomain));
            }

            _cookies = cookies;
            _fallbackDomain = fallbackDomain;
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Passing the endpoint attribute makes the search skip settings items whose endpoint is
        /// blank. If no item provides a value, the web.config app setting is used instead.
        /// </summary>
        public static string GetRenderingServiceSettingsPngEndpointUrl(IStorage storage) {
            var renderingServiceSettingsItem = GetRenderingServiceSettings(storage, ATX_PNG_RENDERING_ENDPOINT);
            return renderingServiceSettingsItem?.GetAttributeValue<string>(ATX_PNG_RENDERING_ENDPOINT) ?? GetWebConfigFallbackPngEndpointUrl();
        }

        /// <summary>
        /// No attribute filter is passed, so the value is written to the first settings item found.
        /// Nothing is written if there is none.
        /// </summary>
        public static void SetRenderingServiceSettingsPngEndpointUrl(IStorage storage, string value) {
            var renderingServiceSettingsItem = GetRenderingServiceSettings(storage);
            renderingServiceSettingsItem?.SetAttributeValue(ATX_PNG_RENDERING_ENDPOINT, value);
        }

        /// <summary>
        /// For application-layer storage, the search walks from the storage's context through each
        /// BaseContext. It stops when the base is null or is the context itself, which ends the
        /// loop at a root that points to itself. A settings item is accepted only if every named
        /// attribute has a non-whitespace value; otherwise the search goes on to the base context.
        /// Any other storage is searched directly, with no attribute check.
        /// </summary>
        private static IItem GetRenderingServiceSettings(IStorage storage, params string[] attributeTypesWithNonEmptyValuesToPreventInheritance) {
            IItem GetRenderingServiceSettingsItem(IStorage actualStorageToUse) {
                if (actualStorageToUse == null) {
                    return null;
                }
                return actualStorageToUse.LoadByOriginKey<IItem>(RenderingServiceSettingsOriginKey);
            }

            if (!(storage is ApplicationLayerStorage applicationLayerStorage)) {
                return GetRenderingServiceSettingsItem(storage);
            }

            for (IContext context = applicationLayerStorage.Context; context != null;) {
                var renderingServiceSettingsItem = GetRenderingServiceSettingsItem(context.Storage);
                IContext baseContext = context.BaseContext;
                // The base is read before the item is checked, so the continue below still moves
                // on to the next context.
                context = ReferenceEquals(context, baseContext) ? null : baseContext;
                if (renderingServiceSettingsItem == null) {
                    continue;
                }

                bool inheritanceIsOk = true;
                foreach(var attributeType in attributeTypesWithNonEmptyValuesToPreventInheritance) {
                    var attributeValue = renderingServiceSettingsItem.GetAttributeValue<string>(attributeType);
                    // The flag is combined with &= so that one blank attribute rejects the item,
                    // even if the others are filled.
                    inheritanceIsOk &= !String.IsNullOrWhiteSpace(attributeValue);
                }
                if (inheritanceIsOk) {
                    return renderingServiceSettingsItem;
                }
            }
            return null; 
        }

        private static string GetWebConfigFallbackPngEndpointUrl() => ConfigurationManager.AppSettings.Get("PngRenderingServiceEndpointUrl");

        /// <summary>
        /// If either service cannot be found, nothing is rendered and an already completed task is
        /// returned. Otherwise the rendering runs on a thread-pool thread.
        /// </summary>
        public Task RenderAndSavePngAsync(IDiagram validatedDiagram, CultureInfo culture, Role role, string svg, bool inlineImages = true) {
            var contextService = ServiceLocator.Current.GetService<IContextService>(null);
            var userService = ServiceLocator.Current.GetService<IUserService>(null);
            if (contextService == null) {
                return Task.FromResult<Task>(null);
            }

            if (userService == null) {
                return Task.FromResult<Task>(null);
            }

            // HttpContext.Current is not carried over to pool threads. It is captured here and
            // restored inside the task because InlineImages reads the current request to resolve
            // "~/" URLs, and it is cleared afterwards.
            var httpContext = HttpContext.Current;
            return System.Threading.Tasks.Task.Run(() => {
                HttpContext.Current = httpContext;
                try {
                    if (TryRenderPng(validatedDiagram, culture, role, svg, contextService.Current, userService.CurrentUserEntity, out var bytes, inlineImages)) {
                        var base64String = Convert.ToBase64String(bytes);
                        // A successful render stores the PNG under the current culture. A failed
                        // one stores null content with an svg extension in the same attribute.
                        validatedDiagram.SetStringToFileRelatedAttribute("application/x-attribute.rendered-png.related.Fixed", culture, base64String, "png");
                    }
                    else {
                        validatedDiagram.SetStringToFileRelatedAttribute("application/x-attribute.rendered-png.related.Fixed", culture, null, "svg");
                    }
                }
                finally {
                    HttpContext.Current = null;
                }
            });
        }

        /// <summary>
        /// Returns false without throwing when the diagram is null, when no endpoint is configured,
        /// or when any step throws, including the HTTP call and localization. On success, bytes
        /// holds the raw response body as returned.
        /// </summary>
        public bool TryRenderPng(IDiagram diagram, CultureInfo culture, Role role, string svg, IContext context, IUser user, out byte[] bytes, bool inlineImages = true) {
            if (diagram == null) {
                bytes = null;
                return false;
            }

            try {
                string endpointUrl = GetRenderingServiceSettingsPngEndpointUrl(diagram.Storage);

                if (String.IsNullOrWhiteSpace(endpointUrl)) {
                    bytes = null;
                    return false;
                }
                if (inlineImages) {
                    // Images are embedded before localization, so the rendering service receives
                    // data URIs rather than URLs it would need credentials to load.
                    svg = InlineImages(svg);
                }

                // This is a process-wide ServicePointManager setting: the POST is sent without
                // waiting for a 100-Continue reply, and every later request in the process is
                // affected too.
                ServicePointManager.Expect100Continue = false;
                WebRequest request = WebRequest.CreateHttp(endpointUrl);
                request.Method = "POST";

                String localizedDiagramSvgWithHyperlinks = StorageUtility.LocalizeXml(diagram, svg, true, role, context, user, culture);

                // The SVG is localized for the given role, user and culture before its
                // foreign-object fallback texts are removed and the result is posted.
                string svgStringToSend = DiagramUtility.RemoveForeignObjectsFallbackTexts(localizedDiagramSvgWithHyperlinks);

                StreamWriter writer = new StreamWriter(request.GetRequestStream());
                writer.Write(svgStringToSend);
                writer.Flush();

                // GetResponse throws a WebException for error status codes, so only a success
                // response reaches the byte copy; failures land in the catch below.
                using(var response = request.GetResponse()) {
                    using (Stream responseStream = response.GetResponseStream()) {
                        byte[] buffer = StreamUtility.ToByteArray(responseStream);
                        bytes = buffer;
                        return true;
                    }
                }
            }
            catch {
                bytes = null;
                return false;
            }
        }

        /// <summary>
        /// Each regex match is replaced with a plain image element built from the captured x, y,
        /// width, height and image URL. Successfully loaded images are embedded, and everything
        /// else keeps its URL.
        /// </summary>
        private string InlineImages(string svg) {
            return new ReplaceInlineImagesRegex().Replace(
                svg, match => {
                    string x = match.Groups["x"].Value;
                    string y = match.Groups["y"].Value;
                    string width = match.Groups["width"].Value;
                    string height = match.Groups["height"].Value;
                    string imageUrl = match.Groups["imageUrl"].Value;
            
                    string mediaType = "?";
                    try {
                        // An app-relative URL is made absolute against the current request and app
                        // root. Route-value placeholders are then filled in. Example: an app root
                        // of "/app", the URL "~/img/{lang}/a.png" and a route value lang=de give
                        // "<scheme>://<authority>/app/img/de/a.png".
                        if (imageUrl.StartsWith("~/", StringComparison.Ordinal)) {
                            var httpRequest = HttpContext.Current.Request;
                            var appRoot = HttpRuntime.AppDomainAppVirtualPath;
                            imageUrl = httpRequest.Url.Scheme + "://" + httpRequest.Url.Authority + appRoot + imageUrl.Substring(1);
                            foreach(KeyValuePair<string, object> value in HttpContext.Current.Request.RequestContext.RouteData.Values) {
                                imageUrl = imageUrl.Replace("{" + value.Key + "}", Convert.ToString(value.Value));
                            }
                        }
                        WebRequest request = WebRequest.Create(imageUrl);
                        if (request is HttpWebRequest httpWebRequest) {
                            // Only HTTP requests get cookies. Each cookie defaults to path "/" and
                            // to the fallback domain, because a Cookie needs a domain before it
                            // can be added to the container.
                            httpWebRequest.CookieContainer = new CookieContainer();
                            foreach(string key in _cookies.AllKeys) {
                                HttpCookie cookie = _cookies.Get(key);
                                httpWebRequest.CookieContainer.Add(new Cookie(cookie.Name, cookie.Value, cookie.Path ?? "/", cookie.Domain ?? _fallbackDomain));
                            }
                        }
                        using (WebResponse response = request.GetResponse()) {
                            using (var stream = response.GetResponseStream()) {
                                byte[] buffer = StreamUtility.ToByteArray(stream);
                                string base64 = Convert.ToBase64String(buffer);
                                // Only a response whose content type starts with "image/" is
                                // embedded as a data URI. Any other response keeps the link,
                                // already resolved if it was app-relative.
                                if (response.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) {
                                    mediaType = response.ContentType;
                                }
                                else {
                                    return $"<image x=\"{x}\" y=\"{y}\" width=\"{width}\" height=\"{height}\" xlink:href=\"{imageUrl}\"/>";
                                }
                                return $"<image x=\"{x}\" y=\"{y}\" width=\"{width}\" height=\"{height}\" xlink:href=\"data:{mediaType};base64,{base64}\"/>";
                            }
                        }
                    }
                    catch {
                        // On any failure the image keeps its link, which may already have been
                        // resolved from "~/", so one bad image does not stop the others from being
                        // processed.
                        return $"<image x=\"{x}\" y=\"{y}\" width=\"{width}\" height=\"{height}\" xlink:href=\"{imageUrl}\"/>";
                    }
                });
        }
        #endregion
    }
}
