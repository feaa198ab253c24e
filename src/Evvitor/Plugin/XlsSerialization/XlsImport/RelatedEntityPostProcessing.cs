/*
 * Reconciles one target entity's related-entity connections with the text of a spreadsheet cell.
 * The static helpers parse ';'-separated 'key:title' lists and compare the stored list with the
 * cell text. The result is a set of titles to connect and a set of origin keys to disconnect.
 * ApplyChangesToRelatedContext applies that result to the target storage's related context. It
 * removes connections first, then adds them, resolving each title to one existing candidate or a
 * newly created entity. Every refused or failed step is appended to troubleMessages. An instance
 * holds the source and target proxies and the row and column details of the current cell.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Plugin.XlsSerialization.XlsImport
{
    /// <summary>
    /// Built for one cell; the properties only return the constructor arguments, and
    /// RelatedContextMetaData starts as an empty list for callers to fill.
    /// </summary>
    class RelatedEntityPostProcessing
    {
        public RelatedEntityPostProcessing(ProxyBase sourceStorageProxy, ProxyBase targetStorageProxy, uint currentRowNumber, string currentRowEntityDisplayName, string currentRowEntityType, string currentColumnTitle)
        {
            SourceStorageProxy = sourceStorageProxy;
            TargetStorageProxy = targetStorageProxy;
            CurrentRowNumber = currentRowNumber;
            CurrentRowEntityDisplayName = currentRowEntityDisplayName;
            CurrentRowEntityType = currentRowEntityType;
            CurrentColumnTitle = currentColumnTitle;
            RelatedContextMetaData = new List<Tuple<RelatedContextBase, string, string>>();
        }

        public string CurrentColumnTitle { get; }

        public string CurrentRowEntityDisplayName { get; }

        public string CurrentRowEntityType { get; }

        public uint CurrentRowNumber { get; }

        public List<Tuple<RelatedContextBase, string, string>> RelatedContextMetaData { get; }

        public ProxyBase SourceStorageProxy { get; }

        public ProxyBase TargetStorageProxy { get; }

        /// <summary>
        /// Compares both lists by origin key only and ignores titles. Example: old "a:X;b:Y", new
        /// "b:Z;c:W" gives add {c}, remove {a}; b stays even though its title changed.
        /// </summary>
        public static void ReduceRelatedContextListsWithGuidOnTitleAndGuidOnTitle(string newRelatedEntityOriginKeyAndTitleTags, string oldRelatedEntityOriginKeyAndTitleTags, out HashSet<string> relatedEntityOriginKeysToAdd, out HashSet<string> relatedEntityOriginKeysToRemove)
        {
            List<Tuple<string, string>> xmlRelatedContextKeys = SplitRelatedContextKeys(oldRelatedEntityOriginKeyAndTitleTags).ToList();
            List<Tuple<string, string>> cellRelatedContextKeys = SplitRelatedContextKeys(newRelatedEntityOriginKeyAndTitleTags).ToList();

            HashSet<Tuple<string, string>> xmlKeysToRemove = new HashSet<Tuple<string, string>>(xmlRelatedContextKeys);
            HashSet<Tuple<string, string>> keysToAdd = new HashSet<Tuple<string, string>>(cellRelatedContextKeys);

            foreach (Tuple<string, string> keyAndName in cellRelatedContextKeys)
            {
                // Drops every old entry whose key still appears in the new list, whatever its
                // title, so only vanished keys remain to be removed.
                xmlKeysToRemove.RemoveWhere(t => keyAndName.Item1 == t.Item1);
            }

            foreach (Tuple<string, string> keyAndName in xmlRelatedContextKeys)
            {
                // Drops every new entry whose key already existed, so only keys absent from the
                // old list are added.
                keysToAdd.RemoveWhere(t => keyAndName.Item1 == t.Item1);
            }

            relatedEntityOriginKeysToAdd = new HashSet<string>(keysToAdd.Select(t => t.Item1).Distinct());
            relatedEntityOriginKeysToRemove = new HashSet<string>(xmlKeysToRemove.Select(t => t.Item1).Distinct());
        }

        /// <summary>
        /// The new side is plain titles and the old side is 'key:title' pairs, so the two are
        /// matched by title. Example: new "X; Z", old "a:X;b:Y" gives titles to add {Z} and keys to
        /// remove {b}. newRelatedEntityTitleTags must not be null, because it is split directly.
        /// </summary>
        public static void ReduceRelatedContextListsWithTitleAndGuidOnTitle(string newRelatedEntityTitleTags, string oldRelatedEntityOriginKeyAndTitleTags, out HashSet<string> relatedEntityTitlesToAdd, out HashSet<string> relatedEntityOriginKeysToRemove)
        {
            // Splits on ';', trims each part and drops blank parts, so " X ;; Z" yields {X, Z}.
            relatedEntityTitlesToAdd = new HashSet<string>(newRelatedEntityTitleTags.Split(';').Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());

            List<Tuple<string, string>> xmlRelatedContextKeys = SplitRelatedContextKeys(oldRelatedEntityOriginKeyAndTitleTags).ToList();

            HashSet<Tuple<string, string>> xmlKeysToRemove = new HashSet<Tuple<string, string>>(xmlRelatedContextKeys);
            foreach (string name in relatedEntityTitlesToAdd)
            {
                // Keeps an old entry out of the removal set when its title is still listed in the
                // cell. The comparison is ordinal and case-sensitive here;
                // ApplyChangesToRelatedContext later checks titles case-insensitively.
                xmlKeysToRemove.RemoveWhere(t => name == t.Item2);
            }

            // Removes titles that already appear in the old list, so only new titles reach the add
            // step.
            relatedEntityTitlesToAdd.RemoveWhere(s => xmlRelatedContextKeys.Select(t => t.Item2).Contains(s));
            relatedEntityOriginKeysToRemove = new HashSet<string>(xmlKeysToRemove.Select(t => t.Item1).Distinct());
        }

        /// <summary>
        /// A null input gives an empty sequence. Each ';' part is split only at its first ':', and
        /// both halves are trimmed. Parts without a ':' are dropped. Example: "k1: A:B ; junk;
        /// k2:C" yields (k1, "A:B") and (k2, "C").
        /// </summary>
        public static IEnumerable<Tuple<string, string>> SplitRelatedContextKeys(string appAttrValue)
        {
            return (appAttrValue
                ?.Split(';')
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s =>
                {
                    string[] subItems = s.Split(new[] { ':' }, 2);
                    return subItems.Length == 2 ? new Tuple<string, string>(subItems[0].Trim(), subItems[1].Trim()) : null;
                })
                .Where(t => t != null)) ?? Enumerable.Empty<Tuple<string, string>>();
        }

        /// <summary>
        /// Loads the entity for originKey in the token's storage and takes its element-container
        /// origin key, falling back to originKey itself when that lookup gives null. This key is
        /// passed to CommonUtility.In together with the adapter's own origin key and its primary
        /// entity's container origin key.
        /// </summary>
        private static bool IsAdapterToRemove(ContextToken token, EntityAdapter adapter, string originKey)
        {
            string sourceAdressedOriginKey = token.Context.Behaviours.ReleaseBehaviour.GetElementContainerOriginKey(token.Context.Storage.LoadByOriginKey<IEntity>(originKey)) ?? originKey;

            return CommonUtility.In(sourceAdressedOriginKey, adapter.EntityOriginKey, token.Context.Behaviours.ReleaseBehaviour.GetElementContainerOriginKey(adapter.Proxy.PrimaryEntity));
        }

        public bool ApplyChangesToRelatedContext(RelatedContextBase sourceStorageContextBase, string cellValueText, string xmlValueText, ContextToken targetStorageContextToken, ProxyBase newTargetProxy, IList<string> troubleMessages, bool preferXlsChanges)
        {
            bool relatedContextChanged = false;

            // Looks up the target's related context through the facet view data source, using the
            // source context's Key and a token extended with filters for newTargetProxy. The
            // explicit cast throws if GroupItem is not a RelatedContextBase.
            RelatedContextBase managedRelatedContext = (RelatedContextBase)targetStorageContextToken.FacetView.DataSource.GetProperty
            (ContextToken.CreateContextTokenWithExtendedFilters(targetStorageContextToken, newTargetProxy), sourceStorageContextBase.Key).GroupItem;

            // Flattens grouped entries: an item with a non-blank GroupKey contributes its child
            // adapters, and any other item contributes itself. The query is deferred, so it is
            // evaluated again each time it is enumerated below.
            IEnumerable<EntityAdapter> relatedEntityAdapters = new RelatedContext(managedRelatedContext, newTargetProxy, targetStorageContextToken).
                ItemsSource.SelectMany(e => !string.IsNullOrWhiteSpace(e.GroupKey) ? e.ChildAdapters : StorageUtility.YieldThis(e));
            // The add and remove permissions are read once, before any change is made.
            bool relatedContextCanAddNew = managedRelatedContext.CanAddNew;
            bool relatedContextCanRemove = managedRelatedContext.CanRemove(targetStorageContextToken, newTargetProxy);

            // Reduce List of Related contexts in cell and xml column to connect and disconnect within target entity
            ReduceRelatedContextListsWithTitleAndGuidOnTitle(cellValueText, xmlValueText, out HashSet<string> relatedEntityTitlesToAdd, out HashSet<string> relatedEntityOriginKeysToRemove);

            // For a single-occurrence context when spreadsheet changes are preferred, removal
            // works on the one existing adapter instead of on matching origin keys. Any other
            // combination falls through to the key-based loop.
            if (preferXlsChanges && managedRelatedContext.MaxOccurrence == 1)
            {
                // The single connection is removed only if its title is not among the titles to
                // add (ignoring case) and the stored list had something to remove. Example: cell
                // "B", stored "k1:A", connected "A" removes A, and the add loop then connects B.
                if (relatedEntityAdapters.One() && !relatedEntityTitlesToAdd.Contains(relatedEntityAdapters.Single().Title, StringComparer.OrdinalIgnoreCase) && relatedEntityOriginKeysToRemove.IsNotEmpty())
                {
                    EntityAdapter singleAdapterToRemove = relatedEntityAdapters.Single();
                    if (!relatedContextCanRemove)
                    {
                        troubleMessages.Add($"Prohibited to remove connection from entity with origin key '{singleAdapterToRemove.EntityOriginKey}' to entity with origin key '{newTargetProxy.PrimaryEntity.OriginKey}' in target storage.");
                    }
                    else if (managedRelatedContext.Remove(targetStorageContextToken, newTargetProxy, singleAdapterToRemove.Proxy).Type == OperationResultType.Success)
                    {
                        relatedContextChanged = true;
                    }
                    else
                    {
                        troubleMessages.Add($"Can not remove connection from entity with origin key '{singleAdapterToRemove.EntityOriginKey}' to entity with origin key '{newTargetProxy.PrimaryEntity.OriginKey}' in target storage.");
                    }
                }
            }
            else
            {
                // Remove old connections
                foreach (string xmlRelatedEntityOriginKey in relatedEntityOriginKeysToRemove)
                {
                    if (relatedContextCanRemove)
                    {
                        // A key with no matching adapter is skipped without a message.
                        EntityAdapter relatedEntityAdapterToRemove = relatedEntityAdapters.FirstOrDefault(a => IsAdapterToRemove(targetStorageContextToken, a, xmlRelatedEntityOriginKey));

                        if (relatedEntityAdapterToRemove != null)
                        {
                            ProxyBase toRemoveProxy = relatedEntityAdapterToRemove.Proxy;

                            // try to resolve higher order entity to entity (k2 to k0)
                            ReleaseCycleBehaviourBase releaseCycleBehaviour = targetStorageContextToken.Context.Behaviours.ReleaseBehaviour;
                            // The null checks let entities without a release-cycle element type
                            // keep the adapter's own proxy.
                            ReleaseCycleElementType toRemoveEntityType = releaseCycleBehaviour.GetReleaseCycleElementType(relatedEntityAdapterToRemove.Proxy?.PrimaryEntity.Type);
                            if (toRemoveEntityType?.SupportsVariants == true || toRemoveEntityType?.SupportsVersions == true)
                                if (toRemoveEntityType.IsVersionEntity(relatedEntityAdapterToRemove.Proxy?.PrimaryEntity))
                                    toRemoveProxy = ProxyBase.Get(targetStorageContextToken.Context, (IEntity)releaseCycleBehaviour.GetElementContainer(relatedEntityAdapterToRemove.Proxy?.PrimaryEntity));

                            // Any outcome other than Success counts as a failure and is reported
                            // with the adapter's origin key.
                            if (managedRelatedContext.Remove(targetStorageContextToken, newTargetProxy, toRemoveProxy).Type == OperationResultType.Success)
                            {
                                relatedContextChanged = true;
                            }
                            else
                            {
                                troubleMessages.Add($"Can not remove connection from entity with origin key '{relatedEntityAdapterToRemove.EntityOriginKey}' to entity with origin key '{newTargetProxy.PrimaryEntity.OriginKey}' in target storage.");
                            }
                        }
                    }
                    else
                    {
                        // When removal is not permitted, one message is added for each key that
                        // would have been removed, whether or not a matching adapter exists.
                        troubleMessages.Add($"Prohibited to remove connection from entity with origin key '{xmlRelatedEntityOriginKey}' to entity with origin key '{newTargetProxy.PrimaryEntity.OriginKey}' in target storage.");
                    }
                }
            }

            // Add new connections
            foreach (string relatedEntityName in relatedEntityTitlesToAdd.ToArray())
            {
                // Skips titles that already match a connected adapter, ignoring case.
                bool relatedEntityIsNotConnected = !relatedEntityAdapters.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a.Title, relatedEntityName));

                // connect new entities
                if (relatedEntityIsNotConnected)
                {
                    bool relatedContextCanAdd = managedRelatedContext.CanAdd(targetStorageContextToken, newTargetProxy);
                    // The search text is wrapped in double quotes only for a
                    // RelatedEntitiesContext; other context types receive the raw title.
                    IEnumerable<ProxyBase> candidateEntityProxies = managedRelatedContext.GetCandidates(targetStorageContextToken, newTargetProxy, managedRelatedContext is RelatedEntitiesContext ? $"\"{relatedEntityName}\"" : relatedEntityName);

                    // Exactly one candidate is connected. No candidates leads to creating a new
                    // entity under the title. Several candidates cannot be resolved and produce a
                    // message with their count.
                    if (candidateEntityProxies.One())
                    {
                        if (relatedContextCanAdd)
                        {
                            if (managedRelatedContext.Add(targetStorageContextToken, newTargetProxy, candidateEntityProxies.First()).Type == OperationResultType.Success)
                            {
                                relatedContextChanged = true;
                            }
                            else
                            {
                                troubleMessages.Add($"Can not connect entity with origin key '{candidateEntityProxies.First().PrimaryEntity.OriginKey}' to entity with origin key '{newTargetProxy.PrimaryEntity.OriginKey}' in target storage.");
                            }
                        }
                        else
                        {
                            troubleMessages.Add($"Prohibited to connect entity with origin key '{candidateEntityProxies.First().PrimaryEntity.OriginKey}' to entity with origin key '{newTargetProxy.PrimaryEntity.OriginKey}' in target storage.");
                        }
                    }
                    else if (candidateEntityProxies.IsEmpty())
                    {
                        if (relatedContextCanAddNew)
                        {
                            // The new entity is created under the cell title and the related
                            // context's Key.
                            if (managedRelatedContext.AddNew(targetStorageContextToken, newTargetProxy, relatedEntityName, managedRelatedContext.Key).Type == OperationResultType.Success)
                            {
                                relatedContextChanged = true;
                            }
                            else
                            {
                                troubleMessages.Add($"Can not connect new entity with name '{relatedEntityName}' to entity with origin key '{newTargetProxy.PrimaryEntity.OriginKey}' in target storage.");
                            }
                        }
                        else
                        {
                            troubleMessages.Add($"Prohibited to connect new entity with name '{relatedEntityName}' to entity with origin key '{newTargetProxy.PrimaryEntity.OriginKey}' in target storage.");
                        }
                    }
                    else
                    {
                        troubleMessages.Add($"Can not determine which of the {candidateEntityProxies.Count()} candidate entities has to be connected to the entity with origin key '{newTargetProxy.PrimaryEntity.OriginKey}' in target storage.");
                    }
                }
            }

            // True if at least one Remove, Add or AddNew returned Success, even if other steps
            // failed.
            return relatedContextChanged;
        }

        public string GetMassDataRelatedContextApplicationAttributeValue(IStorage storage, RelatedContextBase metaData)
        {
            // Reads the string attribute named by the fixed prefix plus metaData.TextKey from the
            // entity found by the source proxy's origin key, using invariant culture. A null
            // storage, proxy, entity or attribute value yields an empty string.
            return storage?.LoadByOriginKey<IEntity>(SourceStorageProxy?.OriginKey)?.GetAttributeValue<string>("application/x-attribute.mass-data.related-context." + metaData?.TextKey, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
