/*
 * Helpers shared by the model binders. GetContextToken turns the current principal, context and
 * request values into a ContextToken for one facet and view. GetFacetViewSelection builds on it:
 * when no facet is named, it retries through an entity loaded by a selection key, then lets the
 * view's data source validate the result. GetOrderByAttributes and ParseBool parse sort settings
 * against the context's method. Request values are read only through the getValue delegate, so
 * each caller decides where the keys come from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Web.Binders
{
    public static class BindersUtility
    {
        /// <summary>
        /// Returns null unless the user is a EvvitorPrincipal in the route's required role, the
        /// context is valid and the facet can be resolved.
        /// </summary>
        public static ContextToken GetContextToken(this ControllerContext controllerContext, IContextService contextService, Func<string, string> getValue)
        {
            // Parses the required role of the controller-action route.
            string requiredRole = (string)controllerContext.RouteData.Values["data"] ?? "viewer";

            // Ensures the principal is valid.
            if (!(controllerContext.HttpContext.User is EvvitorPrincipal user) || !user.IsInRole(requiredRole))
            {
                // The required role is the route value "data", defaulting to "viewer". A user who
                // is not an EvvitorPrincipal, or who lacks that role, gets no token.
                return null;
            }

            // Evaluates the context.
            IContext context = contextService.Current;

            if (context == null || !context.IsValid)
            {
                return null;
            }

            // Get the FacetName.
            string facetName = getValue?.Invoke("facetName")
                ?? getValue?.Invoke("selection.facetName")
                ?? (string)controllerContext.RouteData.Values["id"];

            // Get the FacetViewKey.
            string facetViewKey = getValue?.Invoke("facetViewKey")
                ?? getValue?.Invoke("selection.facetViewKey")
                ?? (string)controllerContext.RouteData.Values["render"];

            // Evaluates the Facet.
            if (facetName == null || !context.Facets.TryGetValue(facetName, out Facet facet))
            {
                // Name and key each come from the first non-null of the plain key, the
                // "selection."-prefixed key and the route value. Because ?? only skips null, an
                // empty facetName is used as is rather than falling through to the route id.
                return null;
            }

            // Evaluates the FacetView
            if (facetViewKey == null || !facet.Type.FacetViews.TryGetValue(facetViewKey, out FacetView facetView))
            {
                // A missing or unknown view key falls back to the facet type's DefaultView, not to
                // an error.
                facetView = facet.Type.DefaultView;
            }

            // No token is produced only when even the default view is null. When the view's data
            // source maps to editor mode, the token gets Role.Editor whatever the route role was.
            // Its cancellation token follows client disconnect and is default when there is no
            // HTTP response.
            if (facetView == null)
            {
                return null;
            }

            // Creates the context token.
            return new ContextToken(
                context: context,
                role: facetView.DataSource.MapToEditorMode ? Role.Editor : ApplicationUtility.ParseRole(requiredRole),
                user: user.User,
                facet: facet,
                facetView: facetView,
                filters: ContextUtility.GetFilters(context, controllerContext.GetFilters()),
                cancellationToken: controllerContext?.HttpContext?.Response?.ClientDisconnectedToken ?? default);
        }


        /// <summary>
        /// Tries the token from request values first. If that fails, it takes a context, selection
        /// or version key (plain before "selection."-prefixed, in that order), loads the entity by
        /// origin key, derives its facet and default view, and retries. The selection is then built
        /// from the unprefixed keys only, and whatever the data source's ValidateSelection returns
        /// is the result.
        /// </summary>
        public static FacetViewSelection GetFacetViewSelection(this ControllerContext controllerContext, IContextService contextService, Func<string, string> getValue, Func<string, IEnumerable<string>> getCollectionValue, Func<string, RouteInformation> getRouteInformation = null)
        {
            ContextToken token = GetContextToken(controllerContext, contextService, getValue);
            // Resolve the selection.
            if (token == null)
            {
                // Evaluates the context.
                IContext context = contextService.Current;

                if (context == null || !context.IsValid)
                {
                    return null;
                }

                // Get the SelectionKey.
                string selectionKey = getValue?.Invoke("contextKey")
                    ?? getValue?.Invoke("selection.contextKey")
                    ?? getValue?.Invoke("selectionKey")
                    ?? getValue?.Invoke("selection.selectionKey")
                    ?? getValue?.Invoke("versionKey")
                    ?? getValue?.Invoke("selection.versionKey");

                IEntity entity = null;
                if (!string.IsNullOrWhiteSpace(selectionKey))
                {
                    // For example, with no facetName but versionKey=abc, the first token is null;
                    // the entity with origin key abc is loaded, and its entity type picks the
                    // facet.
                    entity = context.Storage.LoadByOriginKey<IEntity>(selectionKey);

                    if (entity != null)
                    {
                        Facet facet = context.Rules.DetermineFacetByEntityType(entity.Type);

                        string facetName = facet?.Type.Name;
                        string facetViewKey = facet?.Type.DefaultView.Key;

                        // The retry still runs the principal and role checks. The wrapper answers
                        // only "facetName" and "facetViewKey", so a null derived name still falls
                        // through to the request's "selection.facetName" and then the route id.
                        token = GetContextToken(controllerContext, contextService, s =>
                        {
                            switch (s)
                            {
                                case "facetName":
                                    return facetName;
                                case "facetViewKey":
                                    return facetViewKey;
                                default:
                                    return getValue?.Invoke(s);
                            }
                        });
                    }
                }



                // Ensures the token is valid.
                if (token == null)
                {
                    // Reached when no selection key is given, no entity has that origin key, or
                    // the retry also yields no token.
                    return null;
                }
            }

            // Creates the FacetViewSelection object.
            FacetViewSelection selection = new FacetViewSelection(
                token: token,
                contextKey: getValue?.Invoke("contextKey"),
                selectionKey: getValue?.Invoke("selectionKey"),
                variantKey: getValue?.Invoke("variantKey"),
                versionKey: getValue?.Invoke("versionKey"),
                secondaryKeys: getCollectionValue?.Invoke("selectionKeys"),
                routeData: getRouteInformation?.Invoke("routeData"));

            return token.FacetView.DataSource.ValidateSelection(selection);
        }


        /// <summary>
        /// Parses semicolon-separated "Caption,asc" pairs; for example, "Name,true;Date,false"
        /// gives Name with asc true and Date with asc false. Segments without exactly one comma are
        /// dropped, and blank captions are skipped.
        /// </summary>
        public static IEnumerable<OrderByAttribute> GetOrderByAttributes(IContext context, string settingsString)
        {
            if (string.IsNullOrWhiteSpace(settingsString))
            {
                return Enumerable.Empty<OrderByAttribute>();
            }

            // Splits the attribute string.
            var attributeSettings = settingsString.Split(';').Select(s => s.Split(',')).Where(s => s.Length == 2);

            // Ensures there are any values.

            if (attributeSettings.IsEmpty())
            {
                return Enumerable.Empty<OrderByAttribute>();
            }

            // Evaluates the context.

            if (context == null)
            {
                // A null context yields an empty list even when the string parses, because
                // attribute types can't be looked up without its method.
                return Enumerable.Empty<OrderByAttribute>();
            }

            // Parses the attributes.

            List<OrderByAttribute> retVal = new List<OrderByAttribute>();

            foreach (var orderByAttribute in attributeSettings)
            {
                var caption = orderByAttribute[0];
                // Any second part that is not a bool string, such as "asc" or "1", gives asc
                // false.
                var asc = ParseBool(orderByAttribute[1]);

                if (string.IsNullOrWhiteSpace(caption))
                {
                    continue;
                }

                if (!MethodHelper.TryGetAttributeType(context.Method, caption, out var attributeType))
                {
                    // Captions unknown to the context's method are still kept, with the default
                    // data type and IsInvariantCulture false.
                    retVal.Add(new OrderByAttribute(caption, asc, default(AttributeDataType), false));
                }
                else
                {
                    retVal.Add(new OrderByAttribute(caption, asc, attributeType.DataType, attributeType.IsInvariantCulture));
                }
            }

            return retVal;
        }

        /// <summary>
        /// Parses a boolean value; returns false if the value can't be parsed.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool ParseBool(string s)
        {
            // bool.TryParse ignores case and surrounding whitespace, so " TRUE " gives true; null,
            // empty or "1" give false.
            return bool.TryParse(s, out bool x) && x;
        }
    }
}
