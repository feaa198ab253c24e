/*
 * Returns a diagram's PNG image as a Base64 string. A rendering service client creates the image
 * from the SVG held in the diagram's fixed rendered-SVG file attribute. The current HTTP request,
 * when present, supplies the cookies, the host and a role choice, which are passed to the client
 * along with the current user. Anything that is not a diagram, has no SVG or fails to render
 * yields null. IsEmpty performs the full render to decide.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Provides a PNG image created by a rendering service
    /// </summary>
    public class PngImageProvider : IAttributeValueProvider
    {
        /// <inheritdoc/>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        /// <inheritdoc/>
        public object? GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if(entity is not IDiagram diagram)
            {
                return null;
            }

            // The SVG is read with the invariant culture, while the requested culture is passed on
            // to the renderer.
            var svg = diagram.GetStringFromFileRelatedAttribute("application/x-attribute.rendered-svg.related.Fixed", CultureInfo.InvariantCulture);

            if(string.IsNullOrWhiteSpace(svg))
            {
                return null;
            }

            var userService = ServiceLocator.Current.GetService<IUserService>();
            var httpContext = HttpContext.Current;
            var httpRequest = httpContext?.Request;
            // Without a current request, an empty cookie collection, the host "localhost" and an
            // empty path are used, and the empty path leads to the viewer role.
            var httpCookies = httpRequest?.Cookies ?? new HttpCookieCollection();
            var domain = httpRequest?.Url.Host ?? "localhost";
            var isRequestAvailable = httpRequest != null;
            var absolutePath = httpRequest?.Url.ToString().ToLower() ?? string.Empty;
            // Editor is chosen only when the lower-cased URL contains "/editor/" but not
            // "/viewer/". For example, a URL containing both segments renders as viewer.
            var role = absolutePath.Contains("/editor/") && !absolutePath.Contains("/viewer/") ? Role.Editor : Role.Viewer;
            var serviceClient = new ServiceClients.PngRenderingServiceClient(httpCookies, domain);

            if(serviceClient.TryRenderPng(diagram, culture, role, svg, context, userService.CurrentUserEntity, out var pngContent, isRequestAvailable))
            {
                return Convert.ToBase64String(pngContent);
            }

            return null;
        }

        /// <inheritdoc/>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return this.GetValue(context, entity, culture, type) == null;
        }

        /// <inheritdoc/>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object? value)
        {
            throw new NotSupportedException();
        }
    }
}
