/*
 * Turns a JSON document of elements into ProxyBase objects inside one storage transaction. For
 * each element it finds or creates the proxy, then applies its stereotype, related links,
 * children, attributes and read-only state. The public FromJson parses the "elements" array and
 * calls the recursive FromJson once per top-level entry. ReadChildren and ReadRelatedFromJson call
 * back into that recursive method, so nested JSON becomes nested proxies. Every helper appends
 * problems to one shared error list instead of throwing, and the transaction is committed only
 * when that list ends up empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization
{
    public static class ProxyBaseJsonDeserializer
    {
        /// <summary>
        /// Returns the collected errors wrapped in a result whose type is Success when the list is
        /// empty and Warning otherwise; the message text is the same either way. The out list holds
        /// only the top-level proxies that were produced, not their children, and it is filled even
        /// when the transaction was not committed.
        /// </summary>
        public static OperationDataResult<IEnumerable<OperationError>> FromJson(ContextToken token, string json, out IEnumerable<ProxyBase> proxies)
        {
            if (token == null) throw new ArgumentNullException("token");
            // A blank or whitespace-only string is also rejected with ArgumentNullException, not
            // only null.
            if (String.IsNullOrWhiteSpace(json)) throw new ArgumentNullException("json");

            var errors = new List<OperationError>();
            var proxyList = new List<ProxyBase>();
            var jsonObject = JObject.Parse(json);
            // The input must be a JSON object whose "elements" property is an array of element
            // objects; JObject.Parse throws on malformed text before any storage work begins.
            var elements = (JArray)jsonObject["elements"];

            using (var trans = new TransactionScope(token.Context.Storage))
            {
                // The DisableCreateAttributes scope wraps only the reading loop and is disposed
                // before the commit decision is made.
                using (token.Context.Storage.DisableCreateAttributes(token, false, true))
                {
                    foreach (var child in elements)
                    {
                        // At the top level the same token is passed as both token and baseToken;
                        // baseToken then travels unchanged through the recursion and is used to
                        // build property lookups for every nested proxy.
                        var proxy = FromJson(token, token, child, errors);
                        // A null result already has its error recorded inside the recursive call,
                        // so nothing more is added here.
                        if (proxy != null)
                        {
                            proxyList.Add(proxy);
                        }
                    }
                }

                // Any error anywhere in the tree, even a single rejected attribute on a deep
                // child, prevents the whole batch from being committed.
                if (errors.IsEmpty())
                {
                    trans.Commit();
                }
            }

            proxies = proxyList;
            return new OperationDataResult<IEnumerable<OperationError>>(errors, errors.IsEmpty() ? OperationResultType.Success : OperationResultType.Warning, "Errors occurred on deserializing input data from JSON.");
        }

        /// <summary>
        /// Maps one JSON element to a proxy and returns null after recording an error when it
        /// can't. ReadChildren passes parent; ReadRelatedFromJson passes no parent but isRelated
        /// true, which widens the lookup for existing elements.
        /// </summary>
        public static ProxyBase FromJson(ContextToken token, ContextToken baseToken, JToken proxyJsonObject, List<OperationError> errors, ProxyBase parent = null, bool isRelated = false)
        {
            var type = proxyJsonObject["type"].Value<string>();
            // The type name is resolved first as an element-type API name, then as an entity type;
            // a name matching neither is kept unchanged and passed on as is.
            if (!String.IsNullOrWhiteSpace(type))
            {
                ElementType elementType;
                if (token.Context.RuleSet.ElementTypesByApiName.TryGetValue(type, out elementType))
                {
                    type = elementType.Name;
                }
                else
                {
                    IEntityType entityType;
                    if (token.Context.Method.TryFindEntityType(type, out entityType))
                    {
                        type = entityType.Key;
                    }
                }
            }

            // Only an empty or missing type stops here; an unresolved but non-empty name continues
            // and can fail later at insert.
            if (String.IsNullOrWhiteSpace(type))
            {
                errors.Add(new OperationError("Type {type} not found!"));
                return null;
            }

            var id = proxyJsonObject["id"]?.Value<string>();
            var versionId = proxyJsonObject["versionId"]?.Value<string>();
            // versionId wins over id when both are present. For example, id "A" with versionId "B"
            // gives "B", id "A" with blank versionId gives "A", and both blank gives null.
            var originKey = (string.IsNullOrWhiteSpace(versionId) && string.IsNullOrWhiteSpace(id)) ? null : (String.IsNullOrWhiteSpace(versionId) ? id : versionId);

            ProxyBase proxy = null;
            // proxyToken starts as the caller's token but is switched to the orphans view when the
            // proxy is found there, so the parent check below runs against the view that actually
            // holds it.
            var proxyToken = token;

            if (!String.IsNullOrWhiteSpace(originKey))
            {
                // The existing proxy is first looked up in the current facet view's data source by
                // its origin key.
                proxy = token.FacetView.DataSource.GetProxy(token, originKey);

                // The orphans view is only searched for child elements, since only they have a
                // parent to be re-attached to.
                if (proxy == null && parent != null)
                {
                    // Try to find the orphaned root.
                    proxyToken = ContextToken.CreateFacetViewContextToken(token, token.Facet.Type.OrphansView.DefaultAtomicFacetView.Key);
                    proxy = proxyToken.FacetView.DataSource.GetProxy(proxyToken, originKey);
                }

                // Related elements may live outside the current view, so they are loaded straight
                // from storage by origin key and wrapped as a proxy.
                if (proxy == null && isRelated)
                {
                    // Try to attach existing element.
                    proxy = ProxyBase.Get(token.Context, token.Context.Storage.LoadByOriginKey<IEntity>(originKey));
                }
            }

            if (proxy == null)
            {
                // A new element is inserted only when the JSON carries neither id nor versionId.
                // An element that names an id that can't be found is never created; it falls
                // through to the error below.
                if (String.IsNullOrWhiteSpace(id) && String.IsNullOrWhiteSpace(versionId))
                {
                    // We are adding a complete new element.
                    proxy = token.FacetView.DataSource.Insert(token, parent, type, type);
                }

                if (proxy == null)
                {
                    if (parent == null)
                    {
                        errors.Add(new OperationError("No new proxy can be created with type " + type + "."));
                    }

                    if (parent != null)
                    {
                        errors.Add(new OperationError("No new proxy can be created with type " + type + " under proxy " + parent.Id + ": " + parent.Name + "."));
                    }

                    return null;
                }
            }
            else if (parent != null && proxyToken.FacetView.DataSource.IsHierarchical)
            {
                // Proxy found. Check for parent change.
                var currentParent = proxyToken.FacetView.DataSource.GetParentProxy(proxyToken, proxy);
                if (!parent.Equals(currentParent))
                {
                    // Moving through proxyToken means an orphan found in the orphans view is
                    // re-attached under the given parent.
                    proxyToken.FacetView.DataSource.ChangeParent(proxyToken, proxy, parent);
                }
            }

            // The order matters. The stereotype is set before properties are read, children and
            // related items are built before attributes, and SetReadOnly runs last so it sees the
            // release state after attributes were written.
            ReadStereotype(token, proxyJsonObject, proxy, errors);

            var relatedToken = ContextToken.CreateContextTokenWithExtendedFilters(baseToken, proxy);
            // The properties are keyed by the JSON property names and come from a token derived
            // from baseToken and this proxy. The same dictionary drives both related lists and
            // attributes.
            var properties = token.FacetView.DataSource.GetApiProperties(relatedToken);
            ReadRelatedFromJson(token, baseToken, proxyJsonObject, proxy, properties, errors);
            ReadChildren(token, baseToken, proxyJsonObject, proxy, errors);
            ReadAttributesFromJson(token, proxyJsonObject, proxy, properties, errors);
            SetReadOnly(token, proxyJsonObject, proxy);
            return proxy;
        }

        /// <summary>
        /// Writes each entry of the "attributes" object to the proxy. The release-state attribute
        /// is held back and written after all the others, so every other attribute is checked by
        /// ReadAttribute against the release state the proxy had before this update.
        /// </summary>
        private static void ReadAttributesFromJson(ContextToken token, JToken proxyJsonObject, ProxyBase proxy, IDictionary<string, FacetViewProperty> properties, List<OperationError> errors)
        {
            var state = token.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(proxy.PrimaryEntity);

            var attributes = proxyJsonObject["attributes"] as JObject;
            if (attributes == null)
                return;

            JToken stateAttribute = null;
            IAttributeType stateAttributeType = null;

            foreach (var item in attributes)
            {
                FacetViewProperty property;
                IAttributeType attributeType;
                // A key must map to a FacetViewProperty and then, through its GroupItem key, to a
                // known attribute type. A miss in either step gives the same "could not be found"
                // error and the entry is skipped.
                if (!properties.TryGetValue(item.Key, out property) || !token.Context.Method.AttributeTypes.TryGetValue(property.GroupItem.Key, out attributeType))
                {
                    errors.Add(new OperationError("A property named " + item.Key + " could not be found."));
                    continue;
                }
                
                if (property.IsReadOnly)
                {
                    errors.Add(new OperationError("The property named " + item.Key + " is read only."));
                    continue;
                }

                // The state attribute is matched case-insensitively against the release cycle's
                // state attribute key; when the proxy has no release cycle type, no attribute is
                // deferred.
                if (state != null && StringComparer.OrdinalIgnoreCase.Equals(attributeType.Key, state.StateAttribute))
                {
                    stateAttribute = item.Value;
                    stateAttributeType = attributeType;
                    continue;
                }

                ReadAttribute(token, proxy, item.Value, attributeType, errors);
            }

            if (stateAttribute != null)
            {
                ReadAttribute(token, proxy, stateAttribute, stateAttributeType, errors);
            }
        }

        /// <summary>
        /// Builds each entry of the "children" array with this proxy as parent. A missing or
        /// non-array "children" value is ignored.
        /// </summary>
        private static void ReadChildren(ContextToken token, ContextToken baseToken, JToken proxyJsonObject, ProxyBase proxy, List<OperationError> errors)
        {
            var children = proxyJsonObject["children"] as JArray;
            if (children == null)
                return;

            foreach (var child in children)
            {
                var childProxy = FromJson(token, baseToken, child, errors, proxy);
                if (childProxy == null)
                {
                    errors.Add(new OperationError(String.Format("The child proxy for {0} could not be created!", child)));
                    // The first child that fails adds a second error next to the one from the
                    // recursive call and stops the loop, so later siblings are not processed at
                    // all.
                    return;
                }
            }
        }

        /// <summary>
        /// Takes the raw JSON text of an array of link objects and builds a LinksValue from it.
        /// Blank text returns null, which clears the stored links. Each entry needs an "address";
        /// "title" falls back to the address, and "mimeType" and "protocol" are optional. For
        /// example, [{"address":"x"}] gives one link titled "x" with no mime type.
        /// </summary>
        private static LinksValue ReadLinksValue(string stringValue, ContextToken token, List<OperationError> errors)
        {
            if (String.IsNullOrWhiteSpace(stringValue))
                return null;

            var linksValue = new LinksValue();
            var linksValueArray = JArray.Parse(stringValue);
            foreach (var linkValue in linksValueArray)
            {
                var address = linkValue["address"]?.Value<string>();

                if (String.IsNullOrWhiteSpace(address))
                {
                    errors.Add(new OperationError(String.Format("Address is missing in entry {0}", linkValue)));
                    continue;
                }

                var mimeType = linkValue["mimeType"]?.Value<string>();
                var title = linkValue["title"]?.Value<string>();
                if (String.IsNullOrWhiteSpace(title))
                {
                    title = address;
                }

                var protocol = linkValue["protocol"]?.Value<string>();
                token.Context.FileProtocols.TryGetProtocol(protocol, out var fileProtocol);

                // Without a protocol name the overload without a file protocol is used; the lookup
                // result above only matters when a name was given.
                if (String.IsNullOrWhiteSpace(protocol))
                {
                    linksValue.AddLink(title, address, mimeType);
                }
                else
                {
                    linksValue.AddLink(fileProtocol, title, address, mimeType);
                }
            }

            return linksValue;
        }

        /// <summary>
        /// Treats each array in "related" as the complete target set for that relation and syncs
        /// the stored links to it. Keys that don't map to a RelatedContextBase property, or whose
        /// value is not an array, are skipped silently, unlike unknown attribute keys.
        /// </summary>
        private static void ReadRelatedFromJson(ContextToken token, ContextToken baseToken, JToken proxyJsonObject, ProxyBase proxy, IDictionary<string, FacetViewProperty> properties, List<OperationError> errors)
        {
            var related = proxyJsonObject["related"] as JObject;
            if (related == null)
                return;

            foreach (var item in related)
            {
                FacetViewProperty property;
                if (!properties.TryGetValue(item.Key, out property) || !(property.GroupItem is RelatedContextBase))
                {
                    continue;
                }

                var array = item.Value as JArray;
                if (array == null)
                {
                    continue;
                }

                // Each related entry is resolved in the relation's own context with isRelated
                // true, so it may match an element anywhere in storage or be inserted as new.
                var relatedContextToken = ((RelatedContextBase)property.GroupItem).CreateRelatedContextToken(token);
                var existingRelatedProxies = ((RelatedContextBase)property.GroupItem).Get(token, proxy).ToDictionary(p => p.Id, p => p);
                // This copy starts with every existing link and shrinks as JSON entries are
                // matched, leaving exactly the links to remove. For example, existing {1,2} with
                // JSON [2,3] keeps 2, removes 1 and adds 3.
                var relatedProxiesToDelete = existingRelatedProxies.ToDictionary(p => p.Key, p => p.Value);
                var relatedProxiesToAdd = new List<ProxyBase>();
                foreach (var child in array)
                {
                    var childProxy = FromJson(relatedContextToken, baseToken, child, errors, null, true);
                    // A failed related entry is recorded and skipped, and the remaining entries
                    // are still processed, unlike ReadChildren, which stops.
                    if (childProxy == null)
                    {
                        errors.Add(new OperationError(String.Format("The related proxy for {0} could not be created!", child)));
                        continue;
                    }

                    if (existingRelatedProxies.TryGetValue(childProxy.Id, out _))
                    {
                        relatedProxiesToDelete.Remove(childProxy.Id);
                    }
                    else
                    {
                        relatedProxiesToAdd.Add(childProxy);
                    }
                }

                // Removals run before additions. CanRemove and CanAdd are asked only about the
                // owning proxy, not about the individual item.
                foreach (var relatedProxyToDelete in relatedProxiesToDelete.Values)
                {
                    if (((RelatedContextBase)property.GroupItem).CanRemove(token, proxy))
                    {
                        var result = ((RelatedContextBase)property.GroupItem).Remove(token, proxy, relatedProxyToDelete);
                        if (result.Type != OperationResultType.Success)
                        {
                            errors.Add(new OperationError(result.Message));
                        }
                    }
                    else
                    {
                        errors.Add(new OperationError("Cannot remove " + relatedProxyToDelete.Id + ": " + relatedProxyToDelete.Name + "."));
                    }
                }

                foreach (var relatedProxyToAdd in relatedProxiesToAdd)
                {
                    if (((RelatedContextBase)property.GroupItem).CanAdd(token, proxy))
                    {
                        var result = ((RelatedContextBase)property.GroupItem).Add(token, proxy, relatedProxyToAdd);
                        if (result.Type != OperationResultType.Success)
                        {
                            errors.Add(new OperationError(result.Message));
                        }
                    }
                    else
                    {
                        errors.Add(new OperationError("Cannot add " + relatedProxyToAdd.Id + ": " + relatedProxyToAdd.Name + "."));
                    }
                }
            }
        }

        /// <summary>
        /// Applies the optional "stereotype" value. It is matched case-insensitively against the
        /// AT_ID attribute or the origin key of the stereotypes allowed for the proxy's element
        /// type, and the match's origin key is stored. A missing key leaves the stereotype
        /// unchanged.
        /// </summary>
        private static void ReadStereotype(ContextToken token, JToken proxyJsonObject, ProxyBase proxy, List<OperationError> errors)
        {
            var stereotypeId = proxyJsonObject["stereotype"]?.Value<string>();
            if (stereotypeId == null)
                return;

            var stereotypes = token.Context.Configuration.GetStereoTypes(proxy.ElementType);
            var stereotype = stereotypes.FirstOrDefault(p => stereotypeId.Equals(p.PrimaryEntity.GetAttributeValue<string>("AT_ID"), StringComparison.OrdinalIgnoreCase) || stereotypeId.Equals(p.OriginKey, StringComparison.OrdinalIgnoreCase));
            if (stereotype == null)
            {
                errors.Add(new OperationError("The stereotype " + stereotypeId + " was not a valid stereotype found. Try to recompile the context."));
                return;
            }

            proxy.SetAttributeValue("ATX_STEREO_TYPE", stereotype.OriginKey);
        }

        /// <summary>
        /// Reads a three-way flag: true locks the proxy and records the current user as connection
        /// master entity, false clears that entity and unlocks, and an absent value leaves
        /// everything as is.
        /// </summary>
        private static void SetReadOnly(ContextToken token, JToken proxyJsonObject, ProxyBase proxy)
        {
            var setReadOnly = proxyJsonObject["setReadOnly"]?.Value<bool>();
            switch (setReadOnly)
            {
                case true:
                    proxy.SetAttributeValue("application/x-attribute.connection-master-entity", CultureInfo.InvariantCulture, token.User.OriginKey);
                    // Locking sets both the collection context to Diagram and the element context
                    // to All.
                    proxy.ReadOnlyCollectionContext = Configuration.ReadOnlyCollectionContext.Diagram;
                    proxy.ReadOnlyContext = Configuration.ReadOnlyContext.All;
                    break;
                case false:
                    // Change to readOnly: False. Clear the connection master entity.
                    proxy.SetAttributeValue("application/x-attribute.connection-master-entity", CultureInfo.InvariantCulture, null);
                    var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
                    var entity = proxy.PrimaryEntity;
                    var releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(entity);
                    // The read-only state is only cleared when the release cycle history does not
                    // itself require it.
                    if (!ShouldBeReadOnlyByTransitions(entity, releaseCycleElementType, releaseBehaviour))
                    {
                        // Only clear readOnly if there still should not be a readOnly state by the transitions.
                        // Otherwise edit functions on diagram will not work.
                        proxy.ReadOnlyCollectionContext = Configuration.ReadOnlyCollectionContext.None;
                        proxy.ReadOnlyContext = Configuration.ReadOnlyContext.None;
                    }
                    break;
                default:
                    // Do not set readOnly
                    break;
            }
        }

        /// <summary>
        /// Decides from the entity's release cycle diagram whether any performed transition should
        /// leave it read-only. It returns false when any input is null or no diagram exists. The
        /// state-changed shapes are taken in diagram order.
        /// </summary>
        private static bool ShouldBeReadOnlyByTransitions(IEntity entity, ReleaseCycleElementType releaseCycleElementType, Services.ReleaseCycleBehaviourBase releaseBehaviour)
        {
            if (entity == null || releaseCycleElementType == null || releaseBehaviour == null || !entity.TryGetReleaseCycleDiagram(out var diagram))
            {
                return false;
            }

            var entityStates = diagram.GetOrderedShapes()
                .Where(s => s.Type.Equals("STX_EV_STATE_CHANGED", StringComparison.OrdinalIgnoreCase))
                .ToList();
            var executedTransitionKeys = entityStates
                .Select(s => ((IEntity)s.Item).GetAttributeValue<string>("application/x-attribute.release-cycle.transition-key"))
                .ExcludeNullValues()
                .ToList();

            if (executedTransitionKeys.IsNotEmpty())
            {
                // The diagram is up-to-date. Find any transition that sets the readonly.
                return executedTransitionKeys.Any(t => releaseBehaviour.Transitions.GetValue(t)?.TargetReadOnlyState == ReleaseCycleTransition.ReadOnlyState.Set);
            }

            if (executedTransitionKeys.IsEmpty())
            {
                // The diagram has not yet been updated.
                // Find states that have been readonly-permitted transition from their start state.
                var transitionsFromState = releaseCycleElementType.OrderedTransitions
                    .Select(t => releaseBehaviour.Transitions.GetValue(t.Key))
                    .ExcludeNullValues()
                    .ToLookup(t => t.SourceState);

                // Find the last state on diagram. Don't count the start state.
                string lastState = null;
                foreach (var state in entityStates)
                {
                    var newState = ((IEntity)state.Item).GetAttributeValue<string>("AT_ID");
                    // Consecutive identical states are skipped. For example, states A, B with a
                    // transition A to B whose target read-only state is Set return true, while A,
                    // A never matches.
                    if (lastState != null && !lastState.Equals(newState, StringComparison.OrdinalIgnoreCase) && transitionsFromState[lastState].Any(t => t.TargetState == newState && t.TargetReadOnlyState == ReleaseCycleTransition.ReadOnlyState.Set))
                    {
                        // Immutable state reachable from one of the latest states.
                        return true;
                    }

                    lastState = newState;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves an LCID to a culture and accepts it only if it is the invariant culture or one
        /// of the storage's data cultures. Unknown LCIDs throw CultureNotFoundException, which is
        /// caught and reported. On failure the caller adds its own error too, so one bad culture
        /// yields two errors.
        /// </summary>
        private static bool TryGetCultureInfo(ContextToken token, int lcid, out CultureInfo culture, List<OperationError> errors)
        {
            try
            {
                culture = CultureInfo.GetCultureInfo(lcid);

                if (culture.LCID == 127)
                {
                    // This is the invariant culture.
                    return true;
                }

                if (token.Context.DataCultures.Contains(culture))
                {
                    return true;
                }
                else
                {
                    errors.Add(new OperationError("Culture " + culture.EnglishName + " not available in storage; Please configure the culture in admin page first or remove this attribute."));
                    culture = null;
                    return false;
                }
            }
            catch (CultureNotFoundException ex)
            {
                errors.Add(new OperationError(ex.Message));
                culture = null;
                return false;
            }
        }

        /// <summary>
        /// Expects an object keyed by LCID strings, for example {"127":"text","1031":"Text"}, and
        /// writes each culture's value separately. A non-numeric key is reported with LCID 0 in the
        /// message.
        /// </summary>
        internal static void ReadAttribute(ContextToken token, ProxyBase proxy, JToken attribute, IAttributeType attributeType, List<OperationError> errors)
        {
            foreach (var item in attribute.Children<JProperty>())
            {
                if (!int.TryParse(item.Name, out var lcid) || !TryGetCultureInfo(token, lcid, out var culture, errors))
                {
                    errors.Add(new OperationError(String.Format("The attribute {0} could not be saved for {1}, because the LCID was an invalid culture.", attributeType.Name, lcid)));
                    continue;
                }

                // For a string token this is the plain text, and for an array it is JSON text; the
                // selection and links cases below rely on this.
                var json = item.Value?.ToString();
                // The generic conversion is the default, and the switch below replaces it for
                // types whose JSON uses API names or needs special parsing.
                object value = AttributeProxy.ConvertToStorageValue(attributeType.DataType, attributeType, culture, token.Context.Storage, item.Value, null, null);
                switch (attributeType.DataType)
                {
                    case Evvitor.Base.Framework.Method.AttributeDataType.MultiSelectionValue:
                        var multiSelectionValue = item.Value as JArray;
                        if (multiSelectionValue != null)
                        {
                            // Array entries given as API names are mapped to internal value names,
                            // and unmapped entries are kept as written. An empty array becomes
                            // null.
                            var selectedNames = multiSelectionValue.Select(v =>
                            {
                                if (v == null) return null;
                                return v.ToString();
                            })
                            .ExcludeNullValues()
                            .Select(v => token.Context.Method.ValueTypesByApiName.TryGetValue(v, out ISelectableValue apiValue) ? apiValue.Name : v)
                            .ToArray();
                            value = selectedNames.Length == 0 ? null : selectedNames;
                        }
                        else if (token.Context.Method.ValueTypesByApiName.TryGetValue(json, out ISelectableValue multiSelectableValue))
                        {
                            value = multiSelectableValue.Name;
                        }
                        break;

                    case Evvitor.Base.Framework.Method.AttributeDataType.SelectionValue:
                        // When the text is not a known API name, the generic conversion result is
                        // kept.
                        if (token.Context.Method.ValueTypesByApiName.TryGetValue(json, out ISelectableValue selectableValue))
                        {
                            value = selectableValue.Name;
                        }
                        break;

                    case Evvitor.Base.Framework.Method.AttributeDataType.CombinedValue:
                        // A combined value is converted again from the text form, and then only
                        // its selection part is mapped from API name to internal name.
                        value = AttributeProxy.ConvertToStorageValue(attributeType.DataType, attributeType, culture, token.Context.Storage, json, null, null);
                        if (value is CombinedValue combinedValue && token.Context.Method.ValueTypesByApiName.TryGetValue(combinedValue.SelectionValuePart, out ISelectableValue combinedSelectableValue))
                        {
                            combinedValue.SelectionValuePart = combinedSelectableValue.Name;
                        }
                        break;

                    case Evvitor.Base.Framework.Method.AttributeDataType.LinksValue:
                        value = ReadLinksValue(json, token, errors);
                        break;
                }

                var storedValue = proxy.GetAttributeValue(attributeType.Name, culture);
                // In a released state the write is refused only when the value actually changes
                // and the attribute is not marked editable there, so resending unchanged values
                // does not fail.
                if (token.Context.Behaviours.ReleaseBehaviour.IsInStateCategoryReleased(proxy.PrimaryEntity) && !StorageUtility.ValueEquals(attributeType.DataType, value, storedValue) && !attributeType.EditableInReleasedStateGroup)
                {
                    errors.Add(new OperationError("The proxy is in released state and it is not allowed to change the value of " + attributeType.Name + "."));
                    continue;
                }

                // The value is written through the primary entity and then read back through the
                // proxy to confirm what storage kept.
                proxy.PrimaryEntity.SetAttributeValue(attributeType.Name, culture, value);

                var newValue = proxy.GetAttributeValue(attributeType.Name, culture);

                // For the listed types, the read-back value must equal what was written, or an
                // error is recorded. Types not listed, such as links, are not checked.
                switch (attributeType.DataType)
                {
                    case Evvitor.Base.Framework.Method.AttributeDataType.Boolean:
                    case Evvitor.Base.Framework.Method.AttributeDataType.Integer:
                    case Evvitor.Base.Framework.Method.AttributeDataType.Float:
                    case Evvitor.Base.Framework.Method.AttributeDataType.Date:
                    case Evvitor.Base.Framework.Method.AttributeDataType.Time:
                    case Evvitor.Base.Framework.Method.AttributeDataType.Timespan:
                    case Evvitor.Base.Framework.Method.AttributeDataType.Timestamp:
                    case Evvitor.Base.Framework.Method.AttributeDataType.MultiLineText:
                    case Evvitor.Base.Framework.Method.AttributeDataType.SingleLineText:
                    case Evvitor.Base.Framework.Method.AttributeDataType.CombinedValue:
                    case Evvitor.Base.Framework.Method.AttributeDataType.Email:
                    case Evvitor.Base.Framework.Method.AttributeDataType.SkypeName:
                    case Evvitor.Base.Framework.Method.AttributeDataType.SipAddress:
                    case Evvitor.Base.Framework.Method.AttributeDataType.Color:
                    case Evvitor.Base.Framework.Method.AttributeDataType.MultiSelectionValue:
                        {
                            if (!StorageUtility.ValueEquals(attributeType.DataType, value, newValue))
                            {
                                errors.Add(new OperationError(string.Format("The new attribute value of {0} was {1}; Expected was {2}.", attributeType.Name, newValue, value)));
                                continue;
                            }
                            break;
                        }

                    case Evvitor.Base.Framework.Method.AttributeDataType.SelectionValue:
                        {
                            if (!StorageUtility.ValueEquals(attributeType.DataType, value, newValue))
                            {
                                // For the error message, the stored selection name is shown as its
                                // API name when one exists, so it can be compared with the API
                                // names the caller sent.
                                var newValueString = string.Format("{0}", newValue);
                                if (token.Context.Method.ValueTypes.TryGetValue(newValueString, out var newSelectableValue))
                                {
                                    newValueString = newSelectableValue.GetApiName(token.Context.Storage) ?? newValueString;
                                }

                                errors.Add(new OperationError(string.Format("The new attribute value of {0} was {1}; Expected was {2}.", attributeType.Name, newValueString, value)));
                            }
                            break;
                        }
                }
            }
        }
    }
}
