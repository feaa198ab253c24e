/*
 * Formats stored attribute values as display text, maps attribute data types to CLR types, builds
 * user initials and avatar image paths, and finds the items that an item reaches through one
 * intermediate connection item. The convenience overloads for connected items all lead to two core
 * methods. These hand the lookup to a storage query command when the storage supports it.
 * Otherwise they walk source or target links in memory, two hops deep. Smaller helpers pick
 * cultures, fonts and custom-type attribute values, and resolve which data cultures apply to a
 * storage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static partial class StorageUtility
    {
        /// <summary>
        /// Produces the display text for a raw attribute value according to the attribute's data
        /// type, using dataCulture for numbers, dates and localized names; maxLength only affects
        /// multi-selection values.
        /// </summary>
        public static string GetAttributeValueForDisplayFromValue(object value, IAttributeType attributeType, CultureInfo dataCulture, IEntity entity, bool asPlainText, int maxLength = int.MaxValue)
        {
            if (entity == null)
            {
                throw new ParameterException("entity", "GetAttributeValueForDisplayFromValue");
            }

            // The invariant culture is treated as "no culture chosen" and is swapped for the data
            // culture from ExternalServices, so formatting never happens in the invariant format
            // through this method.
            if (dataCulture == CultureInfo.InvariantCulture)
            {
                dataCulture = ExternalServices.GetDataCulture();
            }

            // The method is read once up front because both selection-value formatting and
            // linked-entity lookup need it; it may be null, which the linked-entity branch checks.
            var method = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            switch (attributeType.DataType)
            {
                case AttributeDataType.Boolean:
                    // Booleans are not formatted directly: the "True"/"False" string is passed
                    // through the context's localized strings for dataCulture, and null counts as
                    // false.
                    return entity.Storage.GetFromApplicationLayerStorage(als => als.Context.GetStrings(dataCulture)).Localize(((bool?)value ?? false) ? bool.TrueString : bool.FalseString);
                case AttributeDataType.Integer:
                    // Unboxing needs the exact boxed type, so an Integer value must be a boxed int
                    // or null; null formats as "0".
                    return ((int?)value ?? 0).ToString(dataCulture);
                case AttributeDataType.Float:
                    // A double is used as is; any other value is unboxed as float, and null falls
                    // through to 0.
                    return ((value as double?) ?? (float?)value ?? 0f).ToString(dataCulture);
                case AttributeDataType.Date:
                    // Null dates and times format default(DateTime) rather than an empty string;
                    // "d", "t" and "G" are the culture's short date, short time and general
                    // date-time patterns.
                    return ((DateTime?)value ?? default(DateTime)).ToString("d", dataCulture);
                case AttributeDataType.Time:
                    return ((DateTime?)value ?? default(DateTime)).ToString("t", dataCulture);
                case AttributeDataType.Timespan:
                    return ((TimeSpan?)value ?? default(TimeSpan)).ToString("g", dataCulture);
                case AttributeDataType.Timestamp:
                    return ((DateTime?)value ?? default(DateTime)).ToString("G", dataCulture);
                case AttributeDataType.SelectionValue:
                    var currentValue = (string)value;
                    return GetDisplayOfSelectionValue(method, attributeType, dataCulture, entity, currentValue);
                case AttributeDataType.MultiSelectionValue:
                    string result = string.Empty;
                    // Both type checks run, so a value that matches both ends up with the result
                    // of the string-key branch below.
                    if (value is IEnumerable<ISelectableValue> mvalue)
                    {
                        result = string.Join(", ", mvalue.Select(s => s.GetLocalizedDisplayName(entity.Storage)));
                    }

                    if (value is IEnumerable<string> tvalue)
                    {
                        // Keys are resolved one by one like a single selection value; keys that
                        // resolve to null or empty text are dropped so no empty ", ," gaps appear.
                        result = string.Join(", ", tvalue.Select(s => GetDisplayOfSelectionValue(method, attributeType, dataCulture, entity, s)).Where(s => !string.IsNullOrEmpty(s)));
                    }

                    // Truncation is opt-in: with the default int.MaxValue nothing is cut. Example:
                    // "Red, Green" with maxLength 5 keeps "Red, " and becomes "Red, ...".
                    if (maxLength < int.MaxValue && result.Length > maxLength)
                    {
                        result = result.Substring(0, Math.Min(result.Length, maxLength)) + "...";
                    }

                    return result;
                case AttributeDataType.CombinedValue:
                    // Only a CombinedValue whose selection part is a known key of
                    // AllSelectableValues is shown, as the float part and the localized name, e.g.
                    // "1.5 " followed by the name; every other case returns empty.
                    if (value is CombinedValue combinedValue && combinedValue.SelectionValuePart != null && attributeType.AllSelectableValues.TryGetValue(combinedValue.SelectionValuePart, out var attributeSelectableValue))
                    {
                        return string.Format(dataCulture, "{0} {1}", combinedValue.FloatPart, attributeSelectableValue.GetLocalizedDisplayName(entity.Storage));
                    }

                    return string.Empty;
                case AttributeDataType.LinkedEntity:
                    // The value is turned into a string (null becomes empty) and only the first
                    // origin key found in it is loaded.
                    var linkedEntity = LoadByOriginKey<IEntity>(entity.Storage, RelatedEntitiesContext.GetOriginKeys($"{value}").FirstOrDefault());
                    if (linkedEntity != null)
                    {
                        IEntityType entityType = null;
                        // Without a method no entity type can be found, so the linked entity then
                        // shows as empty text.
                        if (method != null)
                        {
                            entityType = MethodHelper.FindEntityType(method, linkedEntity);
                        }

                        if (entityType != null)
                        {
                            // Only attributes flagged as Name kind are shown, in the entity type's
                            // attribute order; blank values are removed before joining.
                            var attsToShow = entityType.OrderedAttributeTypes.Where(a => a.Kind.HasFlag(KindType.Name)).ToArray();

                            var additionalText = string.Join(", ", attsToShow.Select(a => GetAttributeValue(linkedEntity, a.Key, dataCulture)).Select(v => $"{v}").Where(v => !string.IsNullOrWhiteSpace(v)));
                            if (linkedEntity is INamedEntity namedEntity)
                            {
                                // The entity name leads and the attribute text is wrapped in
                                // parentheses only when present, e.g. name "Alpha" with "A1, B2"
                                // gives "Alpha (A1, B2)", and with no attribute text just "Alpha".
                                additionalText = $"{namedEntity.Name}{(string.IsNullOrWhiteSpace(additionalText) ? "" : " (")}{additionalText}{(string.IsNullOrWhiteSpace(additionalText) ? "" : ")")}";
                            }

                            return additionalText;
                        }
                    }

                    return string.Empty;
                // These types return null, unlike Password and MaskedText below, which return an
                // empty string, so callers can tell "not displayable" from "hidden".
                case AttributeDataType.LinksValue:
                case AttributeDataType.CustomData:
                    return null;
                case AttributeDataType.Password:
                case AttributeDataType.MaskedText:
                    return string.Empty;
                default:
                    // All other types show ToString() of the value, or empty for null; Html is
                    // reduced to plain text only when asPlainText is set.
                    string text = ((value != null) ? value.ToString() : null) ?? string.Empty;
                    if (attributeType.DataType == AttributeDataType.Html && asPlainText)
                    {
                        return HtmlUtility.HtmlToPlainText(text);
                    }

                    return text;
            }
        }

        /// <summary>
        /// Maps an attribute's data type to the CLR type of its value; all text-like types map to
        /// string, and types not listed (for example LinkedEntity, Password, CustomData) map to
        /// object.
        /// </summary>
        public static Type GetAttributeValueType(this IAttributeType attributeType)
        {
            if (attributeType == null)
            {
                throw new ParameterException("attributeType", "GetAttributeValueType");
            }

            switch (attributeType.DataType)
            {
                case AttributeDataType.Boolean:
                    return typeof(bool);
                case AttributeDataType.Integer:
                    return typeof(int);
                case AttributeDataType.Float:
                    return typeof(double);
                case AttributeDataType.Date:
                case AttributeDataType.Time:
                case AttributeDataType.Timestamp:
                    return typeof(DateTime);
                case AttributeDataType.Timespan:
                    return typeof(TimeSpan);
                case AttributeDataType.MultiLineText:
                case AttributeDataType.SingleLineText:
                case AttributeDataType.ConstNameReturn:
                case AttributeDataType.Html:
                case AttributeDataType.Email:
                case AttributeDataType.PhoneNumber:
                case AttributeDataType.FaxNumber:
                case AttributeDataType.SkypeName:
                case AttributeDataType.SipAddress:
                case AttributeDataType.Color:
                    return typeof(string);
                case AttributeDataType.SelectionValue:
                    return typeof(ISelectableValue);
                case AttributeDataType.MultiSelectionValue:
                    return typeof(IEnumerable<ISelectableValue>);
                case AttributeDataType.CombinedValue:
                    return typeof(CombinedValue);
                case AttributeDataType.LinksValue:
                    return typeof(LinksValue);
                default:
                    return typeof(object);
            }
        }

        /// <summary>
        /// Builds upper-case initials from the first and last name attributes, using a space where
        /// a name has no first character; e.g. "anna" and "berg" give "AB". A null user gives null.
        /// </summary>
        public static string GetAutoShortName(this IUser user)
        {
            if (user == null)
            {
                return null;
            }

            string firstName = user.GetAttributeValue<string>("ATX_FIRST_NAME");
            string lastName = user.GetAttributeValue<string>("ATX_LAST_NAME");
            return $"{firstName.FirstOrDefault(' ')}{lastName.FirstOrDefault(' ')}".ToUpper();
        }

        /// <summary>
        /// Builds an application-relative image path whose file name is the user's escaped initials
        /// plus a six-digit hex color derived from the user's origin key, so the same key always
        /// yields the same color.
        /// </summary>
        public static string GetAutoShortNameUrl(this IUser user, int size = 31)
        {
            if (user == null)
            {
                // A null user gets a fixed path; the braces here are literal placeholders, just as
                // the doubled braces in the interpolated string below produce single braces.
                return "~/{storagecollection}/{tenant}/Resources/AutoImage/XX.transparent.png";
            }

            int[] color = new int[3];

            // EnsureOriginKey is called first so a user without an origin key gets one before its
            // hash is taken.
            var originKeyHashInt = Math.Abs(user.EnsureOriginKey().OriginKey.GetHashCode());
            var c1 = originKeyHashInt;

            // c2 is 0, 1 or 2 and c3 is c2 plus 1 or 2, so c3 % 3 always names a different channel
            // than c2.
            var c2 = originKeyHashInt % 3;
            var c3 = c2 + 1 + originKeyHashInt % 2;
            // The low three bytes of the hash become the red, green and blue channels.
            color[0] = c1 & 255;
            color[1] = (c1 & 65280) >> 8;
            color[2] = (c1 & 16711680) >> 16;

            // Channel c2 is scaled down to a twentieth, and channel c3 % 3 is pulled to within a
            // twentieth of its distance from 204. Example: hash 1000 gives channels 232, 3, 0, c2
            // = 1 and c3 = 2, so the channels become 232, 0, 194.
            color[c2] = color[c2] / 20;
            color[c3 % 3] = 204 - (204 - color[c3 % 3]) / 20;

            // Each channel is capped at 216 and written as two hex digits; for the example above,
            // 232, 0, 194 gives "D800C2".
            var colorString = string.Join("", color.Select(c => Math.Min(c, 216).ToString("X2")));

            return $"~/{{storagecollection}}/{{tenant}}/Resources/AutoImage/{Uri.EscapeDataString(user.GetAutoShortName())}.{colorString}.png{(size != 31 ? "?size=" + 24 : string.Empty)}";
        }

        public static IItem GetConnectedItem(this IItem item, string connectedItemType, string connectionItemType)
        {
            // Searches both directions with a limit of 1 and returns the first connected item, or
            // null if there is none.
            return item.GetConnectedItems(Direction.Both, YieldThis(connectedItemType), YieldThis(connectionItemType), 1).FirstOrDefault();
        }

        public static IEnumerable<IItem> GetConnectedItems(this IItem item, string connectedItemType = null, string connectionItemType = null)
        {
            return GetConnectedItems(item, YieldThis(connectedItemType), YieldThis(connectionItemType));
        }

        public static IEnumerable<IItem> GetConnectedItems(this IItem item, IEnumerable<string> connectedItemTypes, IEnumerable<string> connectionItemTypes, int limit = 0)
        {
            return GetConnectedItems(item, Direction.Both, connectedItemTypes, connectionItemTypes, limit);
        }

        public static IEnumerable<IItem> GetConnectedItems(this IItem item, Direction direction, IEnumerable<string> connectedItemTypes, IEnumerable<string> connectionItemTypes, int limit = 0)
        {
            return GetConnectedItems(item, direction, connectedItemTypes, connectionItemTypes, out _, limit);
        }

        /// <summary>
        /// Core lookup: returns the items reached from item through one connection item, filtered
        /// by connection and connected item types; success is false only for a null item or a
        /// failed storage query.
        /// </summary>
        public static IEnumerable<IItem> GetConnectedItems(this IItem item, Direction direction, IEnumerable<string> connectedItemTypes, IEnumerable<string> connectionItemTypes, out bool success, int limit = 0)
        {
            if (item == null)
            {
                success = false;
                return Enumerable.Empty<IItem>();
            }

            // The storage query is used only outside a transaction, for a persistent item, and
            // when the storage supports the connected-items command; in every other case the links
            // are walked in memory below.
            if (!item.Storage.IsInTransaction && item.IsPersistent && item.Storage.SupportsCommand<IConnectedItemsArgs>())
            {
                var args = new ConnectedItemsQuery(item, direction, connectedItemTypes, connectionItemTypes, limit);
                success = item.Storage.Execute(args);
                if (!success)
                {
                    // A failed query returns an empty sequence, so callers that need to tell "none
                    // found" from "query failed" must use the success flag.
                    return Enumerable.Empty<IItem>();
                }

                return args.SearchResult;
            }

            // A set is used so an item reached through several connection items, or from both
            // directions, appears once; its order is not defined.
            HashSet<IItem> result = new HashSet<IItem>();
            if (direction.In(Direction.Source, Direction.Both))
            {
                // Source direction follows source links twice: item to connection item, then
                // connection item to connected item. The target direction below does the same with
                // target links.
                foreach (var connectionItem in item.GetSourceItems(connectionItemTypes))
                {
                    foreach (var connectedItem in connectionItem.GetSourceItems(connectedItemTypes))
                    {
                        result.Add(connectedItem);
                    }
                }
            }

            if (direction.In(Direction.Target, Direction.Both))
            {
                foreach (var connectionItem in item.GetTargetItems(connectionItemTypes))
                {
                    foreach (var connectedItem in connectionItem.GetTargetItems(connectedItemTypes))
                    {
                        result.Add(connectedItem);
                    }
                }
            }

            success = true;
            // The limit is applied after the full traversal, so it reduces the returned sequence
            // but not the work done; 0 or a negative value means no limit.
            if (limit > 0)
            {
                return result.Take(limit);
            }

            return result;
        }

        /// <summary>
        /// Like the type-filtered lookup, but keeps only items that have at least one shape whose
        /// type is in connectedItemShapeTypes; a null set keeps all. As an iterator, nothing runs
        /// until the result is enumerated.
        /// </summary>
        public static IEnumerable<IItem> GetConnectedItems(this IItem item, HashSet<string> connectedItemTypes, HashSet<string> connectionItemTypes, HashSet<string> connectedItemShapeTypes)
        {
            foreach (var connectedItem in GetConnectedItems(item, connectedItemTypes, connectionItemTypes))
            {
                if (connectedItemShapeTypes == null ? true : connectedItem.GetShapesOfEntity().Any(s => connectedItemShapeTypes.Contains(s.Type)))
                {
                    yield return connectedItem;
                }
            }
        }

        /// <summary>
        /// Lists every two-hop path as (relation, connection item, connected item), predecessors
        /// first and then successors; an empty type set means no filtering for that hop.
        /// </summary>
        public static List<Tuple<RelationTypes, IItem, IItem>> GetConnectedItemTuples(this IItem item, HashSet<string> connectedItemTypes, HashSet<string> connectionItemTypes)
        {
            List<Tuple<RelationTypes, IItem, IItem>> result = new List<Tuple<RelationTypes, IItem, IItem>>();
            if (item == null)
            {
                return result;
            }

            foreach (var predecessorReference in item.GetSourceItems().Where(c => connectionItemTypes.IsEmpty() || connectionItemTypes.Contains(c.Type)))
            {
                foreach (var predecessorToPredecessor in predecessorReference.GetSourceItems().Where(i => connectedItemTypes.IsEmpty() || connectedItemTypes.Contains(i.Type)))
                {
                    // A list is used here, so the same connected item appears once for each
                    // connection item that leads to it.
                    result.Add(new Tuple<RelationTypes, IItem, IItem>(RelationTypes.Predecessor, predecessorReference, predecessorToPredecessor));
                }
            }

            foreach (var successorReference in item.GetTargetItems().Where(c => connectionItemTypes.IsEmpty() || connectionItemTypes.Contains(c.Type)))
            {
                foreach (var successorToSucceessor in successorReference.GetTargetItems().Where(i => connectedItemTypes.IsEmpty() || connectedItemTypes.Contains(i.Type)))
                {
                    result.Add(new Tuple<RelationTypes, IItem, IItem>(RelationTypes.Successor, successorReference, successorToSucceessor));
                }
            }

            return result;
        }

        public static IEnumerable<IItem> GetConnectedSourceItems(this IItem item, HashSet<string> connectedItemTypes, HashSet<string> connectionItemTypes)
        {
            // The hash sets are passed as plain sequences to the direction-aware core lookup.
            return GetConnectedItems(item, Direction.Source, connectedItemTypes, connectionItemTypes);
        }

        public static IEnumerable<IItem> GetConnectedSourceItems(this IItem item, string connectedItemType = null, string connectionItemType = null)
        {
            return GetConnectedItems(item, Direction.Source, YieldThis(connectedItemType), YieldThis(connectionItemType));
        }

        public static IEnumerable<IItem> GetConnectedTargetItems(this IItem item, string connectedItemType = null, string connectionItemType = null)
        {
            return GetConnectedItems(item, Direction.Target, YieldThis(connectedItemType), YieldThis(connectionItemType));
        }

        public static IEnumerable<IItem> GetConnectedTargetItems(this IItem item, HashSet<string> connectedItemTypes, HashSet<string> connectionItemTypes)
        {
            return GetConnectedItems(item, Direction.Target, connectedItemTypes, connectionItemTypes);
        }

        /// <summary>
        /// Same traversal as the connected-item lookup but returns each connected item paired with
        /// the connection item that led to it.
        /// </summary>
        public static IEnumerable<ConnectionAndConnected<IItem>> GetConnectionAndConnectedItems(this IItem item, Direction direction, IEnumerable<string> connectedItemTypes, IEnumerable<string> connectionItemTypes, int limit = 0)
        {
            return GetConnectionAndConnectedItems(item, direction, connectedItemTypes, connectionItemTypes, out _, limit);
        }

        public static IEnumerable<ConnectionAndConnected<IItem>> GetConnectionAndConnectedItems(this IItem item, Evvitor.Base.Framework.Method.Direction direction, IEnumerable<string> connectedItemTypes, IEnumerable<string> connectionItemTypes, out bool success, int limit = 0)
        {
            if (item == null)
            {
                success = false;
                return Array.Empty<ConnectionAndConnected<IItem>>();
            }

            // The same conditions as in the connected-item lookup decide between the storage query
            // and the in-memory walk.
            if (!item.Storage.IsInTransaction && item.IsPersistent && item.Storage.SupportsCommand<IConnectionAndConnectedItemsArgs>())
            {
                var args = new ConnectionAndConnectedItemsQuery(item, direction, connectedItemTypes, connectionItemTypes, limit);
                success = item.Storage.Execute(args);
                if (!success)
                {
                    return Array.Empty<ConnectionAndConnected<IItem>>();
                }

                return args.SearchResultWithConnections;
            }

            // Duplicate pairs are removed according to the equality of ConnectionAndConnected, so
            // one connected item can appear once for each different connection item.
            HashSet<ConnectionAndConnected<IItem>> result = new HashSet<ConnectionAndConnected<IItem>>();
            if (direction.In(Evvitor.Base.Framework.Method.Direction.Source, Evvitor.Base.Framework.Method.Direction.Both))
            {
                foreach (var connectionItem in item.GetSourceItems(connectionItemTypes))
                {
                    foreach (var connectedItem in connectionItem.GetSourceItems(connectedItemTypes))
                    {
                        result.Add(new ConnectionAndConnected<IItem>(connectionItem, connectedItem));
                    }
                }
            }

            if (direction.In(Evvitor.Base.Framework.Method.Direction.Target, Evvitor.Base.Framework.Method.Direction.Both))
            {
                foreach (var connectionItem in item.GetTargetItems(connectionItemTypes))
                {
                    foreach (var connectedItem in connectionItem.GetTargetItems(connectedItemTypes))
                    {
                        result.Add(new ConnectionAndConnected<IItem>(connectionItem, connectedItem));
                    }
                }
            }

            success = true;
            if (limit > 0)
            {
                return result.Take(limit);
            }

            return result;
        }


        /// <summary>
        /// Finds the first connection item of kind CXN that is a direct target of source and has
        /// target among its own targets; it only looks in the source-to-target direction. A null or
        /// empty connectionType accepts any type.
        /// </summary>
        public static IItem GetConnectionItem(this IItem source, IItem target, string connectionType = null)
        {
            return source.GetTargetItems().FirstOrDefault(c =>
            {
                if (c.Kind == ItemKind.CXN)
                {
                    if (c.GetTargetItems().Any(t => t.Equals(target)))
                    {
                        return string.IsNullOrEmpty(connectionType) || connectionType.Equals(c.Type);
                    }
                }

                return false;
            });
        }

        /// <summary>
        /// Projects the culture of each setting; the dictionary overload below ignores the integer
        /// keys.
        /// </summary>
        public static IEnumerable<CultureInfo> GetCultures(this IEnumerable<DataCultureSetting> cultureSettings)
        {
            return cultureSettings.Select(s => s.Culture);
        }

        public static IEnumerable<CultureInfo> GetCultures(this IDictionary<int, DataCultureSetting> cultureSettings)
        {
            return cultureSettings.Select(s => s.Value.Culture);
        }

        /// <summary>
        /// Falls back from the current UI culture to the invariant culture and then to the first
        /// culture the style defines; if it defines none, the default value of FirstOrDefault is
        /// passed on.
        /// </summary>
        public static FontInfo GetCurrentCultureFontOrDefault(this IFontStyle fontStyle)
        {
            if (fontStyle == null)
            {
                throw new ParameterException("fontStyle", "GetCurrentCultureFontOrDefault");
            }

            var culture = CultureInfo.CurrentUICulture;
            if (fontStyle.HasCultureFont(culture))
            {
                return fontStyle.GetCultureFont(culture);
            }

            if (fontStyle.HasCultureFont(CultureInfo.InvariantCulture))
            {
                return fontStyle.GetCultureFont(CultureInfo.InvariantCulture);
            }

            return fontStyle.GetCultureFont(fontStyle.GetCultures().FirstOrDefault());
        }

        /// <summary>
        /// Custom types are stored as string attributes read with the invariant culture; diagrams,
        /// lanes and items each use a different attribute key.
        /// </summary>
        public static string GetCustomType(this IDiagram diagram)
        {
            return diagram.GetAttributeValue<string>("application/x-attribute.aml.type-guid", CultureInfo.InvariantCulture);
        }

        public static string GetCustomType(this ILane lane)
        {
            return lane.GetAttributeValue<string>("application/x-attribute.lane-custom-type", CultureInfo.InvariantCulture);
        }

        public static string GetCustomType(this IItem item)
        {
            return item.GetAttributeValue<string>("application/x-attribute.item-custom-type", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Resolves which data cultures apply to a storage, preferring values already held by a
        /// context over loading them from the storage.
        /// </summary>
        public static IEnumerable<CultureInfo> GetDataCultures(this IStorage storage)
        {
            IContext context = null;
            if (storage is ApplicationLayerStorage applicationLayerStorage)
            {
                context = applicationLayerStorage.Context;
                // For bulk data wrapped in an application-layer storage, the cultures come from
                // the bulk operation's target storage context instead of the wrapper's own
                // context.
                if (applicationLayerStorage.BackingStorage is BulkData bulkData && bulkData.TargetStorage is ApplicationLayerStorage targetApplicationLayerStorage)
                {
                    return targetApplicationLayerStorage.Context.DataCultures;
                }
            }

            // The current context from the service locator is consulted only when the storage is
            // not an application-layer storage or has no context.
            if (context == null)
            {
                context = ServiceLocator.Current.GetService<IContextService>()?.Current;
            }

            // A context's cultures are used only if it belongs to this same storage instance;
            // otherwise the cultures are loaded from the storage itself.
            if (context != null && context.Storage != null && context.Storage == storage)
            {
                return context.DataCultures;
            }

            return storage.LoadDataCultures().Select(c => c.Value.Culture);
        }
    }
}
