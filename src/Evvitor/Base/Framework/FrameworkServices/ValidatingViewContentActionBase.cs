/*
 * Base for view content actions that work on a record ("old" proxy and token) and an edit dialog
 * ("new" proxy and token), each described by a map from group item to view property. Subclasses
 * implement CanExecute and Execute and use the protected helpers. AllMandatoryFieldsFilled checks
 * the dialog before anything is written. GenerateDiffHtml renders an escaped HTML summary of the
 * differing values, and CopyProperties writes the dialog's values back onto the record. Both
 * diffing and copying compare related items and links through the same pair of change routines,
 * which split values into unchanged, added and removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;
using Attribute = Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public abstract class ValidatingViewContentActionBase : IViewContentAction
    {
        internal const string MISSING_MANDATORY_HINT_TEXT_KEY = "MissingMandatoryHint";

        internal const string REASON_FOR_REVISION_ATTRIBUTE_NAME = "ATX_REASON_FOR_ATTRIBUTE_REVISION";

        internal const string REASON_LINKS_ATTRIBUTE_NAME = "ATX_REASON_FOR_REVISION_LINKS";

        public abstract OperationDataResult<bool> CanExecute(FacetViewSelection selection);

        public abstract OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult);

        /// <summary>
        /// Returns false at the first property that is mandatory and empty, and true when none is
        /// or when properties is empty. Mandatory-ness is read from baseProxy, which defaults to
        /// dialogProxy, while emptiness is always tested on dialogProxy. This lets a caller check a
        /// dialog against the rules of another record.
        /// </summary>
        protected static bool AllMandatoryFieldsFilled(ProxyBase dialogProxy, ContextToken token, Dictionary<GroupItem, FacetViewProperty> properties, ProxyBase baseProxy = null)
        {
            if (baseProxy == null)
            {
                baseProxy = dialogProxy;
            }

            foreach (FacetViewProperty property in properties.Values)
            {
                // Related contexts take their kind from the current method and the base proxy's
                // primary entity, so the same item can be mandatory for one record and optional
                // for another.
                if (property.GroupItem is RelatedContextBase rel && rel.GetKind(token.Context.Method, baseProxy.PrimaryEntity).HasFlag(KindType.Mandatory) && rel.IsEmpty(token, dialogProxy))
                {
                    return false;
                }

                // Plain attributes are looked up by the group item's key in the primary entity
                // type's attribute refs. A property with no such ref is never treated as mandatory
                // here.
                if (baseProxy.PrimaryEntityType.AttributeTypeRefs.TryGetValue(property.GroupItem.Key, out AttributeTypeRef attributeType)
                    && attributeType.Kind.HasFlag(KindType.Mandatory) && property.IsEmpty(dialogProxy, token))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds one div per key that is in both maps and whose values differ, in the enumeration
        /// order of newProperties. Keys only in newProperties are skipped, and so are pairs where
        /// both values are null. Labels come from oldProperties when a key matches
        /// case-insensitively. The result is an empty string when nothing differs.
        /// </summary>
        protected static string GenerateDiffHtml(ProxyBase oldProxy, ContextToken oldToken, Dictionary<GroupItem, FacetViewProperty> oldProperties, ProxyBase newProxy, ContextToken newToken, Dictionary<GroupItem, FacetViewProperty> newProperties, CultureInfo culture)
        {
            ApplicationLayerStorage storage = oldToken.Context.Storage;

            StringBuilder result = new StringBuilder();
            foreach (KeyValuePair<GroupItem, FacetViewProperty> kvp in newProperties)
            {
                if (oldProperties.ContainsKey(kvp.Key))
                {
                    object oldValue = oldProperties[kvp.Key].Getter(oldProxy, oldToken);
                    object newValue = kvp.Value.Getter(newProxy, newToken);
                    if (newValue != null || oldValue != null)
                    {
                        // When newValue is null the conditional yields null, so the right side
                        // runs with oldValue, which the check above guarantees is non-null. For
                        // example, old "a" and new null gives !"a".Equals(null), which is true.
                        bool isDifferent = !newValue?.Equals(oldValue) ?? !oldValue.Equals(newValue);
                        if (isDifferent)
                        {
                            result.Append("<div class=\"edit-attributes-description\">");

                            GroupItem name = oldProperties.FirstOrDefault(p => StringComparer.OrdinalIgnoreCase.Equals(p.Key.Key, kvp.Key.Key)).Key ?? kvp.Key;

                            result.Append($"<h1>{SecurityElement.Escape(((ILocalizedDisplayName)name).GetLocalizedDisplayName(storage, culture))}");
                            oldToken.Context.Method.TryGetAttributeType(kvp.Key.Key, out IAttributeType attributeType);
                            // A culture suffix is added only when the attribute type was found and
                            // is not invariant culture. A missing type counts as invariant, so no
                            // suffix is shown.
                            if (!(attributeType?.IsInvariantCulture ?? true))
                            {
                                result.AppendFormat(" ({0})", SecurityElement.Escape(ExternalServices.GetDataCulture().GetLocalizedDisplayName(oldToken.Context, culture: culture)));
                            }
                            result.Append("</h1>");

                            result.Append("<table>");

                            // The new value is written first, so in the table the new row comes
                            // before the struck-out old row.
                            if (newValue != null)
                            {
                                AddNewValue(oldProxy, oldToken, newProxy, newToken, culture, result, kvp, oldValue, newValue, attributeType);
                            }

                            // Related contexts and links show removals inside the new-value row
                            // built by AddChanges, so they get no separate old-value row.
                            if (oldValue != null && !(oldValue is RelatedContext) && !(oldValue is LinksValue))
                            {
                                if (kvp.Value.GroupItem is Attribute oldAttribute && attributeType != null && attributeType.DataType != AttributeDataType.LinksValue)
                                {
                                    // The visible text is the entity's display form at full
                                    // length, while the raw old value goes into the title
                                    // attribute.
                                    AppendRow(result, false, oldProxy.PrimaryEntity.GetAttributeValueForDisplay(oldAttribute.Key, culture, maxLength: Int32.MaxValue), new KeyValuePair<string, object>("title", oldValue));
                                }
                                else
                                {
                                    AppendRow(result, false, oldValue?.ToString());
                                }
                            }
                            result.Append("</table>");
                            result.Append("</div>");
                        }
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Writes a single table row of spans, in the order unchanged, added, removed, each classed
        /// by its kind and HTML-escaped. If either the change routine or the display name provider
        /// is null, nothing is written at all, not even an empty row.
        /// </summary>
        private static void AddChanges<TValue, TResult>(StringBuilder resultBuilder, ProxyBase oldProxy, ContextToken oldToken, TValue oldValue, ProxyBase newProxy, ContextToken newToken, TValue newValue, GetChangesAction<TValue, TResult> getChangesAction, Func<TResult, string> displayNameProvider, Func<TResult, string> tooltipProvider = null)
        {
            if (getChangesAction == null)
            {
                return;
            }

            if (displayNameProvider == null)
            {
                return;
            }

            resultBuilder.Append("<tr><td>");

            getChangesAction(oldProxy, oldToken, oldValue, newProxy, newToken, newValue, out IEnumerable<TResult> unchanged, out IEnumerable<TResult> added, out IEnumerable<TResult> removed);

            foreach (TResult item in unchanged)
            {
                AppendChange("unchanged", item);
            }

            foreach (TResult item in added)
            {
                AppendChange("added", item);
            }

            foreach (TResult item in removed)
            {
                AppendChange("removed", item);
            }

            resultBuilder.Append("</td></tr>");

            // Local helper that captures resultBuilder and both providers. The title attribute is
            // added only when a tooltip provider was passed.
            void AppendChange(string change, TResult result)
            {
                resultBuilder.Append("<span class=\"edit-attributes-");
                resultBuilder.Append(SecurityElement.Escape(change));
                resultBuilder.Append("\"");
                if (tooltipProvider != null)
                {
                    resultBuilder.Append(" title=\"");
                    resultBuilder.Append(SecurityElement.Escape(tooltipProvider(result)));
                    resultBuilder.Append("\"");
                }

                resultBuilder.Append(">");
                resultBuilder.Append(SecurityElement.Escape(displayNameProvider(result)));
                resultBuilder.Append("</span>");
            }
        }

        /// <summary>
        /// Picks how the new value is shown. A related context is diffed item by item and titled
        /// through its configuration. A links attribute is diffed link by link. Any other attribute
        /// uses its display form with the raw value as title. Everything else falls back to
        /// ToString.
        /// </summary>
        private static void AddNewValue(ProxyBase oldProxy, ContextToken oldToken, ProxyBase newProxy, ContextToken newToken, CultureInfo culture, StringBuilder sb, KeyValuePair<GroupItem, FacetViewProperty> kvp, object oldValue, object newValue, IAttributeType attributeType)
        {
            #region related context
            if (newValue is RelatedContext newRelatedContext)
            {
                AddChanges<RelatedContext, ProxyBase>(sb, oldProxy, oldToken, oldValue as RelatedContext, newProxy, newToken, newRelatedContext, GetRelatedContextChanges, p => newRelatedContext.Configuration.GetRelatedTitle(oldToken, p));
            }
            #endregion
            #region attribute
            else if (kvp.Value.GroupItem is Attribute attribute && attributeType != null)
            {
                AttributeDataType dataType = attributeType.DataType;
                #region links
                if (dataType == AttributeDataType.LinksValue)
                {
                    // The tooltip joins the locator, the protocol key and the MIME type. For
                    // example, locator "x", key "p" and type "t" give "x on p (t)". A null locator
                    // becomes an empty string, and blank parts are left out.
                    AddChanges<LinksValue, Link>(sb, oldProxy, oldToken, oldValue as LinksValue, newProxy, newToken, newValue as LinksValue, GetLinksValueChanges, l => l.Title, l =>
                    {
                        string v = l.Locator ?? "";
                        if (!string.IsNullOrWhiteSpace(l.FileProtocolKey))
                        {
                            v += $" on {l.FileProtocolKey}";
                        }
                        if (!string.IsNullOrWhiteSpace(l.MimeType))
                        {
                            v += $" ({l.MimeType})";
                        }
                        return v;
                    });
                }
                #endregion
                #region other attributes
                else
                {
                    AppendRow(sb, true, newProxy.PrimaryEntity.GetAttributeValueForDisplay(attribute.Key, culture, maxLength: Int32.MaxValue), new KeyValuePair<string, object>("title", newValue));
                }
                #endregion
            }
            #endregion
            else
            {
                AppendRow(sb, true, newValue?.ToString());
            }
        }

        /// <summary>
        /// New values go in a span with class edit-attributes-new. Old values go in an s element
        /// with class edit-attributes-old. Attribute values and the inner text are escaped, but
        /// attribute names are written as given, so callers pass fixed names such as "title".
        /// </summary>
        private static void AppendRow(StringBuilder sb, bool isNew, string innerText, params KeyValuePair<string, object>[] attributes)
        {
            sb.AppendFormat("<tr><td><{0} class=\"edit-attributes-", isNew ? "span" : "s");
            sb.Append(isNew ? "new" : "old");
            sb.Append("\"");
            foreach (KeyValuePair<string, object> keyValuePair in attributes)
            {
                sb.AppendFormat(" {0}=\"{1}\"", keyValuePair.Key, SecurityElement.Escape(keyValuePair.Value?.ToString()));
            }

            sb.Append(">");
            sb.Append(SecurityElement.Escape(innerText));
            sb.AppendFormat("</{0}></td></tr>", isNew ? "span" : "s");
        }

        private static OperationResult CopyRelatedContext(ProxyBase oldProxy, ContextToken oldToken, RelatedContext oldRelatedContext, ProxyBase newProxy, ContextToken newToken, RelatedContext newRelatedContext)
        {
            // Removals are applied before additions. Both act on the record through the record's
            // own configuration, not the dialog's. The first failed result is returned, or a success.
            GetRelatedContextChanges(oldProxy, oldToken, oldRelatedContext, newProxy, newToken, newRelatedContext, out _, out IEnumerable<ProxyBase> added, out IEnumerable<ProxyBase> removed);
            // Every removal and addition is attempted even after one fails; the list is only
            // searched afterwards.
            List<OperationResult> operationResult = new List<OperationResult>();
            foreach (ProxyBase oldItem in removed)
            {
                operationResult.Add(oldRelatedContext.Configuration.Remove(oldToken, oldProxy, oldItem));
            }

            foreach (ProxyBase newItem in added)
            {
                operationResult.Add(oldRelatedContext.Configuration.Add(oldToken, oldProxy, newItem));
            }

            return operationResult.FirstOrDefault(r => r.Type != OperationResultType.Success) ?? new OperationResult();
        }

        /// <summary>
        /// The list named oldLinks is filled from newValue and the one named newLinks from
        /// oldValue. A null value contributes no links. Each link from newValue becomes a
        /// dictionary key, and links from oldValue mark matching keys as found or, when unmatched,
        /// go to removed. For example, new {A, B} and old {B, C} give added A, unchanged B and
        /// removed C. Matching uses Link's equality, and ToDictionary throws if newValue holds two
        /// equal links.
        /// </summary>
        private static void GetLinksValueChanges(ProxyBase oldProxy, ContextToken oldToken, LinksValue oldValue, ProxyBase newProxy, ContextToken newToken, LinksValue newValue, out IEnumerable<Link> unchanged, out IEnumerable<Link> added, out IEnumerable<Link> removed)
        {
            List<Link> oldLinks = new List<Link>();
            if (newValue != null)
            {
                oldLinks.AddRange(newValue.Links);
            }
            List<Link> newLinks = new List<Link>();
            if (oldValue != null)
            {
                newLinks.AddRange(oldValue.Links);
            }

            List<Link> removedItems = new List<Link>();
            Dictionary<Link, bool> found = oldLinks.ToDictionary(x => x, _ => false);
            foreach (Link item in newLinks)
            {
                if (found.ContainsKey(item))
                {
                    found[item] = true;
                }
                else
                {
                    removedItems.Add(item);
                }
            }

            // These are lazy queries over found. They are evaluated when the caller enumerates
            // them, after found is complete.
            added = found.Where(x => !x.Value).Select(x => x.Key);
            unchanged = found.Where(x => x.Value).Select(x => x.Key);
            removed = removedItems;
        }

        /// <summary>
        /// Uses the same matching as GetLinksValueChanges. The dialog's items, read through its own
        /// configuration, are the keys, and the record's items, read through the record's
        /// configuration, are checked against them. Both arguments must be non-null, since each
        /// Configuration is read directly.
        /// </summary>
        private static void GetRelatedContextChanges(ProxyBase oldProxy, ContextToken oldToken, RelatedContext oldRelatedContext, ProxyBase newProxy, ContextToken newToken, RelatedContext newRelatedContext, out IEnumerable<ProxyBase> unchanged, out IEnumerable<ProxyBase> added, out IEnumerable<ProxyBase> removed)
        {
            RelatedContextBase newConfiguration = newRelatedContext.Configuration;
            RelatedContextBase oldConfiguration = oldRelatedContext.Configuration;

            List<ProxyBase> removedItems = new List<ProxyBase>();
            Dictionary<ProxyBase, bool> found = newConfiguration.Get(newToken, newProxy).ToDictionary(p => p, _ => false);
            foreach (ProxyBase item in oldConfiguration.Get(oldToken, oldProxy))
            {
                if (found.ContainsKey(item))
                {
                    found[item] = true;
                }
                else
                {
                    removedItems.Add(item);
                }
            }

            added = found.Where(x => !x.Value).Select(x => x.Key);
            unchanged = found.Where(x => x.Value).Select(x => x.Key);
            removed = removedItems;
        }

        /// <summary>
        /// This is called for every non-empty new value, even an equal one, so setters and the link
        /// copy run again on unchanged values. A related context is copied item by item, and
        /// oldValue must then be a RelatedContext for the cast to succeed.
        /// </summary>
        private static OperationResult HandleValueChange(ProxyBase oldProxy, ContextToken oldToken, Dictionary<GroupItem, FacetViewProperty> oldProperties, ProxyBase newProxy, ContextToken newToken, KeyValuePair<GroupItem, FacetViewProperty> kvp, object newValue, object oldValue)
        {
            if (newValue is RelatedContext newRelatedContext)
            {
                return CopyRelatedContext(oldProxy, oldToken, (RelatedContext)oldValue, newProxy, newToken, newRelatedContext);
            }
            else
            {
                FacetViewProperty prop = oldProperties[kvp.Key];
                prop.Setter(oldProxy, oldToken, newValue);

                // After the ATX_LINKS value is set, its links are copied to ATX_VIEWER_LINKS
                // through CopyLinks. This call passes false as the last argument, and the removal
                // path passes true.
                if ("ATX_LINKS".Equals(kvp.Key.Key, StringComparison.OrdinalIgnoreCase))
                {
                    oldProxy.PrimaryEntity.CopyLinks(oldProxy.Context, oldProxy.Context.Storage.CurrentUserEntity, null, "ATX_LINKS", "ATX_VIEWER_LINKS", false);
                }
            }

            return new OperationResult();
        }

        /// <summary>
        /// The change is recorded before anything is written, so it appears in changedValues even
        /// if a removal then fails.
        /// </summary>
        private static OperationResult HandleValueRemoval(ProxyBase oldProxy, ContextToken oldToken, Dictionary<GroupItem, FacetViewProperty> oldProperties, Dictionary<GroupItem, (object newValue, object oldValue)> changedValues, KeyValuePair<GroupItem, FacetViewProperty> kvp, object newValue, object oldValue)
        {
            changedValues[kvp.Key] = (newValue, oldValue);
            OperationResult result = new OperationResult();
            if (oldValue is RelatedContext oldRelatedContext)
            {
                // Each related item is removed only while CanRemove allows it. That check is made
                // again before every item, but it does not depend on the item.
                foreach (ProxyBase item in oldRelatedContext.Configuration.Get(oldToken, oldProxy))
                {
                    if (oldRelatedContext.Configuration.CanRemove(oldToken, oldProxy))
                    {
                        OperationResult removed = oldRelatedContext.Configuration.Remove(oldToken, oldProxy, item);
                        // Only the first non-success is kept. Later removals still run, but their
                        // results cannot replace it.
                        if (result.Type == OperationResultType.Success)
                        {
                            result = removed;
                        }
                    }
                }
            }
            else
            {
                FacetViewProperty prop = oldProperties[kvp.Key];
                // A plain value is cleared by setting null on the record.
                prop.Setter(oldProxy, oldToken, null);

                if ("ATX_LINKS".Equals(kvp.Key.Key, StringComparison.OrdinalIgnoreCase))
                {
                    oldProxy.PrimaryEntity.CopyLinks(oldProxy.Context, oldProxy.Context.Storage.CurrentUserEntity, null, "ATX_LINKS", "ATX_VIEWER_LINKS", true);
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the dialog's values onto the record in the order of newProperties and reports
        /// each changed key as a (new, old) pair. Returns the first failed result of adding or
        /// removing a related item, at which the copy stops, or a success.
        /// </summary>
        protected OperationResult CopyProperties(ProxyBase oldProxy, ContextToken oldToken, Dictionary<GroupItem, FacetViewProperty> oldProperties, ProxyBase newProxy, ContextToken newToken, Dictionary<GroupItem, FacetViewProperty> newProperties, out Dictionary<GroupItem, (object newValue, object oldValue)> changedValues)
        {
            // On an early return the dictionary keeps the entries recorded so far, and values
            // already written to the record stay written.
            changedValues = new Dictionary<GroupItem, (object, object)>();
            foreach (KeyValuePair<GroupItem, FacetViewProperty> kvp in newProperties)
            {
                object newValue = kvp.Value.Getter(newProxy, newToken);
                // A value counts as empty when it is null or when the property reports it empty.
                // So an empty related list or blank text follows the removal path, not the change
                // path.
                bool isNewEmpty = newValue == null || kvp.Value.IsEmpty(newProxy, newToken);
                // Keys missing from oldProperties are skipped entirely. Nothing is written and
                // nothing is recorded for them.
                if (oldProperties.ContainsKey(kvp.Key))
                {
                    object oldValue = oldProperties[kvp.Key].Getter(oldProxy, oldToken);
                    bool isOldEmpty = oldValue == null || oldProperties[kvp.Key].IsEmpty(oldProxy, oldToken);
                    if (isNewEmpty)
                    {
                        if (!isOldEmpty)
                        {
                            OperationResult result = HandleValueRemoval(oldProxy, oldToken, oldProperties, changedValues, kvp, newValue, oldValue);
                            if (result.Type != OperationResultType.Success)
                            {
                                return result;
                            }
                        }
                    }
                    else
                    {
                        // The change is recorded only when Equals reports a difference, but the
                        // write below happens either way.
                        if (!newValue.Equals(oldValue))
                        {
                            changedValues[kvp.Key] = (newValue, oldValue);
                        }

                        OperationResult result = HandleValueChange(oldProxy, oldToken, oldProperties, newProxy, newToken, kvp, newValue, oldValue);
                        if (result.Type != OperationResultType.Success)
                        {
                            return result;
                        }
                    }
                }
            }

            return new OperationResult();
        }
        /// <summary>
        /// Contract for the change routines: given the record's and the dialog's value, split the
        /// items into unchanged, added and removed. AddChanges uses it to render these groups, and
        /// CopyRelatedContext uses it to apply them.
        /// </summary>
        private delegate void GetChangesAction<in TValue, TResult>(ProxyBase oldProxy, ContextToken oldToken, TValue oldValue, ProxyBase newProxy, ContextToken newToken, TValue newValue, out IEnumerable<TResult> unchanged, out IEnumerable<TResult> added, out IEnumerable<TResult> removed);
    }
}
