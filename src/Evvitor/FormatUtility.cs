/*
 * Expands placeholder tokens in text templates against model elements, and renders value changes
 * as HTML comparison markup. A template for a selection goes through three passes in order:
 * literal selection and culture keys, then storage keys from the context, then a regex pass over a
 * proxy. In that last pass each placeholder match is resolved from the proxy's primary entity as a
 * built-in name, a parent or related path that recurses into other proxies, a list of connected
 * item names, or an attribute value with optional format and regex filters. Attribute values are
 * then turned into display text by data type unless the caller asks to keep them raw. The static
 * _formatter regex defines the placeholder grammar for both HasFormat and the main Format
 * overload. The change helpers split old and new values into unchanged, added and removed sets,
 * which Format(changes) renders as a nested div table.
 */
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Threading;
using System;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.RegularExpressions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;

namespace Evvitor
{
    public static class FormatUtility
    {
        /// <summary>
        /// Replacement order matters here. Literal keys go first, storage keys second and proxy
        /// placeholders last, so an earlier pass can't leave text that a later pass reads as a
        /// placeholder. "#name#" is replaced with proxy.Name before proxy.Format runs, so the regex
        /// pass never sees it as an attribute name.
        /// </summary>
        public static string Format(this FacetViewSelection selection, string format)
        {
            format = format.Replace("[contextKey]", selection.ContextKey);
            format = format.Replace("[versionKey]", selection.VersionKey);
            format = format.Replace("[selectionKey]", selection.SelectionKey);
            format = format.Replace("[selectionKeys]", string.Join(",", selection.SelectionKeys.CheckNull()));
            // Uses the LCID of the current thread culture, so en-US gives "1033". The "#lcid#"
            // form below uses the same value.
            format = format.Replace("[lcid]", System.Globalization.CultureInfo.CurrentCulture.LCID.ToString());

            format = format.Replace("#currentUserId#", selection.Token.User.OriginKey);
            format = format.Replace("#contextKey#", selection.ContextKey);
            format = format.Replace("#lcid#", System.Globalization.CultureInfo.CurrentCulture.LCID.ToString());

            // Swaps in the storage and storage collection keys that the token's context carries.
            format = selection.Token.Context.Format(format);

            // The proxy lookup through the data source only runs when placeholders or "#name#"
            // remain. If no proxy is found, the partly replaced text is returned as is.
            if (format.HasFormat() || format.Contains("#name#"))
            {
                ProxyBase proxy;
                if (selection.Token.FacetView.DataSource.TryGetProxy(selection, out proxy))
                {
                    format = format.Replace("#name#", proxy.Name);
                    return proxy.Format(selection.Token, format, selection.RouteData);
                }
            }

            return format;
        }

        /// <summary>
        /// Which keys get replaced depends on the context type. A storage context fills both the
        /// storage key and the collection key. A collection context fills only the collection key.
        /// Any other context leaves the text unchanged.
        /// </summary>
        public static string Format(this IContext context, string format)
        {
            if (context is IStorageContext storageContext)
            {
                format = format.Replace("#storageKey#", storageContext.StorageMetaData.Key);
                format = format.Replace("#storageCollectionKey#", storageContext.StorageCollectionMetaData.Key);
            }
            else if (context is IStorageCollectionContext collectionContext)
            {
                format = format.Replace("#storageCollectionKey#", collectionContext.StorageCollectionMetaData.Key);
            }

            return format;
        }

        /// <summary>
        /// These three overloads forward to the full overload and leave the unused arguments null
        /// or false. A missing token makes the full overload fall back to the current context, and
        /// later to default tokens when parent or related paths appear.
        /// </summary>
        public static string Format(this ProxyBase proxy, string format, RouteInformation routeData = null)
        {
            return Format(proxy, null, null, format, null, false, routeData);
        }

        public static string Format(this ProxyBase proxy, ContextToken token, string format, RouteInformation routeData = null)
        {
            return Format(proxy, token, null, format, null, false, routeData);
        }

