/*
 * Static helpers for entities whose release-managed forms are containers and versions.
 * ConnectRelatedElements makes the connected-items contexts of a target selection match the
 * related context of a source selection. CopyLinks copies per-culture link values and can swap
 * Word or RTF attachments for generated PDFs. CreateDialogEntity builds transient dialog entities
 * that record their base selection in attributes, which GetBaseEntityFromDialogEntity later reads
 * back. ExpandEntities is used by SetOrderingAttribute so an element, its containers and its
 * versions all get the same sort index. DetermineProxyAndRelevantProxies chooses between container
 * and version when links are added or removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using static Evvitor.Base.Framework.Storage.StorageAttributes;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static class EntityHelper
    {
        #region Constant Fields

        /// <summary>
        /// Attribute key that SetOrderingAttribute writes; values are spaced by 10, and an inserted
        /// element gets the last index plus 10.
        /// </summary>
        private const string SORT_ORDER_ATTRIBUTE = "ATX_SORT_ORDER";

        #endregion
        #region Public Methods and Operators

        /// <summary>
        /// For each ConnectedItemsContext in the target's groups, finds a matching related context
        /// on the source side. It adds each source element that the target lacks, then removes each
        /// target element that the source no longer has. When the source context yields no
        /// candidates, every target connection of that context is removed.
        /// </summary>
        public static void ConnectRelatedElements(FacetViewSelection sourceSelection, FacetViewSelection targetSelection)
        {
            // Both related tokens are built with this privileged form of the source user rather
            // than with either selection's own user.
            var privilegedUser = UserUtility.AsPrivileged(sourceSelection.Token.User);
            // The target context's release behaviour drives every container and version decision
            // below, for sources as well as targets.
            var releaseBehaviour = targetSelection.Token.Context.Behaviours.ReleaseBehaviour;

            var sourceProxy = sourceSelection.FacetView.DataSource.GetProxy(sourceSelection);
            var targetProxy = targetSelection.FacetView.DataSource.GetProxy(targetSelection);

            // Get connected items including shape connections
            var connectedItems = sourceProxy.GetConnectedItems();
            sourceProxy.PrimaryEntity.TryGetAssociationDiagram(out var diagram);
            if (diagram != null)
            {
                var centeredShape = diagram.GetCenterShape();
                var shapeProxy = ProxyBase.Get(sourceProxy.Context, centeredShape.Item);
                var connectedShapeProxies = shapeProxy?.GetConnectedItems() ?? Enumerable.Empty<Tuple<RelationTypes, IItem, IItem>>().ToList();
                connectedItems.AddRange(connectedShapeProxies);
            }

            // Groups are read from the facet type's "Detail" view when one exists, else from the
            // selected facet view; the cancellation token is carried over.
            var relatedSourceContextToken = ContextToken.CreateContextToken(
                sourceSelection.Facet,
                sourceSelection.Token.Context,
                sourceSelection.Token.Role,
                privilegedUser,
                sourceSelection.Facet.Type.OrderedFacetViews.FirstOrDefault(fv => fv.Key == "Detail") ??
                sourceSelection.FacetView,
                sourceSelection.Token.CancellationToken);
            // The source type's inheritance hierarchy plus the fixed keys "editor", "Detail" and
            // "Details" extend both tokens, so the target groups are chosen with the source's
            // filters as well as the target's own.
            var filtersOfSourceContext = sourceProxy.PrimaryEntityType.InheritanceHierarchy.Union(new[] { "editor", "Detail", "Details" });
            var extendedRelatedSourceContextToken = ContextToken.CreateContextTokenWithExtendedFilters(relatedSourceContextToken, filtersOfSourceContext);
            var sourceFacetViewGroups = extendedRelatedSourceContextToken.FacetView.DataSource.GetGroups(extendedRelatedSourceContextToken);

            var relatedTargetContextToken = ContextToken.CreateContextToken(
                targetSelection.Facet,
                targetSelection.Token.Context,
                targetSelection.Token.Role,
                privilegedUser,
                targetSelection.Facet.Type.OrderedFacetViews.FirstOrDefault(fv => fv.Key == "Detail") ?? 
                targetSelection.FacetView,
                targetSelection.Token.CancellationToken);
            var extendedRelatedTargetContextToken = ContextToken.CreateContextTokenWithExtendedFilters(relatedTargetContextToken, targetProxy, targetSelection.Token.Filters.Union(filtersOfSourceContext));
            var targetFacetViewGroups = extendedRelatedTargetContextToken.FacetView.DataSource.GetGroups(extendedRelatedTargetContextToken);
            // A target counts as frozen when it is release-managed but not in process;
            // DetermineProxyAndRelevantProxies then links last versions instead of containers.
            var isTargetFrozen = releaseBehaviour.IsUnderReleaseManagement(targetProxy.PrimaryEntity) && !releaseBehaviour.IsInStateInProcess(targetProxy.PrimaryEntity);

            // The `as` cast yields null for group items that are not RelatedContextBase; those are
            // dropped, and only ConnectedItemsContext items are kept.
            foreach (var relatedTargetContext in targetFacetViewGroups.SelectMany(g => g.Properties).Select(x => x.GroupItem as RelatedContextBase)
                .ExcludeNullValues().Where(x => x is ConnectedItemsContext))
            {
                // A source context matches only if it has at least one relation filter and at
                // least one related filter, and every key of each also occurs in the target
                // context's filters. Example: source relation {A} and related {X} against target
                // relation {A,B} and related {X,Y} matches. A source context with no related
                // filters never matches. The first match wins.
                var relatedSourceContext = sourceFacetViewGroups.SelectMany(g => g.Properties).FirstOrDefault(p =>
                {
                    if (p.GroupItem is RelatedContextBase context)
                    {
                        if (context.RelationFilters.Count > 0 &&
                            context.RelationFilters.All(f => relatedTargetContext.RelationFilters.ContainsKey(f.Key)) &&
                            context.RelatedFilters.Count > 0)
                        {
                            return context.RelatedFilters.All(f => relatedTargetContext.RelatedFilters.ContainsKey(f.Key));
                        }
                        return false;
                    }
                    return false;
                })?.GroupItem as RelatedContextBase;
                if (relatedSourceContext != null)
                {
                    var sources = relatedSourceContext.Get(relatedSourceContextToken, sourceProxy);
                    // Only release-managed sources enter this sequence, and each is replaced by a
                    // proxy of its last version for the target's role and user.
                    var sourceVersions = sources
                        .Where(p => releaseBehaviour.IsUnderReleaseManagement(p.PrimaryEntity))
                        .Select(p => ProxyBase.Get(targetSelection.Token.Context, releaseBehaviour.GetLastVersionEntity(p.PrimaryEntity, targetSelection.Token.Role, targetSelection.Token.User)));
                    // Union merges the last versions with their element containers and removes
                    // duplicates, so a shared container appears once.
                    var sourcesAndHisVerionAndContainer = sourceVersions
                        .Union(sourceVersions.Select(p => ProxyBase.Get(targetSelection.Token.Context, releaseBehaviour.GetElementContainer(p.PrimaryEntity))));
                    // Targets are read once, before any Add, so the removal pass below never
                    // considers links added in this call.
                    var targets = relatedTargetContext.Get(relatedTargetContextToken, targetProxy);

                    if (sourcesAndHisVerionAndContainer.IsEmpty())
                    {
                        foreach (var target in targets)
                        {
                            // Each target is mapped to its relevant proxy, a container or a last
                            // version depending on the frozen flag. That proxy is the one removed;
                            // no tracking list is needed here.
                            DetermineProxyAndRelevantProxies(targetSelection, releaseBehaviour, target, isTargetFrozen, null, out var relevantTarget, out _);

                            relatedTargetContext.Remove(relatedTargetContextToken, targetProxy, relevantTarget);
                        }
                    }
                    else
                    {
                        // Collects every proxy already processed, together with its relevant
                        // counterpart, so a version and its container from the union are not
                        // handled twice.
                        var handledProxies = new List<ProxyBase>();

                        foreach (var source in sourcesAndHisVerionAndContainer)
                        {
                            if (!handledProxies.Contains(source))
                            {
                                // Re-read on each pass because an earlier Add may already have
                                // created the link.
                                var currentTargets = relatedTargetContext.Get(relatedTargetContextToken, targetProxy);
                                DetermineProxyAndRelevantProxies(targetSelection, releaseBehaviour, source, isTargetFrozen, handledProxies, out var relevantSource, out var expandedSources);

                                // Adds only when no current target has the origin key of the
                                // source or of its relevant proxy. Example: source is version V of
                                // container C on an unfrozen target, so the relevant proxy is C.
                                // If the targets already hold V or C, nothing is added; otherwise
                                // C is added.
                                if (!currentTargets.Any(p => p.OriginKey.In(expandedSources.Select(ep => ep.OriginKey))))
                                {
                                    relatedTargetContext.Add(relatedTargetContextToken, targetProxy, relevantSource);
                                }
                            }
                        }

                        // Reset so the removal pass tracks targets independently of the sources
                        // handled above.
                        handledProxies.Clear();

                        foreach (var target in targets)
                        {
                            if (!handledProxies.Contains(target))
                            {
                                // A target is removed only when neither it nor its relevant
                                // counterpart appears, by origin key, among the source's current
                                // related elements.
                                var currentSources = relatedSourceContext.Get(relatedSourceContextToken, sourceProxy);
                                DetermineProxyAndRelevantProxies(targetSelection, releaseBehaviour, target, isTargetFrozen, handledProxies, out var relevantTarget, out var expandedTargets);

                                if (!currentSources.Any(p => p.OriginKey.In(expandedTargets.Select(ep => ep.OriginKey))))
                                {
                                    relatedTargetContext.Remove(relatedTargetContextToken, targetProxy, relevantTarget);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one target links value per culture of the source links attribute. In every path
        /// that does not throw, it returns true, including the early exit when the entity cannot
        /// carry ATX_GENERATE_PDF.
        /// </summary>
        public static bool CopyLinks(this IEntity entity, IContext context, IUser user, bool? generatePdfIfConfigured = null, string sourceLinksValueAttributeTypeKey = "ATX_LINKS", string targetLinksValueAttributeTypeKey = "ATX_VIEWER_LINKS", bool dropTargetLinksValueAttribute = false)
        {
            if (context is null)
            {
                throw new ParameterException(nameof(context), nameof(CopyLinks));
            }

            if (entity is null)
            {
                throw new ParameterException(nameof(entity), nameof(CopyLinks));
            }

            if (user is null)
            {
                throw new ParameterException(nameof(user), nameof(CopyLinks));
            }

            // Explicitly passed null keys fall back to the same defaults as the optional
            // parameters.
            sourceLinksValueAttributeTypeKey = sourceLinksValueAttributeTypeKey ?? "ATX_LINKS";
            targetLinksValueAttributeTypeKey = targetLinksValueAttributeTypeKey ?? "ATX_VIEWER_LINKS";

            bool generatePdf;
            // An explicit flag wins. Otherwise the entity's ATX_GENERATE_PDF value decides, and an
            // entity that cannot have that attribute leaves its links untouched.
            if (generatePdfIfConfigured != null)
            {
                generatePdf = generatePdfIfConfigured.Value;
            }
            else
            {
                if (!entity.IsAttributePossible("ATX_GENERATE_PDF"))
                {
                    return true;
                }

                generatePdf = entity.GetAttributeValue<bool>("ATX_GENERATE_PDF");
            }

            // Resolved only when the first Word or RTF file needs converting, so entities without
            // such attachments do not need the service registered. A missing service throws at
            // that point.
            var lazyPdfGenerationService = new Lazy<IPdfGenerationService>(() =>
                ServiceLocator.Current.GetService<IPdfGenerationService>() ?? throw new InvalidOperationException("PDF generation service not found"));

            // Keyed by culture so the drop step below can find cultures that exist only on the
            // target; duplicate cultures would make ToDictionary throw.
            var sourceLinksValueAttributes = entity.GetAttributes(sourceLinksValueAttributeTypeKey.YieldThis()).ToDictionary(x => x.Culture);

            foreach (var sourceLinksValueAttribute in sourceLinksValueAttributes)
            {
                // A value that is null or not a LinksValue produces an empty target links value
                // for that culture.
                var sourceLinksValue = sourceLinksValueAttribute.Value.Value as LinksValue;
                var targetLinksValue = new LinksValue();

                foreach (var sourceLink in sourceLinksValue?.Links ?? Enumerable.Empty<Link>())
                {
                    // With PDF generation off, and in each fallback below where the link does not
                    // lead to a stored file, the link is copied unchanged.
                    if (!generatePdf)
                    {
                        targetLinksValue.AddLink(
                            sourceLink.FileProtocolKey,
                            sourceLink.Title,
                            sourceLink.Locator,
                            sourceLink.MimeType);
                        continue;
                    }

                    if (!context.FileProtocols.TryGetProtocol(sourceLink.FileProtocolKey, out var fileProtocol))
                    {
                        targetLinksValue.AddLink(
                            sourceLink.FileProtocolKey,
                            sourceLink.Title,
                            sourceLink.Locator,
                            sourceLink.MimeType);
                        continue;
                    }

                    if (!(fileProtocol is StorageFileProtocol storageFileProtocol))
                    {
                        targetLinksValue.AddLink(
                            sourceLink.FileProtocolKey,
                            sourceLink.Title,
                            sourceLink.Locator,
                            sourceLink.MimeType);
                        continue;
                    }

                    var file = storageFileProtocol.GetFile(sourceLink.Locator);
                    if (file == null)
                    {
                        targetLinksValue.AddLink(
                            sourceLink.FileProtocolKey,
                            sourceLink.Title,
                            sourceLink.Locator,
                            sourceLink.MimeType);
                        continue;
                    }

                    var pdfFile = file;
                    // Lower-cased so that "DOCX" or "Rtf" still triggers conversion.
                    var extension = storageFileProtocol.GetExtension(file.Key).ToLower();

                    if (extension == "docx" || extension == "doc" || extension == "rtf")
                    {
                        // On failure a warning is logged and the link below is still written.
                        if (!lazyPdfGenerationService.Value.TryGeneratePdfFile(file, storageFileProtocol, out pdfFile))
                        {
                            LoggingUtility.LogWarning(context.EventLog, 0, "Could not create PDF for the attachment '{Name}' of '{DisplayName}'.", file.Name, entity.GetDisplayName());
                        }
                    }

                    // For files that are not converted, pdfFile is still the original file, so the
                    // link points to it with its stored content type and the resolved protocol's
                    // key.
                    targetLinksValue.AddLink(
                        storageFileProtocol.Key,
                        sourceLink.Title,
                        pdfFile.Key,
                        pdfFile.ContentType);
                }

                // Written for every source culture, even when the new links value is empty.
                entity.SetAttributeValue(
                    targetLinksValueAttributeTypeKey,
                    sourceLinksValueAttribute.Key,
                    targetLinksValue);
            }

            if (dropTargetLinksValueAttribute)
            {
                var targetLinksValueAttributes = entity.GetAttributes(targetLinksValueAttributeTypeKey.YieldThis());
                // ToArray materialises the list before attributes are changed. Target cultures
                // that the source lacks are set to null, so the target ends up with the same
                // culture set as the source.
                foreach (var targetLinksValueAttribute in targetLinksValueAttributes.Where(x => !sourceLinksValueAttributes.ContainsKey(x.Culture)).ToArray())
                {
                    entity.SetAttributeValue(targetLinksValueAttributeTypeKey, targetLinksValueAttribute.Culture, null as object);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns null when the selection is null, when the view has no definition, when no
        /// content definition filters on the facet type name (case-insensitive), or when the mapped
        /// entity type is neither IItem nor IDiagram. Otherwise it commits a transient entity
        /// inside a transaction scope.
        /// </summary>
        public static IEntity CreateDialogEntity(FacetViewSelection selection, FacetView baseFacetView = null)
        {
            if (selection == null)
            {
                return null;
            }
            if (!selection.Token.Context.Views.ViewDefinitions.TryGetValue(selection.FacetView.Key, out var viewDefinition))
            {
                return null;
            }
            var contentDefinition = viewDefinition.OrderedContentDefinitions.FirstOrDefault(d =>
                d.OrderedFilters.Any(f => f.Key.Equals(selection.Facet.Type.Name, StringComparison.OrdinalIgnoreCase)));
            if (contentDefinition == null)
            {
                return null;
            }

            var contentType = contentDefinition.OrderedContentFilters.Select(f => f.Key).FirstOrDefault();
            // Without content filters, the facet type's first element type is used; otherwise the
            // element type named by the first content filter key.
            var elementType = contentType == null ? selection.Facet.Type.OrderedElementTypes.First() : selection.Facet.Type.ElementTypes[contentType];
            var mapping = elementType.PrimaryMapping;
            using (var scope = new TransactionScope(selection.Token.Context.Storage))
            {
                IEntity result = null;
                // A fresh GUID becomes the entity's origin key and also keys the
                // SuspendAutoTransitionsScope held while the entity is set up.
                var originKey = Guid.NewGuid().ToString();
                using (new SuspendAutoTransitionsScope(originKey))
                {
                    if (mapping.EntityType == typeof(IItem))
                    {
                        // Item kind comes from the method's item type definition when one exists,
                        // else ItemKind.OBJ.
                        var kind = selection.Token.Context.Method.ItemTypes.TryGetValue(mapping.EntityTypeString, out var itemType) ? 
                            itemType.DefaultKind : ItemKind.OBJ;
                        var item = selection.Token.Context.Storage.CreateTransientItem(kind);
                        item.OriginKey = originKey;
                        item.Type = mapping.EntityTypeString;
                        result = item;
                    }
                    else if (mapping.EntityType == typeof(IDiagram))
                    {
                        var diagram = selection.Token.Context.Storage.CreateTransientDiagram();
                        diagram.OriginKey = originKey;
                        diagram.Type = mapping.EntityTypeString;
                        result = diagram;
                    }

                    if (baseFacetView != null && result != null)
                    {
                        // For related base views the selection key is the base key; otherwise the
                        // version key, or the context key when there is no version key.
                        // GetBaseEntityFromDialogEntity reads base-key, base-version-key and
                        // base-context-key in that order.
                        var baseKey = baseFacetView.Type.HasFlag(FacetViewType.Related) ? 
                            selection.SelectionKey : selection.VersionKey ?? selection.ContextKey;
                        result.SetAttributeValue("application/x-attribute.base-facet-type-name", CultureInfo.InvariantCulture, baseFacetView.FacetType.Name);
                        result.SetAttributeValue("application/x-attribute.base-facet-view-key", CultureInfo.InvariantCulture, baseFacetView.Key);
                        result.SetAttributeValue("application/x-attribute.base-key", CultureInfo.InvariantCulture, baseKey);
                        result.SetAttributeValue("application/x-attribute.base-context-key", CultureInfo.InvariantCulture, selection.ContextKey);
                        result.SetAttributeValue("application/x-attribute.base-selection-key", CultureInfo.InvariantCulture, selection.SelectionKey);
                        result.SetOriginKeys("application/x-attribute.base-selection-keys", selection.SelectionKeys);
                        result.SetAttributeValue("application/x-attribute.base-version-key", CultureInfo.InvariantCulture, selection.VersionKey);
                        result.SetAttributeValue("application/x-attribute.is-in-creation", true);
                    }
                }
                // Leaving here skips Commit, so the scope is disposed uncommitted.
                if (result == null)
                {
                    return null;
                }
                scope.Commit();
                return result;
            }
        }

        /// <summary>
        /// Expanded the entities by their container and their versions
        /// </summary>
        /// <param name="token">The context token</param>
        /// <param name="proxy">The element</param>
        public static IEnumerable<IEntity> ExpandEntities(ContextToken token, ProxyBase proxy)
        {
            // Returns the primary entity first, then its element container (when the type supports
            // versions), its version container (when it supports variants), and the versions.
            // Duplicates are removed by origin key, so a container that is also returned as a
            // version appears once.
            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            var entities = new List<IEntity> { proxy.PrimaryEntity };
            var releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(proxy.PrimaryEntity);
            var container = releaseCycleElementType?.SupportsVersions == true ? releaseBehaviour.GetElementContainer(proxy.PrimaryEntity) : null;
            var variantContainer = releaseCycleElementType?.SupportsVariants == true ? releaseBehaviour.GetVersionContainer(proxy.PrimaryEntity) : null;
            // Versions are read from the variant container when there is one, otherwise from the
            // element container.
            var versions = container != null || variantContainer != null ? releaseBehaviour.GetVersionEntities(variantContainer ?? container, token.Role, token.User) : null;
            if (container != null)
            {
                entities.Add(container);
            }

            if (variantContainer != null)
            {
                entities.Add(variantContainer);
            }

            if (versions != null && versions.ExcludeNullValues().IsNotEmpty())
            {
                entities.AddRange(versions);
            }

            return entities.DistinctBy(e => e.OriginKey);
        }

        /// <summary>
        /// The attribute type is derived from the caller's member name, so a property getter reads
        /// the attribute for that property. A null entity yields default(T).
        /// </summary>
        public static T GetApplicationProperty<T>(this IEntity entity, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (entity != null)
            {
                return entity.GetAttributeValue<T>(StorageAttributes.GetApplicationAttributeTypeOfProperty(propertyName), CultureInfo.InvariantCulture);
            }

            return default(T);
        }

        /// <summary>
        /// Works only on an ItemProxy of kind DialogProxy and throws otherwise. The base is the
        /// first entity found through the base-key, base-version-key or base-context-key
        /// attributes, falling back to the dialog entity itself. It returns true only when that
        /// base is an EntityProxy.
        /// </summary>
        public static bool GetBaseEntityFromDialogEntity(
            this IEntity dialogEntity,
            out EntityProxy baseEntity,
            out ItemProxy itemProxyOfDialogEntity)
        {
            itemProxyOfDialogEntity = dialogEntity as ItemProxy;
            if (itemProxyOfDialogEntity?.Kind != ItemKind.DialogProxy)
            {
                throw new InvalidOperationException($"{nameof(GetBaseEntityFromDialogEntity)} can only be used this items of kind {ItemKind.DialogProxy}.");
            }
            var baseEntityAsEntity = dialogEntity.GetBaseEntity("application/x-attribute.base-key")
                                                ?? dialogEntity.GetBaseEntity("application/x-attribute.base-version-key")
                                                ?? dialogEntity.GetBaseEntity("application/x-attribute.base-context-key")
                                                ?? dialogEntity;
            baseEntity = baseEntityAsEntity as EntityProxy;

            return baseEntity != null;
        }

        /// <summary>
        /// Diagrams are searched for linked items of type OTX_EvvitorDocument, and items for
        /// documents connected through CTX_IS_DOCUMENT. Other entities are left unchanged. It
        /// returns true in every case.
        /// </summary>
        public static bool RemoveLinkedDocuments(this IEntity entity)
        {
            var documents = Enumerable.Empty<IItem>();
            var diagram = entity as IDiagram;
            var item = entity as IItem;
            if (diagram != null)
            {
                // ToList materialises the documents before the loop unlinks them from the diagram.
                documents = diagram.GetLinkedItems().Where(i => i.Type == "OTX_EvvitorDocument").ToList();
            }
            else if (item != null)
            {
                documents = item.GetConnectedItems("OTX_EvvitorDocument", "CTX_IS_DOCUMENT").ToList();
            }

            foreach (var document in documents)
            {
                // The deletion set holds the document plus its direct source and target items.
                var documentWithRelatedEntities = document.YieldThis().Union(document.GetTargetItems().Union(document.GetSourceItems())).Distinct();
                if (diagram != null)
                {
                    // A document is only unlinked from this diagram, and is deleted only when no
                    // diagram links it any more.
                    diagram.RemoveLinkedItem(document);
                    if (document.GetLinkedDiagrams().IsEmpty())
                    {
                        entity.Storage.Delete(documentWithRelatedEntities);
                    }
                }
                else if (item != null)
                {
                    entity.Storage.Delete(documentWithRelatedEntities);
                }
            }

            return true;
        }

        /// <summary>
        /// Values for which IsDefault holds are written as null; a null entity is ignored. The
        /// attribute type comes from the caller's member name, as in GetApplicationProperty.
        /// </summary>
        public static void SetApplicationProperty<T>(this IEntity entity, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var nullableValue = value.IsDefault() ? null : (object)value;
            if (entity != null)
            {
                entity.SetAttributeValue(StorageAttributes.GetApplicationAttributeTypeOfProperty(propertyName), CultureInfo.InvariantCulture, nullableValue);
            }
        }

        /// <summary>
        /// Without insertedProxy it renumbers every proxy from the data source in steps of 10. With
        /// insertedProxy it places the inserted element after the last remaining proxy. It returns
        /// false when there is no release behaviour, no other proxy, or when the last proxy has no
        /// sort order.
        /// </summary>
        public static bool SetOrderingAttribute(ContextToken token, ProxyBase proxy, ProxyBase insertedProxy = null)
        {
            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return false;
            }

            var releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(proxy.PrimaryEntity);
            var currentProxies = token.FacetView.DataSource.GetProxies(token, proxy).ToList();
            var entitiesToSort = currentProxies.ToList();
            // When the proxy is an element or version container of a versioned type, version
            // entities are dropped from the list. Only the remaining elements are numbered, and
            // ExpandEntities passes each index on to its versions.
            if (releaseCycleElementType != null && releaseCycleElementType.SupportsVersions)
            {
                if (releaseCycleElementType.IsElementContainer(proxy.PrimaryEntity) || releaseCycleElementType.IsVersionContainer(proxy.PrimaryEntity))
                {
                    foreach (var currentProxy in currentProxies)
                    {
                        if (releaseCycleElementType.IsVersionEntity(currentProxy.PrimaryEntity))
                        {
                            entitiesToSort.Remove(currentProxy);
                        }
                    }
                }
            }

            // The removal above worked on a copy, so the loop over currentProxies was not modified
            // while it ran.
            currentProxies = entitiesToSort;

            var index = 0;
            if (insertedProxy == null)
            {
                // Example: proxies A, B, C get 0, 10 and 20, and each index is also written to
                // that proxy's containers and versions.
                foreach (var currentProxy in currentProxies)
                {
                    var expandedProxies = ExpandEntities(token, currentProxy);
                    foreach (var expandedProxy in expandedProxies)
                    {
                        expandedProxy.SetAttributeValue(SORT_ORDER_ATTRIBUTE, CultureInfo.InvariantCulture, index);
                    }

                    index = index + 10;
                }
            }
            else
            {
                var expandedInsertedEntities = ExpandEntities(token, insertedProxy);
                // The inserted element and its expansions are removed first, so the "last" proxy
                // is the one it follows, not itself.
                currentProxies.RemoveAll(p => p.OriginKey.In(expandedInsertedEntities.Select(e => e.OriginKey)));

                var lastProxy = currentProxies.LastOrDefault();
                if (lastProxy == null)
                {
                    return false;
                }

                // Example: if the last remaining proxy holds 20, every expanded entity of the
                // inserted element gets 30.
                var sortOrderIndex = lastProxy?.PrimaryEntity.GetAttributeValue<int?>(SORT_ORDER_ATTRIBUTE, CultureInfo.InvariantCulture);
                if (!sortOrderIndex.HasValue)
                {
                    return false;
                }

                foreach (var current in expandedInsertedEntities)
                {
                    current.SetAttributeValue(SORT_ORDER_ATTRIBUTE, CultureInfo.InvariantCulture, sortOrderIndex + 10);
                }
            }

            return true;
        }
        #endregion

        #region Methods

        /// <summary>
        /// A release-managed proxy on an unfrozen target that is a version is mapped to its element
        /// container. On a frozen target, a release-managed proxy that is not a version is mapped
        /// to the last version for the selection's role and user. Other proxies stay as given. The
        /// expanded set is the original plus the relevant proxy without duplicates, and it is
        /// appended to handledProxies when that list is given, skipping entries already present.
        /// </summary>
        private static void DetermineProxyAndRelevantProxies(FacetViewSelection selection, ReleaseCycleBehaviourBase releaseBehaviour, ProxyBase proxy, bool isTargetFrozen, List<ProxyBase> handledProxies, out ProxyBase relevantProxy, out IEnumerable<ProxyBase> expandedProxies)
        {
            relevantProxy = proxy;
            if (releaseBehaviour.IsUnderReleaseManagement(relevantProxy.PrimaryEntity))
            {
                if (!isTargetFrozen)
                {
                    if (releaseBehaviour.IsVersionEntity(relevantProxy.PrimaryEntity))
                    {
                        relevantProxy = ProxyBase.Get(selection.Token.Context, releaseBehaviour.GetElementContainer(relevantProxy.PrimaryEntity));
                    }
                }
                else
                {
                    if (!releaseBehaviour.IsVersionEntity(relevantProxy.PrimaryEntity))
                    {
                        relevantProxy = ProxyBase.Get(selection.Token.Context, releaseBehaviour.GetLastVersionEntity(relevantProxy.PrimaryEntity, selection.Token.Role, selection.Token.User));
                    }
                }
            }

            expandedProxies = new List<ProxyBase> { proxy, relevantProxy }.Distinct();
            handledProxies?.AddRange(expandedProxies.Where(p => !handledProxies.Contains(p)));
        }
        #endregion
    }
}
