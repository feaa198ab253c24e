/*
 * Applies one set of edits made in a dialog to every editable entity of a selection, in two rounds
 * that both run through Execute. When the dialog is the "MassEdit" view, Execute collects the
 * attribute values and relation changes entered on the dialog's proxy and opens the
 * "MassEditConfirmation" view on that same proxy. When the dialog is the confirmation view,
 * Execute writes the attributes through property setters, replays relation Add/Remove calls for
 * each entity and then removes the dialog proxy. Relation changes are passed to the relation
 * replay as origin keys stored on the dialog's primary entity under relation attribute names. When
 * a read-only diagram contains the whole selection, a before/after diff built from
 * ChangeInformation objects is appended to its workflow history.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FS = Evvitor.Base.Framework.FrameworkServices;
using SFF = Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices
{
    using BusinessObjects;

    /// <summary>
    /// Holds no fields, so anything carried from the MassEdit round to the confirmation round lives
    /// on the dialog proxy and its primary entity.
    /// </summary>
    public class MassEditAction : FS.Configuration.Method.IViewContentAction
    {
        /// <summary>
        /// Builds one ChangeInformation per entity, pairing old values with the values entered in
        /// the dialog, for the history text. An attribute is recorded only when the entity already
        /// shows a non-empty value and the dialog supplies a non-null value for the same group item
        /// key. A relation is recorded as two RelatedContext objects on the dialog proxy: one for
        /// the entity's current origin keys and one for the resulting keys.
        /// </summary>
        private static IEnumerable<FS.BusinessObjects.ChangeInformation> GetChangeInformations(
            FS.Configuration.Rules.ContextToken token,
            CultureInfo culture,
            ProxyBase dialogProxy,
            FS.Configuration.Rules.ContextToken dialogSelectionToken,
            IReadOnlyList<(FS.Configuration.Rules.FacetViewProperty facetViewProperty, object value)> modifiedAttributes,
            IReadOnlyList<(FS.Configuration.Rules.FacetViewProperty facetViewProperty, object newValue)> modifiedRelatedContexts,
            IEnumerable<IEntity> entities)
        {
            // Filled in the order of the entities sequence.
            List<FS.BusinessObjects.ChangeInformation> changeInformations = new List<FS.BusinessObjects.ChangeInformation>();
            FS.BusinessObjects.Facet facet = null;
            // The facet named on the dialog entity narrows which properties are read from each
            // entity; with no name or no matching facet, null is passed on instead.
            string facetName = SFF.Utilities.StorageUtility.GetAttributeValue<string>(dialogProxy.PrimaryEntity,
                "application/x-attribute.base-facet-type-name",
                CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(facetName))
            {
                token.Context.Rules.Facets.TryGetValue(facetName, out facet);
            }

            //
            // Changed
            //
            foreach (var entity in entities)
            {
                var proxyEntity = ProxyBase.GetOrCreate(token.Context, entity);
                // Both dictionaries compare GroupItem keys ignoring case, so "Owner" and "OWNER"
                // count as one key.
                var changeInformation = new FS.BusinessObjects.ChangeInformation(proxyEntity,
                    new Dictionary<FS.Configuration.GroupItem,
                        (FS.Configuration.Rules.FacetViewProperty property, object value)>(
                        FS.Utilities.GenericEqualityComparer<FS.Configuration.GroupItem>.Create(g => g.Key, StringComparison.OrdinalIgnoreCase)),
                    token, dialogProxy,
                    new
                        Dictionary<FS.Configuration.GroupItem, (FS.Configuration.Rules.FacetViewProperty, object)>(
                            FS.Utilities.GenericEqualityComparer<FS.Configuration.GroupItem>.Create(g => g.Key, StringComparison.OrdinalIgnoreCase)),
                    dialogSelectionToken,
                    culture);

                // Attributes
                foreach (var oldProperty in FS.Utilities.MassEditUtility
                             .GetPropertiesOfAttributes(token.Context, entity, facet, "Detail"))
                {
                    // Read through the property getter on the entity's proxy with the caller's
                    // token.
                    var entityExistingValue = oldProperty.Getter(proxyEntity, token);
                    if (entityExistingValue != null)
                    {
                        //only if there is already a value
                        var hasExistingValue = !string.IsNullOrEmpty(
                            SFF.Utilities.StorageUtility.GetAttributeValueForDisplayFromValue(entityExistingValue,
                                oldProperty.GetAttributeType(token.Context), culture, entity, false, int.MaxValue));

                        // A non-null value whose display text is empty is treated as having no
                        // value.
                        if (hasExistingValue)
                        {
                            // Keys are compared with ==, so case matters here. When nothing
                            // matches, FirstOrDefault yields a tuple with null members, which the
                            // next check rejects.
                            var newProperty = modifiedAttributes.FirstOrDefault(r =>
                                r.facetViewProperty.GroupItem.Key == oldProperty.GroupItem.Key);
                            // An attribute the dialog left unset produces no entry for this
                            // entity.
                            if (newProperty.facetViewProperty != null && newProperty.value != null)
                            {
                                // Old and new entries use group items with the same key, so they
                                // pair up in the ChangeInformation.
                                changeInformation.AddOldProperty(oldProperty.GroupItem, oldProperty,
                                    entityExistingValue);
                                changeInformation.AddNewProperty(newProperty.facetViewProperty.GroupItem,
                                    newProperty.facetViewProperty, newProperty.value);
                            }
                        }
                    }
                }

                // Relations
                // For not changed RelatedContext we need back to the original one
                // For changed RelatedContext we use the REMOVE and ADD RelatedContext operation to store it's changes 
                foreach (var oldProperty in FS.Utilities.MassEditUtility
                             .GetPropertiesOfRelatedContexts(token, entity, facet, "Detail"))
                {
                    // A getter result that is not a RelatedContext throws InvalidCastException
                    // here.
                    var oldValue = (FS.BusinessObjects.RelatedContext)oldProperty.Getter(proxyEntity, token);

                    // Selects the dialog's relation properties whose custom mass-edit key reduces
                    // to this property's key. For each one it reads the context from the dialog
                    // proxy, drops nulls and keeps the configuration key and items. The query is
                    // lazy and is evaluated again by the loop, by Any and by First.
                    var properties = modifiedRelatedContexts.Where(r => FS.Utilities.MassEditUtility.GetBaseIdFromCustomMassEditAttribute(r.facetViewProperty.GroupItem.Key).Equals(oldProperty.GroupItem.Key, StringComparison.OrdinalIgnoreCase)).Select(r => (FS.BusinessObjects.RelatedContext)r.facetViewProperty.Getter(dialogProxy, token)).ExcludeNullValues().Select(c => (c.Configuration.Key, c.ItemsSource));

                    var removedEntities = new List<FS.BusinessObjects.RelatedContext.EntityAdapter>();
                    var addedEntities = new List<FS.BusinessObjects.RelatedContext.EntityAdapter>();
                    // Keys ending in "REMOVE" feed removals and keys ending in "ADD" feed
                    // additions. Any other suffix, such as "ADDORREPLACE", adds to neither list.
                    foreach (var (key, itemsSource) in properties)
                    {
                        if (key.EndsWith("REMOVE"))
                        {
                            removedEntities.AddRange(itemsSource);
                        }
                        else if (key.EndsWith("ADD"))
                        {
                            addedEntities.AddRange(itemsSource);
                        }
                    }

                    // No changes => keep old relation
                    if (properties.Any())
                    {
                        // The old-side attribute name is "application/ATX_MASS_EDIT_" followed by
                        // the base id of the first matching key.
                        var newRelationAttribute = "application/ATX_MASS_EDIT_" + FS.Utilities.MassEditUtility.GetBaseIdFromCustomMassEditAttribute(properties.First().Key);
                        var attributeContextRemove = new FS.Configuration.RelatedEntitiesContext()
                        {
                            RelationAttribute = newRelationAttribute
                        };
                        // The entity's current origin keys are stored on the dialog's primary
                        // entity under that attribute, and a RelatedContext over the dialog proxy
                        // is then built for the same attribute.
                        FS.Configuration.RelatedEntitiesContext.SetOriginKeys(dialogProxy.PrimaryEntity, newRelationAttribute,
                            oldValue.ItemsSource.Select(a => a.EntityOriginKey));

                        var relatedDialogContextRemove = new FS.BusinessObjects.RelatedContext(attributeContextRemove,
                            dialogProxy, token);

                        // Changes => Adjust relations
                        newRelationAttribute =
                            "application/ATX_MASS_EDIT_" + oldValue.Configuration.Key + "_NEW";
                        // The new-side attribute name is built from the old context's
                        // configuration key with a "_NEW" suffix, so it never collides with the
                        // old-side name.
                        var newRelationContextAdd = new FS.Configuration.RelatedEntitiesContext
                        {
                            RelationAttribute = newRelationAttribute
                        };
                        // Union runs before Except, so a key that is both added and removed ends
                        // up removed. For example, old {A,B}, added {B,C} and removed {B} give
                        // {A,C}.
                        var newOriginKeys = oldValue.ItemsSource.Select(a => a.EntityOriginKey)
                            .Union(addedEntities.Select(a => a.EntityOriginKey))
                            .Except(removedEntities.Select(r => r.EntityOriginKey)).ToHashSet();
                        FS.Configuration.RelatedEntitiesContext.SetOriginKeys(dialogProxy.PrimaryEntity,
                            newRelationAttribute, newOriginKeys);
                        var relatedDialogContextAdd = new FS.BusinessObjects.RelatedContext(newRelationContextAdd, dialogProxy,
                            token);

                        // Old and new relation contexts share the entity property's group item, so
                        // they pair on one key.
                        changeInformation.AddOldProperty(oldProperty.GroupItem, oldProperty, relatedDialogContextRemove);
                        changeInformation.AddNewProperty(oldProperty.GroupItem, oldProperty, relatedDialogContextAdd);
                    }
                }

                // Added even when no entry was recorded, so the list holds one item per entity.
                changeInformations.Add(changeInformation);
            }

            return changeInformations;
        }

        /// <summary>
        /// Returns the operation to run against one entity's relation for a custom mass-edit
        /// property, or null when no matching relation is found or the suffix is not recognised.
        /// The delegate takes the token, the context proxy and the related proxy, and returns the
        /// operation result.
        /// </summary>
        private static Func<FS.Configuration.Rules.ContextToken, ProxyBase, ProxyBase, FS.Configuration.OperationResult>
            GetExecuteDelegate(
                FS.Configuration.Rules.ContextToken token,
                FS.Configuration.Rules.IFacetViewDataSource dataSource,
                ProxyBase proxy,
                FS.Configuration.Rules.FacetViewProperty property,
                string attributeType)
        {
            // Load relation context
            var baseKey = FS.Utilities.MassEditUtility.GetBaseIdFromCustomMassEditAttribute(property.GroupItem.Key);
            // Reads the properties of the mass-edit property's group from the data source, using a
            // token extended with the target proxy. It keeps the one whose key equals the base id,
            // ignoring case. The direct cast throws if that group item is not a
            // RelatedContextBase.
            var groupItem = (FS.Configuration.RelatedContextBase)dataSource
                .GetProperties(
                    FS.Configuration.Rules.ContextToken.CreateContextTokenWithExtendedFilters(token, proxy,
                        Array.Empty<string>()), property.Group.Key).FirstOrDefault(p =>
                    p.GroupItem.Key.Equals(baseKey, StringComparison.OrdinalIgnoreCase))?.GroupItem;

            if (groupItem == null)
            {
                return null;
            }

            var clone = groupItem.Clone();
            // If the clone is not a RelatedContextBase, "as" yields null and the next line throws
            // NullReferenceException.
            var relatedContext = clone as FS.Configuration.RelatedContextBase;
            // Event handlers are turned off on the object whose methods are handed out below.
            relatedContext!.IgnoreEventHandlers = true;

            // "ADDORREPLACE" does not end with "ADD", so a key such as "X_ADDORREPLACE" fails the
            // first two tests and reaches its own branch.
            if (attributeType.EndsWith("REMOVE"))
            {
                return relatedContext.Remove;
            }

            if (attributeType.EndsWith("ADD"))
            {
                return relatedContext.Add;
            }

            if (attributeType.EndsWith("ADDORREPLACE"))
            {
                // Replace semantics: the first related entity currently present, if any, is
                // removed before the new one is added.
                return (a, contextProxy, relatedProxy) =>
                {
                    var value = relatedContext.Get(a, contextProxy).FirstOrDefault();
                    if (value != null)
                    {
                        relatedContext.Remove(a, contextProxy, value);
                    }

                    return relatedContext.Add(a, contextProxy, relatedProxy);
                };
            }

            // An unrecognised suffix yields null, and SetRelatedContexts then skips that entity.
            return null;
        }

        /// <summary>
        /// Reads the attributes filled in on the dialog proxy. A value counts only if it is
        /// non-null and its display text is non-empty, so untouched fields are ignored. Facet and
        /// view arguments are passed as null.
        /// </summary>
        private static IReadOnlyList<(FS.Configuration.Rules.FacetViewProperty, object value)>
            GetModifiedAttributes(FS.Configuration.Rules.FacetViewSelection selection, CultureInfo culture)
        {
            var attributes = new List<(FS.Configuration.Rules.FacetViewProperty, object)>();

            // First throws InvalidOperationException when nothing is selected in the dialog.
            var proxy =
                selection.GetAllSelectedProxys()
                    .First(); // Based on the logic that there is one selected element left that represents the proxy of the dialog. It's type is not available anymore.

            // No diagram specific handling necessary since only existing properties are handled
            foreach (var property in SFF.Utilities.MassEditUtility.GetPropertiesOfAttributes(selection.Token.Context,
                         proxy.PrimaryEntity, null, null))
            {
                var value = property.Getter(proxy, selection.Token);
                if (value != null)
                {
                    var hasValue =
                        !string.IsNullOrEmpty(SFF.Utilities.StorageUtility.GetAttributeValueForDisplayFromValue(
                            value, property.GetAttributeType(selection.Token.Context), culture,
                            proxy.PrimaryEntity, false, int.MaxValue));
                    if (hasValue)
                    {
                        attributes.Add((property, value));
                    }
                }
            }

            return attributes;
        }

        /// <summary>
        /// Keeps each relation property of the dialog proxy whose context has at least one item,
        /// together with the RelatedContext read from the dialog proxy.
        /// </summary>
        private static IReadOnlyList<(FS.Configuration.Rules.FacetViewProperty, object modifiedElement)>
            GetModifiedRelatedContexts(FS.Configuration.Rules.ContextToken token, ProxyBase dialogProxy)
        {
            var relatedContexts = new List<(FS.Configuration.Rules.FacetViewProperty, object value)>();
            foreach (var property in SFF.Utilities.MassEditUtility.GetPropertiesOfRelatedContexts(token,
                         dialogProxy.PrimaryEntity, null, null))
            {
                // A null context throws at the ItemsSource access on the next line.
                var context = (FS.BusinessObjects.RelatedContext)property.Getter(dialogProxy, token);
                if (context.ItemsSource.Any())
                {
                    relatedContexts.Add((property, context));
                }
            }

            return relatedContexts;
        }

        /// <summary>
        /// Returns null when there is no documentation target or no change information. Otherwise
        /// it returns the HTML diffs concatenated in entity order.
        /// </summary>
        private static string PrepareDocumentationText(ProxyBase relvevantProxyForDocumentation,
            IEnumerable<FS.BusinessObjects.ChangeInformation> changeInformations)
        {
            if (relvevantProxyForDocumentation == null)
            {
                return null;
            }

            if (changeInformations.IsEmpty())
            {
                return null;
            }

            var sb = new StringBuilder();
            // Count() is evaluated again on every pass of the loop.
            foreach (var changeInformation in changeInformations)
            {
                // Only add labels in case of multiple entities
                sb.Append(SFF.Utilities.MassEditUtility.GenerateDiffHtml(changeInformation,
                    changeInformations.Count() > 1));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes every modified attribute to every entity through the property setter. A value
        /// recognised by IsResetSelectableAtAllEntiesValue is written as null; every other value is
        /// written unchanged. A setter that throws stops all remaining writes.
        /// </summary>
        private static void SetAttributes(FS.Configuration.Rules.ContextToken token,
            IEnumerable<IEntity> entities, IEnumerable<(FS.Configuration.Rules.FacetViewProperty property, object value)> modifiedAttributes)
        {
            foreach (var entity in entities)
            {
                // Only GetChangeInformations calls GetOrCreate, and only when a documentation
                // target exists; this method uses Get.
                var proxyEntity = ProxyBase.Get(token.Context, entity);
                foreach (var property in modifiedAttributes)
                {
                    property.property.Setter(proxyEntity, token,
                        SFF.Utilities.MassEditUtility.IsResetSelectableAtAllEntiesValue(property.value)
                            ? null
                            : property.value);
                }
            }
        }

        /// <summary>
        /// Replays relation changes. For each modified property that carries a relation attribute,
        /// and for each entity, it builds the Add, Remove or replace delegate. It then invokes that
        /// delegate once per origin key stored on the dialog's primary entity under that attribute,
        /// passing the related entity loaded by its key. The delegate results are discarded.
        /// </summary>
        private static void SetRelatedContexts(
            FS.Configuration.Rules.FacetViewSelection selection,
            ProxyBase dialogProxy, IEnumerable<IEntity> entities,
            IEnumerable<FS.Configuration.Rules.FacetViewProperty> modifiedRelatedContexts)
        {
            if (!entities.Any())
            {
                return;
            }

            if (!modifiedRelatedContexts.Any())
            {
                return;
            }

            // Always the data source of the "Detail" view of the selection's facet type.
            var dataSource = selection.Facet.Type.FacetViews["Detail"].DataSource;
            foreach (var property in modifiedRelatedContexts)
            {
                if (property.GroupItem is FS.Configuration.IRelationAttributeContext ra)
                {
                    foreach (var entity in entities)
                    {
                        var proxyEntity = ProxyBase.Get(selection.Token.Context, entity);
                        // Built per entity because the relation lookup uses a token extended with
                        // that entity's proxy.
                        var universalDelegate = GetExecuteDelegate(selection.Token, dataSource, proxyEntity,
                            property,
                            ra.RelationAttribute);

                        if (universalDelegate is not null)
                        {
                            foreach (var originKey in
                                     FS.Configuration.RelatedEntitiesContext.GetOriginKeys(dialogProxy.PrimaryEntity, ra.RelationAttribute))
                            {
                                universalDelegate(selection.Token, proxyEntity,
                                    ProxyBase.Get(selection.Token.Context,
                                        selection.Token.Context.Storage.LoadByOriginKey<IEntity>(originKey)));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Confirmation round. The history text is built before any value is written, then
        /// attributes are stored, then relations, then the history entry is appended, and the
        /// dialog cleanup comes last.
        /// </summary>
        private static FS.Configuration.OperationDataResult<FS.Configuration.Method.ViewContentActionResult>
            UpdateSelectedElements(
                ProxyBase relevantProxyForDocumentation,
                FS.Configuration.Rules.FacetViewSelection selection,
                FS.Configuration.Rules.FacetViewSelection dialogSelection,
                ProxyBase dialogProxy,
                IEnumerable<(IEntity, bool)> entitiesAndReadOnlyState,
                IEnumerable<(FS.Configuration.Rules.FacetViewProperty modifiedElement, object value)>
                    modifiedAttributes,
                IEnumerable<(FS.Configuration.Rules.FacetViewProperty modifiedElement, object value)>
                    modifiedRelatedContexts,
                CultureInfo culture,
                IEnumerable<FS.BusinessObjects.ChangeInformation> changeInformations)
        {
            //this function is invoked after the MassEdit dialog has been confirmed 

            // Documentation
            var historyMessage = PrepareDocumentationText(relevantProxyForDocumentation, changeInformations);

            // Storing changes
            SetAttributes(selection.Token, entitiesAndReadOnlyState.Select(e => e.Item1), modifiedAttributes);
            // Receives only the properties; the relation contents are read back as origin keys
            // from the dialog's primary entity.
            SetRelatedContexts(selection, dialogProxy, entitiesAndReadOnlyState.Select(e => e.Item1),
                modifiedRelatedContexts.Select(m => m.modifiedElement));
            // Called even when historyMessage is null, which happens whenever there is no
            // documentation target.
            selection.Token.Context.Behaviours.ReleaseBehaviour
                .AppendModificationsToWorkflowHistory(
                relevantProxyForDocumentation,
                selection.Token,
                culture,
                historyMessage);

            // Clean confirm mass edit confirm dialog
            if (dialogSelection.FacetView.DataSource.CanRemove(dialogSelection.Token, dialogProxy))
            {
                // The dialog proxy is removed only if its data source allows it.
                dialogSelection.FacetView.DataSource.Remove(dialogSelection.Token, dialogProxy);
            }

            if (dialogSelection.FacetView.DataSource is IDisposable disposableDataSource)
            {
                // After this the dialog's data source is disposed and must not be used again.
                disposableDataSource.Dispose();
            }

            // The result carries the original selection.
            return new FS.Configuration.OperationDataResult<FS.Configuration.Method.ViewContentActionResult>(
                new FS.Configuration.Method.ViewContentActionResult(selection.YieldThis()));
        }

        #region IViewContentAction

        /// <summary>
        /// A null selection yields a null result. Otherwise the result is true if at least one
        /// selection key exists, with the bool converted implicitly.
        /// </summary>
        public FS.Configuration.OperationDataResult<bool> CanExecute(FS.Configuration.Rules.FacetViewSelection selection)
        {
            var canExecute = selection?.SelectionKeys.Any();
            if (!canExecute.HasValue)
            {
                return null;
            }

            return canExecute.Value;
        }

        /// <summary>
        /// Entry point for both rounds. The view key of the first dialog selection decides which
        /// round runs.
        /// </summary>
        public FS.Configuration.OperationDataResult<FS.Configuration.Method.ViewContentActionResult> Execute(
            FS.Configuration.Rules.FacetViewSelection selection,
            IEnumerable<FS.Configuration.Rules.FacetViewSelection> dialogResult)
        {
            if (selection == null)
            {
                throw new ParameterException(nameof(selection), nameof(Execute));
            }

            if (dialogResult == null)
            {
                throw new ParameterException(nameof(dialogResult), nameof(Execute));
            }

            // First throws on an empty dialogResult, and the ?? throws when the dialog has no
            // selected proxy.
            var dialogSelection = dialogResult.First();
            var dialogProxy = dialogSelection.GetAllSelectedProxys().FirstOrDefault() ?? throw new InvalidOperationException();

            // Fall back to selection if no entities are selected
            var entities = SFF.Utilities.MassEditUtility.GetSelectionEntities(selection, out var selectionShapes) ?? throw new InvalidOperationException();

            // Entities of the reference diagram, removes read-only shapes, decomposes nested diagrams and removes the token entity
            var editableEntities = SFF.Utilities.MassEditUtility.GetEditableEntities(selection.Token, entities);
            // The entities alone, for change information and for the summary; editableEntities
            // keeps the per-entity flags.
            var editableEntitiesSet = editableEntities.Select(e => e.Item1).ToHashSet();

            // What element should we use for documentation purposed and highlighting? (release cycles need them because they are short-lived and can be decomposed)
            // Purpose: if the change set of an entity is decomposed, we need the change set diagram to be documented since this is the one seen in the UI
            var relevantProxyForDocumentation =
                DetermineRelevantReleaseCycleElement(selection, selectionShapes,
                    editableEntities);

            // Early exit: No change necessary for mass edit dialog, all entities are read-only
            if (!editableEntities.Any())
            {
                // With no editable entities nothing is stored and no dialog opens; the selection
                // is returned as is.
                return new FS.Configuration.OperationDataResult<FS.Configuration.Method.ViewContentActionResult>(
                    new FS.Configuration.Method.ViewContentActionResult(selection.YieldThis()));
            }

            // This culture is used for display checks, diffs and dialog texts.
            var dataCulture = ExternalServices.GetDataCulture();
            // Both lists are recomputed from the dialog proxy in each round.
            var modifiedAttributes = GetModifiedAttributes(dialogSelection, dataCulture);
            var modifiedRelatedContexts = GetModifiedRelatedContexts(selection.Token, dialogProxy);
            // Change information is built only when there is a documentation target; otherwise it
            // is empty, so PrepareDocumentationText returns null.
            var changeInformations = relevantProxyForDocumentation == null
                ? Enumerable.Empty<FS.BusinessObjects.ChangeInformation>()
                : GetChangeInformations(selection.Token, dataCulture, dialogProxy, dialogSelection.Token, modifiedAttributes,
                    modifiedRelatedContexts, editableEntitiesSet);

            // "MassEdit" opens the summary with the modified properties merged by Union,
            // "MassEditConfirmation" stores the changes, and any other key returns an Error result
            // without data.
            return dialogSelection.FacetView.Key switch
            {
                "MassEditConfirmation" => UpdateSelectedElements(
                    relevantProxyForDocumentation, selection, dialogSelection, dialogProxy, editableEntities,
                    modifiedAttributes,
                    modifiedRelatedContexts, dataCulture, changeInformations),
                "MassEdit" => UpdateSummary(dialogProxy, dialogSelection, selection,
                    editableEntitiesSet, modifiedAttributes.Select(a => a.Item1).Union(modifiedRelatedContexts.Select(m => m.Item1)), dataCulture),
                _ => new FS.Configuration.OperationDataResult<FS.Configuration.Method.ViewContentActionResult>(null,
                    FS.Configuration.OperationResultType.Error)
            };
        }

        /*
         * Determines object to be highlighted and to be annotated with the change information (in case they are not identical)
         *
         * Relevant proxy is returned (highest hierarchy level of release cycle, only if all selected shapes are in a single release cycle + storage must not have concurrent data-source which changes affect the release cycle at the same time)
         *
         * All entities must be in the same release cycle
         * Readonly objects are not affected
         * All selected entities in the dialog must not be remove from the change set
         */
        private ProxyBase DetermineRelevantReleaseCycleElement(
            FS.Configuration.Rules.FacetViewSelection selection,
            HashSet<IShape> selectionShapes,
            IReadOnlyList<(IEntity, bool)> editableEntitiesAndReadOnlyState)
        {
            // Early exit: Not release cycle related shape (all no early exist necessary)
            var proxy = selection.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);
            // With no context proxy there is nothing to document.
            if (proxy == null)
            {
                return null;
            }

            var currentProxyEntity = proxy.PrimaryEntity;
            // Only a read-only context proxy qualifies; an editable one returns null.
            if (!selection.Token.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
            {
                return null;
            }

            // Early exit: Not release cycle related shape (all no early exist necessary)
            if (!(currentProxyEntity is IDiagram releaseCycleHolder))
            {
                // The context entity must be a diagram.
                return null;
            }


            // Early exit: Not release cycle related shape (all no early exist necessary)
            var holderShapes = releaseCycleHolder.GetShapes().ToList();
            // Every selected shape must be one of the diagram's shapes; for example, shapes
            // selected from two diagrams return null.
            if (!selectionShapes.All(holderShapes.Contains))
            {
                return null;
            }

            // Early exit: Not release cycle references
            // Don't return no proxy because this would provoke a "highlight mass edit selected elements" in all cases
            if (!editableEntitiesAndReadOnlyState.Select(e => e.Item2).All(e => e))
            {
                // Every editable entity's flag must be true; a single false returns null.
                return null;
            }

            // Also enabled for "Release Cycle" because of decomposition
            return proxy;
        }

        /// <summary>
        /// MassEdit round: validates the edit and opens the confirmation view on the dialog proxy.
        /// </summary>
        private FS.Configuration.OperationDataResult<FS.Configuration.Method.ViewContentActionResult> UpdateSummary(
            ProxyBase dialogProxy, FS.Configuration.Rules.FacetViewSelection dialogSelection,
            FS.Configuration.Rules.FacetViewSelection selection, IEnumerable<IEntity> entities,
            IEnumerable<FS.Configuration.Rules.FacetViewProperty> modifiedAttributesAndContexts,
            CultureInfo dataCulture)
        {
            //shows the confirm dialog with all selected elements

            if (!dialogSelection.Token.Facet.Type.FacetViews.TryGetValue(
                    "MassEditConfirmation", out var view))
            {
                // Fails with a localized invalid-operation message when the facet type has no
                // confirmation view.
                return new FS.Configuration.OperationDataResult<FS.Configuration.Method.ViewContentActionResult>(
                    null, FS.Configuration.OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            // With no modified property, no dialog is shown and the selection is returned.
            if (modifiedAttributesAndContexts.IsEmpty())
            {
                // Early exit: No real change happened. No entities in change set, no attributes set, nothing.
                return new FS.Configuration.OperationDataResult<FS.Configuration.Method.ViewContentActionResult>(
                    new FS.Configuration.Method.ViewContentActionResult(selection.YieldThis()));
            }

            // Passes the selection, entities, dialog proxy and changed properties to
            // MassEditUtility before the confirmation dialog opens.
            SFF.Utilities.MassEditUtility.SetAffectedElementsInformation(selection, entities, dialogProxy, modifiedAttributesAndContexts);
            // Copies every part of the dialog token except the facet view, which becomes the
            // confirmation view.
            var changeSetDialogToken = new FS.Configuration.Rules.ContextToken(dialogSelection.Token.Context, dialogSelection.Token.Role,
                dialogSelection.Token.User, dialogSelection.Token.Facet, view, dialogSelection.Token.CancellationToken);
            // Points the new selection at the same dialog proxy, so the values entered in the
            // first round are the ones applied in the second.
            var dialogParameterSelection = new FS.Configuration.Rules.FacetViewSelection(
                changeSetDialogToken, dialogProxy.Id);
            // The DialogInformation names this class by its assembly-qualified name as the action
            // behind the dialog, with localized "Edit" title and description; all other result
            // arguments are null or false.
            return new FS.Configuration.OperationDataResult<FS.Configuration.Method.ViewContentActionResult>(
                new FS.Configuration.Method.ViewContentActionResult(null, null, null, null, false, null, false, false,
                    new SFF.Utilities.DialogInformation(dialogParameterSelection)
                    {
                        ActionDefinitionImplementation = typeof(MassEditAction).AssemblyQualifiedName,
                        Description = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FrameworkServicesLocalizationUtility.AsLocalizable(@"Edit.Description"), selection.Token.Context.Storage, dataCulture),
                        Title = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FrameworkServicesLocalizationUtility.AsLocalizable(@"Edit"), selection.Token.Context.Storage, dataCulture)
                    } ));
        }

        #endregion
    }
}