        public static string Format(this ProxyBase proxy, System.Globalization.CultureInfo culture, string format, RouteInformation routeData = null)
        {
            return Format(proxy, null, culture, format, null, false, routeData);
        }

        /// <summary>
        /// Returns null for a null proxy and an empty string for a blank format. Otherwise every
        /// _formatter match is replaced with the text that the evaluator below computes.
        /// </summary>
        public static string Format(this ProxyBase proxy, ContextToken token, System.Globalization.CultureInfo culture, string format, VariantMetaData variantMetaData = null, bool keepValueAsIs = false, RouteInformation routeData = null)
        {
            if (proxy == null)
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(format))
            {
                return string.Empty;
            }

            // Both services are lazy, so the service locator is only queried when a branch needs
            // them. When token is null, the context service is resolved at once by the next line.
            var contextService = new Lazy<IContextService>(() => ServiceLocator.Current.GetService<IContextService>());
            var userService = new Lazy<IUserService>(() => ServiceLocator.Current.GetService<IUserService>());

            var context = token?.Context ?? contextService.Value.Current;
            var method = context.Method;
            var entity = proxy.PrimaryEntity;

            // Branches are checked in order, and the first one that matches wins. The order is:
            // parent and related paths on FullName, then built-in names, then OT_/OTX_ connected
            // items, then plain attribute lookup on Name.
            var result = _formatter.Replace(format, (m) =>
            {
                var fullName = m.Groups["FullName"].Value;
                var name = m.Groups["Name"].Value;

                if (fullName.StartsWith("parent.", StringComparison.OrdinalIgnoreCase))
                {
                    // Without a token, a default view token is built for this proxy so that the
                    // data source can look up its parent.
                    return ParentValue(proxy, token ?? ContextToken.CreateDefaultViewContextToken(proxy, userService.Value), culture, fullName, routeData);
                }

                if (fullName.StartsWith("related.", StringComparison.OrdinalIgnoreCase))
                {
                    // Related contexts need a detail view token, which is built from the proxy's
                    // primary entity type hierarchy when none is given.
                    return RelatedValue(proxy, token ?? ContextToken.CreateDetailViewContextToken(proxy, userService.Value, proxy.PrimaryEntityType.InheritanceHierarchy), culture, fullName, keepValueAsIs, routeData);
                }

                if ("#date#".Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Uses local time, formatted as year_month_day with underscores, so the result
                    // is safe to use in file-name-like text.
                    return DateTime.Now.ToString("yyyy_MM_dd");
                }
                if ("#datetime#".Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
                }
                if ("Id".Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return proxy.Id;
                }
                if ("OriginKey".Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return entity.OriginKey;
                }
                if ("PermaLink".Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    // PermaLink and PermaLinkC both produce the container-level link. PermaLinkV
                    // asks for a version-dependent link.
                    return proxy.GetPermaLinkUrl(routeData: routeData);
                }
                if ("PermaLinkV".Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return proxy.GetPermaLinkUrl(true, routeData: routeData);
                }
                if ("PermaLinkC".Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return proxy.GetPermaLinkUrl(routeData: routeData);
                }
                // Only handled when variant metadata is supplied. Otherwise "Variant" falls
                // through to an ordinary attribute lookup. It returns null when variants aren't
                // activated for the proxy's storage.
                if (variantMetaData != null && "Variant".Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!VariantMetaData.IsActivated(proxy.Storage))
                    {
                        return null;
                    }

                    return variantMetaData.Name;
                }
                // Custom formatter for qualifying attended items
                if (name.StartsWith("OT_") || name.StartsWith("OTX_"))
                {
                    // Passes the whole FullName so that an optional ":attribute" suffix reaches
                    // AppendItemNames. Connected items are always used in this path.
                    return AppendItemNames(entity?.YieldThis(), m.Groups["FullName"].Value, method, culture, contextService.Value, userService.Value, true);
                }

                IAttributeType attributeType = null;
                // When the method defines the attribute type, the typed lookup is used. Otherwise
                // the value is fetched by its raw name.
                method?.AttributeTypes.TryGetValue(name, out attributeType);
                var val = attributeType == null ? entity.GetAttributeValue(name, culture) : entity.GetAttributeValue(attributeType, culture);
                
                // Interpolation turns a null value into an empty string, so the later steps always
                // work on a non-null string.
                var stringValue = $"{val}";

                if (m.Groups["Format"].Success)
                {
                    var valueFormat = m.Groups["Format"].Value;
                    // Applies the Format group through EvvitorFormatFormatter. For example, "N2"
                    // on 3.14159 gives "3.14" in the current culture, and "urlencode" URL-encodes
                    // the value.
                    stringValue = string.Format(EvvitorFormatFormatter.Default, "{0:" + valueFormat + "}", val);
                }

                if (m.Groups["Regex"].Success)
                {
                    var regex = m.Groups["Regex"].Value;
                    // Keeps only the first match of the Regex group, or nothing at all. For
                    // example, a digits pattern on "ABC-123" yields "123".
                    var regexMatch = Regex.Match(stringValue, regex);
                    stringValue = regexMatch.Success ? regexMatch.Value : string.Empty;
                }

                if (keepValueAsIs)
                {
                    return stringValue;
                }

                // Converts the raw string into display text by data type, such as the selection
                // label or the names of linked entities.
                return entity.FormatAttributeValue(method, name, stringValue, culture);

            });

            // Strips bracket pairs that became empty only because their placeholder resolved to
            // nothing. For example, "X (P)" with an empty P becomes "X ()", and then "X". Pairs
            // that were already written in the format keep the result untouched.
            if (Regex.IsMatch(result, @"\(\)|\[\]|\{\}") && !Regex.IsMatch(format, @"\(\)|\[\]|\{\}"))
            {
                return Regex.Replace(result, @"\(\)|\[\]|\{\}", string.Empty).Trim();
            }

            return result;
        }

        /// <summary>
        /// Resolves the proxy for the entity from the given context or the current one, then
        /// formats with no token. Parent and related paths therefore get default tokens.
        /// </summary>
        public static string Format<TEntity>(
            this TEntity entity
            , string format
            , IContext context = null
            , System.Globalization.CultureInfo culture = null
            , VariantMetaData variantMetaData = null
            , bool keepValueAsIs = false
            , RouteInformation routeData = null)
            where TEntity : IEntity
        {
            var contextService = new Lazy<IContextService>(() => ServiceLocator.Current.GetService<IContextService>());
            var proxy = ProxyBase.Get(context ?? contextService.Value.Current, entity);

            return proxy.Format(null, culture, format, variantMetaData, keepValueAsIs, routeData);
        }

        /// <summary>
        /// Returns the input unchanged when the entity or method is missing, the name is empty, the
        /// attribute isn't defined by the method, or the data type is not one of the three handled
        /// below.
        /// </summary>
        public static string FormatAttributeValue(this IEntity entity, IMethod method, string attributeName, string attributeValue, System.Globalization.CultureInfo culture)
        {
            if (entity == null || method == null || string.IsNullOrEmpty(attributeName))
            {
                return attributeValue;
            }

            if (!method.AttributeTypes.TryGetValue(attributeName, out var attributeType))
            {
                return attributeValue;
            }

            var output = attributeValue;
            switch (attributeType.DataType)
            {
                case AttributeDataType.Html:
                    // Removes the utf-16 XML declaration that serialized HTML values can start
                    // with.
                    output = output.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "");
                    break;
                case AttributeDataType.SelectionValue:
                    // Maps the stored selection key to its localized label. The output is null
                    // when the key matches no selectable value.
                    var selectableValue = method.GetSelectableValues(attributeType, entity.Type).GetValue(attributeValue);
                    output = selectableValue?.GetLocalizedDisplayName(entity.Storage, culture);
                    break;
                case AttributeDataType.LinkedEntity:
                    // The value can hold several origin keys. Each one is loaded from the entity's
                    // storage and shown by its display name, joined with ", ". Keys that load
                    // nothing are dropped, so two keys with one missing yield a single name.
                    output = string.Join(", ", RelatedEntitiesContext.GetOriginKeys(attributeValue).Select(k => entity.Storage.LoadByOriginKey<IEntity>(k))
                        .Select(e =>
                        {
                            if (e == null)
                            {
                                return null;
                            }

                            return e.GetDisplayName(culture);
                        })
                        .ExcludeNullValues());
                    break;
            }
            return output;
        }

        /// <summary>
        /// Without route data the link targets the "viewer" route. A proxy with a defining shape
        /// always links to that shape's selection in its diagram, whatever versionDependent says.
        /// Otherwise the link targets the primary entity as a version or a container.
        /// </summary>
        public static string GetPermaLinkUrl(this ProxyBase proxy, bool versionDependent = false, RouteInformation routeData = null)
        {
            if (routeData == null)
            {
                routeData = new RouteInformation
                {
                    Data = "viewer",
                };
            }

            var token = versionDependent ? "AVTX_LINK_TO_VERSION" : "AVTX_LINK_TO_CONTAINER";
            var permaLinkProps = proxy.DefiningShape != null
                ? PermaLinkCreateLinkAction.BuildPermaLinkProperties(proxy.Context, routeData, proxy.DefiningShape.Diagram, proxy.DefiningShape.Diagram.OriginKey, proxy.DefiningShape.OriginKey, "AVTX_LINK_TO_SELECTION")
                : PermaLinkCreateLinkAction.BuildPermaLinkProperties(proxy.Context, routeData, proxy.PrimaryEntity, proxy.PrimaryEntity.OriginKey, null, token);

            // Reuses an existing permalink for the same properties, or creates one, and then
            // renders its URL in the proxy's context.
            var permaLink = PermaLinkUtility.GetOrCreatePermaLink(proxy.Context, permaLinkProps);

            return permaLink.GetPermaLinkUrlString(proxy.Context);
        }

        /// <summary>
        /// True when the text contains at least one placeholder that the shared regex recognises.
        /// </summary>
        public static bool HasFormat(this string format)
        {
            return _formatter.IsMatch(format);
        }

        /// <summary>
        /// Custom formatter for qualifying an item by appending the names of automatically attended items.
        /// If all found automatically attended items can be associated with multiple different entities they will all be qualified
        /// </summary>
        private static string AppendItemNames(IEnumerable<IEntity> entities, string name, IMethod method, System.Globalization.CultureInfo culture, IContextService contextService, IUserService userService, bool useConnectedItems = false)
        {
            var result = string.Empty;
            if (entities == null || entities.IsEmpty() || string.IsNullOrWhiteSpace(name) || method == null)
            {
                return result;
            }

            var applicationLayerStorage = entities.First().Storage;
            // Release behaviour is read from the first entity's storage and used for every
            // attended item.
            var releaseBehaviour = applicationLayerStorage.GetFromApplicationLayerStorage(als => als.Context.Behaviours)?.ReleaseBehaviour;

            // Keyed by the name value, so duplicate names collapse. The default string comparer
            // sorts the keys, which puts the joined output in culture-sorted order.
            var distinctResults = new SortedDictionary<string, IEntity>();
            string adjustedName = name;

            // Give the possibility to define which attribute should be used for connected item naming
            string[] parts = name.Split(':');
            // "OT_X:ATTR" splits into the item type "OT_X" and the naming attribute "ATTR".
            // Without a colon, the item type's own naming attribute is used.
            adjustedName = parts[0];
            string connectedItemAttributeType = parts.Length > 1 ? parts[1] : string.Empty;

            foreach (var entity in entities)
            {
                var attendedItems = Enumerable.Empty<IEntity>();
                if (useConnectedItems)
                {
                    if (entity is IItem item)
                    {
                        attendedItems = item.GetConnectedItems(adjustedName);
                    }
                    else if (entity is IDiagram diagram)
                    {
                        // For a diagram, only linked items whose type equals the requested item
                        // type are kept.
                        attendedItems = diagram.GetLinkedItems()
                            .Where(i => i.Type == adjustedName);

                        // If this is an association diagram let's also include linked items behind the defining shape of the association item and it's corners
                        if (diagram.TryGetAssociationDiagram(out var associationDiagram))
                        {
                            var definingItem = diagram.GetItemOfEntity();
                            // Only structure-building shapes of the diagram's own item contribute
                            // their connected items of the requested type.
                            var definingShapes = definingItem != null ? associationDiagram.GetShapesOf(diagram.GetItemOfEntity()).Where(s => s.IsStructureBuilding()) : Enumerable.Empty<IShape>();
                            foreach (var definingShape in definingShapes)
                            {
                                var connectedItems = definingShape.GetConnectedShapes(s => s.Item != null && s.Item.Type == adjustedName).Select(s => s.Item);
                                attendedItems = attendedItems.Union(connectedItems);
                            }

                            // The union can hold the same item reached through several shapes, so
                            // items are made unique by origin key.
                            attendedItems = attendedItems.DistinctBy(i => i.OriginKey);
                        }
                    }
                }
                else
                {
                    attendedItems = entity.YieldThis();
                }

                // In connected mode the requested type drives the item type lookup. Otherwise each
                // entity's own type does.
                string attributeTypeKey = useConnectedItems ? adjustedName : entity.Type;

                foreach (var attendedItem in attendedItems)
                {
                    if (method is IMethod && method.ItemTypes.TryGetValue(attributeTypeKey, out var itemType))
                    {
                        IAttributeType namingAttributeType;
                        if (!string.IsNullOrWhiteSpace(connectedItemAttributeType) && method.TryGetAttributeType(connectedItemAttributeType, out var iAttributeType))
                        {
                            namingAttributeType = iAttributeType;
                        }
                        else
                        {
                            namingAttributeType = itemType.GetNamingAttribute()?.Item2;
                        }

                        if (namingAttributeType == null)
                        {
                            // When no naming attribute resolves, the method returns the empty
                            // string at once, and anything already collected is not returned.
                            return result;
                        }

                        var lastItemVersion = attendedItem;
                        // Check and resolve last version entity if it exists
                        if (contextService != null
                            && userService != null
                            && userService.CurrentUserEntity != null)
                        {
                            // Prefers the latest version visible to the current role and user, and
                            // falls back to the attended item itself when none is found.
                            lastItemVersion = (releaseBehaviour.GetLastVersionEntity(
                                    attendedItem,
                                    contextService.CurrentRole,
                                    userService.CurrentUserEntity,
                                    LastVersionStrategy.DetectFromRole) ?? attendedItem);
                        }

                        // Invariant-culture attributes are read invariantly. Others use the given
                        // culture, or the data culture when none is given. Blank values are
                        // skipped, and only the first item seen for each name is kept.
                        var value = lastItemVersion.GetAttributeValue<string>(namingAttributeType.Key, namingAttributeType.IsInvariantCulture ? System.Globalization.CultureInfo.InvariantCulture : (culture ?? ExternalServices.GetDataCulture()));
                        if (!string.IsNullOrWhiteSpace(value) && !distinctResults.ContainsKey(value))
                        {
                            distinctResults[value] = lastItemVersion;
                        }
                    }
                }
            }

            return string.Join(", ", distinctResults.Keys);
        }

        /// <summary>
        /// Builds a token for a proxy of another facet type. It keeps the old context, role, user,
        /// filters and cancellation, and keeps the same facet view key when that facet type defines
        /// it, falling back to the facet's default view otherwise.
        /// </summary>
        private static ContextToken FindToken(ContextToken oldToken, ProxyBase newProxy)
        {
            var facetType = newProxy.ElementType.FacetType;
            var facet = oldToken.Context.Rules.Facets[facetType.Name];
            var facetView = facetType.FacetViews.TryGetValue(oldToken.FacetView.Key, out var temp) ? temp : facet.DefaultFacetView;
            return new ContextToken(oldToken.Context, oldToken.Role, oldToken.User, facet, facetView, oldToken.Filters, oldToken.CancellationToken);
        }

        private static string ParentValue(ProxyBase proxy, ContextToken token, System.Globalization.CultureInfo culture, string name, RouteInformation routeData = null)
        {
            // The parent is found through the token's data source. A missing parent yields an
            // empty string rather than null.
            var parentProxy = token.FacetView.DataSource.GetParentProxy(token, proxy);
            if (parentProxy == null)
            {
                return string.Empty;
            }

            // Cuts the 7-character "parent." prefix off and wraps the rest as a new placeholder
            // for the parent. For example, "parent.parent.Name" becomes "[parent.Name]" on the
            // parent, which walks up one more level.
            return parentProxy.Format(token, culture, $"[{name.Substring(7)}]", routeData: routeData);
        }

        private static string RelatedValue(ProxyBase proxy, ContextToken token, System.Globalization.CultureInfo culture, string name, bool KeepValueAsIs = false, RouteInformation routeData = null)
        {
            // Cuts the 8-character "related." prefix off. For example, "related.Risks.Name" gives
            // the context "Risks" and the inner format "Name". A path with no second dot returns
            // an empty string.
            var relatedContextFullName = name.Substring(8);
            var index = relatedContextFullName.IndexOf('.');
            if (index == -1)
            {
                return string.Empty;
            }

            var relatedContextName = relatedContextFullName.Substring(0, index);
            var format = relatedContextFullName.Substring(index + 1);

            // Reads the named property through a token extended with the proxy's filters. Anything
            // that is not a RelatedContext counts as missing.
            var value = token.FacetView.DataSource.GetProperty(ContextToken.CreateContextTokenWithExtendedFilters(token, proxy), relatedContextName)?.Getter(proxy, token) as RelatedContext;
            if (value == null)
            {
                return string.Empty;
            }

            // Formats each top-level adapter and each of their child adapters, skipping adapters
            // without a proxy. Each proxy gets a token for its own facet, and the results are
            // joined with ", ".
            return string.Join(", ", value
                .ItemsSource
                .Union(value.ItemsSource.SelectMany(i => i.ChildAdapters))
                .Where(a => a.Proxy != null)
                .Select(a => a.Proxy.Format(FindToken(token, a.Proxy), culture, $"[{format}]", keepValueAsIs: KeepValueAsIs, routeData: routeData)));
        }

        /// <summary>
        /// GetFormat hands back this instance for ICustomFormatter, so string.Format sends every
        /// argument through Format below.
        /// </summary>
        private class EvvitorFormatFormatter : IFormatProvider, ICustomFormatter
        {
            public static EvvitorFormatFormatter Default { get; } = new EvvitorFormatFormatter();

            public string Format(string format, object arg, IFormatProvider formatProvider)
            {
                if (arg == null)
                {
                    // A null argument becomes empty text instead of throwing.
                    return string.Empty;
                }

                if (format == "urlencode")
                {
                    // HttpUtility.UrlEncode encodes spaces as '+' and escapes reserved characters.
                    return HttpUtility.UrlEncode(arg.ToString());
                }
                else if (arg is IFormattable argFormattable)
                {
                    // Formattable values such as numbers and dates use the format string with the
                    // current culture. Everything else falls back to ToString.
                    return argFormattable.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
                }

                return arg.ToString();
            }

            public object GetFormat(Type formatType)
            {
                if (formatType == typeof(ICustomFormatter))
                {
                    return this;
                }

                return null;
            }
        }

        /// <summary>
        /// The header is appended as given. Each change becomes one row with an encoded title
        /// column and a value column. The caller must pass a non-null sequence.
        /// </summary>
        internal static string Format(IEnumerable<Change> changes, string header = null)
        {
            var builder = new StringBuilder();

            builder.Append(header);

            builder.Append("<div class=\"" + CSS_CLASS_TABLE + "\">");
            builder.Append("<div class=\"" + CSS_CLASS_TABLE_BODY + "\">");
            foreach (var change in changes)
            {
                builder.Append("<div class=\"" + CSS_CLASS_TABLE_ROW + "\">");
                builder.Append("<div class=\"" + CSS_CLASS_TABLE_TITLE_COLUMN + "\">" + HttpUtility.HtmlEncode(change.Name) + "</div>");
                builder.Append("<div class=\"" + CSS_CLASS_TABLE_VALUE_COLUMN + "\">");

                switch (change)
                {
                    case AttributeValueChange attributeValueChange:
                        // The current value is written above the previous value in the same value
                        // column.
                        builder.Append(string.Format("<div class=\"{0}\">{1}</div>", CSS_CLASS_TABLE_VALUE_CURRENT, attributeValueChange.CurrentValue));
                        builder.Append(string.Format("<div class=\"{0}\">{1}</div>", CSS_CLASS_TABLE_VALUE_PREVIOUS, attributeValueChange.PreviousValue));
                        break;

                    case RelatedContextChange relatedContextValueChange:
                        builder.Append("<p>");

                        // Added entries come first, then removed, then unchanged, each as an
                        // encoded span whose class marks its state.
                        foreach (var added in relatedContextValueChange.Added)
                        {
                            builder.Append("<span class=\"PZ-Comparison-Value-Added\">" + HttpUtility.HtmlEncode(added) + "</span>");
                        }

                        foreach (var removed in relatedContextValueChange.Removed)
                        {
                            builder.Append("<span class=\"PZ-Comparison-Value-Removed\">" + HttpUtility.HtmlEncode(removed) + "</span>");
                        }

                        foreach (var unchanged in relatedContextValueChange.Unchanged)
                        {
                            builder.Append("<span class=\"PZ-Comparison-Value-Unchanged\">" + HttpUtility.HtmlEncode(unchanged) + "</span>");
                        }

                        builder.Append("</p>");
                        break;

                    default:
                        // Any other Change subtype, ExtendedRelatedContextChange included, throws
                        // here.
                        throw new NotSupportedException($"Type {change.GetType()} is not supported");
                }

                builder.Append("</div>");
                builder.Append("</div>");
            }

            builder.Append("</div>");
            builder.Append("</div>");

            return builder.ToString();
        }

        /// <summary>
        /// Compares link titles. For example, new {A, B} against old {B, C} gives unchanged B,
        /// added A and removed C. A null new value treats every old title as removed, and a null
        /// old value treats every new title as added.
        /// </summary>
        internal static void GetLinksValueChanges(ContextToken token, ProxyBase baseProxy, ProxyBase proxy, LinksValue newValue, LinksValue oldValue, out IEnumerable<string> unchanged, out IEnumerable<string> added, out IEnumerable<string> removed)
        {
            var olds = new List<string>();
            // Distinct stops duplicate new titles from making ToDictionary throw. Each flag starts
            // false and becomes true once the same title is found among the old links.
            var currents = newValue == null ? new Dictionary<string, bool>() : newValue.Links.Select(link => link.Title).Distinct().ToDictionary(title => title, _ => false);

            foreach (var link in oldValue?.Links.Select(link => link.Title) ?? Enumerable.Empty<string>())
            {
                if (currents.ContainsKey(link))
                {
                    currents[link] = true;
                }
                else
                {
                    olds.Add(link);
                }
            }

            // Unchanged and added are lazy queries over the dictionary, so they are evaluated when
            // the caller enumerates them.
            unchanged = currents.Where(x => x.Value).Select(x => x.Key);
            added = currents.Where(x => !x.Value).Select(x => x.Key);
            removed = olds;
        }

        /// <summary>
        /// New proxies are taken from the new configuration for proxy, and old ones from the old
        /// configuration for baseProxy. They are matched by the proxies' own equality. Both values
        /// must be non-null, and duplicate new proxies make ToDictionary throw.
        /// </summary>
        internal static void GetRelatedContextChanges(ContextToken token, ProxyBase baseProxy, ProxyBase proxy, RelatedContext oldValue, RelatedContext newValue, out IEnumerable<ProxyBase> unchanged, out IEnumerable<ProxyBase> added, out IEnumerable<ProxyBase> removed)
        {
            var olds = new List<ProxyBase>();
            var currents = newValue.Configuration.Get(token, proxy).ToDictionary(p => p, _ => false);

            foreach (var old in oldValue.Configuration.Get(token, baseProxy))
            {
                if (currents.ContainsKey(old))
                {
                    currents[old] = true;
                }
                else
                {
                    olds.Add(old);
                }
            }

            unchanged = currents.Where(x => x.Value).Select(x => x.Key);
            added = currents.Where(x => !x.Value).Select(x => x.Key);
            removed = olds;
        }

        /// <summary>
        /// Base for the comparison rows. Name becomes the encoded title column.
        /// </summary>
        internal class Change
        {
            public string Name { get; set; }
        }

        internal class AttributeValueChange : Change
        {
            /// <summary>
            /// Both values are written into the markup through string.Format.
            /// </summary>
            public object CurrentValue { get; set; }

            public object PreviousValue { get; set; }
        }

        internal class RelatedContextChange : Change
        {
            /// <summary>
            /// Display strings for the related entries, grouped by their change state.
            /// </summary>
            public List<string> Added { get; set; } = new List<string>();

            public List<string> Removed { get; set; } = new List<string>();

            public List<string> Unchanged { get; set; } = new List<string>();
        }

        internal class ExtendedRelatedContextChange : Change
        {
            public List<Tuple<string, string>> Added { get; set; } = new List<Tuple<string, string>>();

            public List<Tuple<string, string>> Removed { get; set; } = new List<Tuple<string, string>>();

            public List<Tuple<string, string>> Unchanged { get; set; } = new List<Tuple<string, string>>();
        }

        /// <summary>
        /// Returns null for null, and returns the value untouched when the proxy or attribute type
        /// is missing or the value is a LinksValue. Anything else is converted to its display form
        /// against the proxy's primary entity.
        /// </summary>
        internal static object Localize(ProxyBase proxy, IAttributeType attributeType, System.Globalization.CultureInfo culture, object value)
        {
            if (value == null)
            {
                return null;
            }

            if (proxy == null)
            {
                return value;
            }
            if (attributeType == null)
            {
                return value;
            }
            if (value is LinksValue linksValue)
            {
                return linksValue;
            }

            return StorageUtility.GetAttributeValueForDisplayFromValue(value, attributeType, culture, proxy.PrimaryEntity, false);
        }

        /// <summary>
        /// Single shared instance behind HasFormat and the main Format. Its named groups FullName,
        /// Name, Format and Regex drive the evaluator.
        /// </summary>
        private static Regex _formatter=new FormatterRegex();

        #region helper CSS class

        /// <summary>
        /// Class names for the comparison table markup built by Format(changes).
        /// </summary>
        private const string CSS_CLASS_TABLE = "PZ-Comparison-Table";
        private const string CSS_CLASS_TABLE_BODY = "PZ-Comparison-Table-Body";
        private const string CSS_CLASS_TABLE_ROW = "PZ-Comparison-Row";
        private const string CSS_CLASS_TABLE_TITLE_COLUMN = "PZ-Comparison-Title-Col";
        private const string CSS_CLASS_TABLE_VALUE_COLUMN = "PZ-Comparison-Value-Col";
        private const string CSS_CLASS_TABLE_VALUE_CURRENT = "PZ-Comparison-Value-Current";
        private const string CSS_CLASS_TABLE_VALUE_PREVIOUS = "PZ-Comparison-Value-Previous";
        private const string CSS_CLASS_TABLE_VALUE_UNCHANGED = "PZ-Comparison-Value-Unchanged";
        private const string CSS_CLASS_TABLE_VALUE_ADDED = "PZ-Comparison-Value-Added";
        private const string CSS_CLASS_TABLE_VALUE_REMOVED = "PZ-Comparison-Value-Removed";

        #endregion

        public const string FORMAT_ATTRIBUTE_TYPE = "ATX_FACETVIEW_PROPERTY_PLACEHOLDER_HTML";

    }
}
