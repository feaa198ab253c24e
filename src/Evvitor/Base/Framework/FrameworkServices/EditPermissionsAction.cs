/*
 * Applies the result of an edit-permissions dialog back to the element the dialog was opened on.
 * CanExecute decides whether the element's permissions may be edited, using activated features,
 * token permissions, the administrator role and whether permission calculation is suspended.
 * Execute finds the dialog's element, may wait for it to be initialized, then copies changed
 * properties and permission-control entities from it to the origin element inside a storage
 * transaction. It recalculates permissions when anything changed and removes the dialog element if
 * its data source allows. For layout views, the dialog's properties are read from the first facet
 * view the layout references.
 */
using System; 
using System.Collections.Generic; 
using System.Linq; 
using System.Threading; 
using System.Globalization; 
using Newtonsoft.Json.Linq; 
using Evvitor.Base.Framework.BusinessObjects; 
using Evvitor.Base.Framework.Exceptions; 
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects; 
using Evvitor.Base.Framework.FrameworkServices.Configuration; 
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method; 
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules; 
using Evvitor.Base.Framework.FrameworkServices.Permissions; 
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer; 
using Evvitor.Base.Framework.FrameworkServices.Utilities; 
using Evvitor.Base.Framework.Services.ContextService;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.PermissionHelper; 

namespace Evvitor.Base.Framework.FrameworkServices 
{ 
    public class EditPermissionsAction : ValidatingViewContentActionBase, Configuration.Method.ILongRunningAction
    { 
        /// <summary>
        /// Defaults to true; while true, AdjustSelection drops the selection key, so both
        /// CanExecute and Execute work on the context element rather than a selected row.
        /// </summary>
        public bool IgnoreSelectionKey { get; set; } = true; 
        public override OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        { 
            selection = this.AdjustSelection(selection); 
            var proxy = selection.FacetView.DataSource.GetProxy(selection); 
            if (proxy == null) return new OperationDataResult<bool>(false); 

            // The plain false converts implicitly to a failed result; root elements and elements
            // not relevant to permissions are never editable here.
            if (!proxy.IsPermissionRelevant() || proxy.IsRootElement) return false; 
            
            // With the architectural feature active, architectural element types need the stricter
            // EditArchitecturalElement permission; a null ElementType counts as not architectural
            // and falls back to EditElement.
            if (proxy.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature") && (proxy.ElementType?.IsArchitectural??false))
            {
                if (!selection.Token.IsPermitted(proxy.PrimaryEntity, PermissionType.EditArchitecturalElement)) return false;
            }
            else
            {
                if (!selection.Token.IsPermitted(proxy.PrimaryEntity, PermissionType.EditElement)) return false; 
            }
            
            // Elements whose permissions have global scope also need the administrator role, on
            // top of the permission checks above.
            if (proxy.RequiresGlobalPermissionScope() && !selection.Token.User.IsInRole(Role.Administrator)) return false; 

            if (proxy.Context is ISysAdminContext || proxy.Context is IStorageCollectionContext)
            {
                // SamlUserGroup elements are never editable in a sysadmin or storage-collection
                // context.
                if (proxy.ElementType?.Name == "SamlUserGroup") return new OperationDataResult<bool>(false);
            }

            // Global-scope elements check suspension with no facet; all others check it for the
            // token's facet.
            var facet = proxy.RequiresGlobalPermissionScope() ? null : selection.Token.Facet;  

            var isPermissionsSuspended = SuspendPermissionCalculationScope.IsSuspended(selection.Token.Context, facet); 
            // Returns false with a warning, so the caller can report that a calculation is running
            // instead of a bare refusal.
            if (isPermissionsSuspended) return new OperationDataResult<bool>(false, OperationResultType.Warning, Resources.OpResult_CalculationInProgress); 
            
            var isPermissionsOrFlowFacet = proxy.PrimaryEntity.Type == "OTX_CONFIGURATION_FACET";   
            // Configuration-facet entities pass only when FacetPermissionsFeature is active; every
            // other entity type passes here.
            return !isPermissionsOrFlowFacet || proxy.Context.ActivatedFeatures.Contains("FacetPermissionsFeature"); 
        }

        private FacetViewSelection AdjustSelection(FacetViewSelection selection)
        {
            // A null selection, or any selection while the flag is off, is returned unchanged.
            if (!this.IgnoreSelectionKey || selection == null) return selection;

            // Builds a copy that keeps token, context, variant, version and route data but has a
            // null selection key.
            return new FacetViewSelection(selection.Token, selection.ContextKey, null, selection.VariantKey, selection.VersionKey, routeData:selection.RouteData);
        }

        /// <summary>
        /// dialogResult holds the selections returned by the dialog; its first entry is taken as
        /// the dialog element.
        /// </summary>
        public override OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            if (dialogResult == null) return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), OperationResultType.Error);

            FacetViewSelection originDialogSelection = null; 
            ProxyBase originDialogProxy = null;

            selection = this.AdjustSelection(selection); 
            // Without an origin selection, the dialog element is removed if its data source allows
            // it, and an error is returned.
            if (selection == null)
            {
                originDialogSelection = dialogResult.FirstOrDefault(); 
                originDialogProxy = originDialogSelection?.FacetView.DataSource.GetProxy(originDialogSelection); 
                if (originDialogProxy != null && originDialogSelection?.FacetView.DataSource.CanRemove(originDialogSelection.Token, originDialogProxy) == true)
                    originDialogSelection.FacetView.DataSource.Remove(originDialogSelection.Token, originDialogProxy); 
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), OperationResultType.Error);
            }

            // Reapplies every CanExecute rule at execution time; any false data, including the
            // suspended case, ends in a generic error.
            if (!this.CanExecute(selection).Data) return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);

            originDialogSelection = dialogResult.FirstOrDefault(); 
            originDialogProxy = originDialogSelection?.FacetView.DataSource.GetProxy(originDialogSelection); 
            if (originDialogProxy == null) return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), OperationResultType.Error); 
 
            if (selection.FacetView.DataSource is RelatedPermissionControlDataSource)
            {
                // Polls the dialog entity until it has a dialog key or is flagged initialized: at
                // most 9 checks, each followed by a 1 second sleep, so the thread can block for
                // about 9 seconds.
                for (var i = 1; i < 10; i++)
                {
                    if (!(string.IsNullOrEmpty(originDialogProxy?.PrimaryEntity.GetAttributeValue<string>("application/x-attribute.edit-permission-dialog-key", CultureInfo.InvariantCulture)) && originDialogProxy?.PrimaryEntity.GetAttributeValue<bool>("application/x-attribute.edit-permission-dialog-initialized", CultureInfo.InvariantCulture) != true))
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }

                // Checks the same condition once more after the last sleep; if neither key nor
                // flag is set, execution stops with an error.
                if (string.IsNullOrEmpty(originDialogProxy?.PrimaryEntity.GetAttributeValue<string>("application/x-attribute.edit-permission-dialog-key", CultureInfo.InvariantCulture)) && originDialogProxy?.PrimaryEntity.GetAttributeValue<bool>("application/x-attribute.edit-permission-dialog-initialized", CultureInfo.InvariantCulture) != true) return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);
            }

            // When the dialog proxy is a permission-control entity (name compared
            // case-insensitively), the dialog key stored on it is used to load the actual dialog
            // element through the dialog token's data source.
            if (StringComparer.OrdinalIgnoreCase.Equals("OTX_PERMISSION_CONTROL", originDialogProxy.PrimaryEntityType.Name))
            {
                string originKey = originDialogProxy.PrimaryEntity.GetAttributeValue<string>("application/x-attribute.edit-permission-dialog-key", CultureInfo.InvariantCulture); 
                originDialogProxy = originDialogSelection.Token.FacetView.DataSource.GetProxy(originDialogSelection.Token, originKey); 
            }
            
            // Any of the facet type's suspension scope keys in the context cache means a
            // calculation is running; the dialog element is removed if allowed, and an error is
            // returned.
            if (SuspendPermissionCalculationScope.GetScopeKeys(selection.Facet.Type).Any(selection.Token.Context.Cache.ContainsKey))
            {
                if (originDialogSelection.FacetView.DataSource.CanRemove(originDialogSelection.Token, originDialogProxy)) originDialogSelection.FacetView.DataSource.Remove(originDialogSelection.Token, originDialogProxy); 
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), OperationResultType.Error, Resources.OpResult_CalculationInProgress); 
            }

            // A layout view is replaced by the first view it references, so the properties come
            // from a concrete view.
            var dialogView = GetAdjustedDialogSelectionFacetView(originDialogSelection.Token.FacetView); 
            var dialogToken = ContextToken.CreateFacetViewContextToken(originDialogSelection.Token, dialogView.Key);
            // Dialog properties are keyed by group item, with keys compared case-insensitively;
            // two items with the same key would make ToDictionary throw.
            var newProperties = dialogToken.FacetView.DataSource.GetProperties(dialogToken)
                                            .ToDictionary(
                                                p => p.GroupItem,
                                                GenericEqualityComparer<GroupItem>.Create(g => g.Key, StringComparison.OrdinalIgnoreCase)
                                            ); 

            var originProxy = selection.FacetView.DataSource.GetProxy(selection); 
            // The origin is read through a privileged copy of the token, switched to the "Detail"
            // view, with filters extended by the origin proxy.
            var originToken = ContextToken.CreateContextTokenWithExtendedFilters(ContextToken.CreateFacetViewContextToken(ContextToken.CreatePrivilegedContextToken(selection.Token), "Detail"), originProxy); 
            var privilegedDialogToken = ContextToken.CreatePrivilegedContextToken(dialogToken); 
            // Keeps only origin properties whose group item also appears in the dialog, so both
            // dictionaries cover the same keys.
            var originProperties = originToken.FacetView.DataSource.GetProperties(originToken)
                                    .Where(p => newProperties.ContainsKey(p.GroupItem))
                                    .ToDictionary(
                                        p => p.GroupItem,
                                        GenericEqualityComparer<GroupItem>.Create(g => g.Key, StringComparison.OrdinalIgnoreCase)
                                    ); 

            var changedPermissionControls = false; 

            try
            {
                // Property copy, control copy and recalculation share one transaction; the early
                // return below leaves the using block without reaching Commit.
                using (var ts = new TransactionScope(selection.Token.Context.Storage))
                {
                    // changedProperties is filled by the copy and later decides, together with the
                    // control result, whether a recalculation runs.
                    var copyResult = CopyProperties(originProxy, originToken, originProperties, originDialogProxy, privilegedDialogToken, newProperties, out var changedProperties); 
                    if (copyResult.Type != OperationResultType.Success) return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), copyResult.Type, copyResult.Message);

                    // Re-assign own permission control to origin
                    changedPermissionControls = CopyPermissionControls(selection.Token.Context, originDialogProxy, originProxy);
                    // hier wird die neuberechnung angestoßen
                    if (changedPermissionControls || changedProperties.IsNotEmpty())
                    {
                        // Recalculation runs synchronously inside the transaction, and only when a
                        // property or a permission control changed.
                        RecalculatePermissionsSync(originProxy, originToken.Facet);
                    }
                    ts.Commit();
                }
            }
            catch(PermissionCalculationInvalidScopeException)
            {
                // An invalid-scope exception from anywhere in the transaction becomes a warning
                // that a calculation is in progress.
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(), OperationResultType.Warning, Resources.OpResult_CalculationInProgress);
            }
            // The selection key is kept only when the view has the Related flag bit set; otherwise
            // the result points at the context element. Route data is not carried over.
            FacetViewSelection resultSelection = new FacetViewSelection(selection.Token, selection.ContextKey, (selection.FacetView.Type & FacetViewType.Related) != 0 ? selection.SelectionKey : null, selection.VariantKey, selection.VersionKey);
            var resultSelections = resultSelection.YieldThis();
            // The dialog element is removed only after the transaction has committed.
            if (originDialogSelection.FacetView.DataSource.CanRemove(originDialogSelection.Token, originDialogProxy)) originDialogSelection.FacetView.DataSource.Remove(originDialogSelection.Token, originDialogProxy); 
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(resultSelections, resultSelections)); 
        }
        internal static void RecalculatePermissionsSync(ProxyBase originProxy, Facet facet) 
        {
            originProxy.RecalculatePermissions(originProxy.Context, facet);
        }
        private static FacetView GetAdjustedDialogSelectionFacetView(FacetView facetView)
        {
            // Only LayoutView views are adjusted; a failed cast, or a layout without any view
            // reference, leaves the view unchanged.
            if (facetView.Type != FacetViewType.LayoutView) return facetView;

            LayoutFacetView frv = facetView as LayoutFacetView; 
            if (frv == null) return facetView;

            var firstViewRef = GetFirstFacetViewRef(frv.Layout); 
            if (firstViewRef == null) return facetView;

            // The referenced view is looked up by key among the facet type's views.
            return facetView.FacetType.FacetViews[firstViewRef.Key];
        }

        private static LayoutFacetViewRef GetFirstFacetViewRef(LayoutFacetViewPartOfLayout part)
        {
            // Depth-first search: a reference returns itself; column and row layouts are searched
            // item by item in order, and the first match wins.
            LayoutFacetViewRef res = part as LayoutFacetViewRef; 
            if (res != null) return res;

            LayoutFacetViewColumnLayout colLayout = part as LayoutFacetViewColumnLayout; 
            if (colLayout != null)
            {
                foreach (var colItem in colLayout.Items)
                {
                    var itemRes = GetFirstFacetViewRef(colItem); 
                    if (itemRes != null) return itemRes;
                }
            }
            else
            {
                LayoutFacetViewRowLayout rowLayout = part as LayoutFacetViewRowLayout; 
                if (rowLayout != null)
                {
                    foreach (var rowItem in rowLayout.Items)
                    {
                        var itemRes = GetFirstFacetViewRef(rowItem); 
                        if (itemRes != null) return itemRes;
                    }
                }
            }

            // Any other part type, or a layout with no reference in it, yields null.
            return null;
        }
        /// <summary>
        /// Returns whether the dialog's permission controls differ from the origin's, and in the
        /// same transaction writes the dialog's controls to the origin; with the maintenance
        /// feature off it returns false without touching storage.
        /// </summary>
        private static bool CopyPermissionControls(IContext context, ProxyBase dialogProxy, ProxyBase originProxy)
        {
            if (!context.ActivatedFeatures.Contains("PermissionsMaintenanceExtensionFeature"))
            {
                return false;
            }

            var permissionsChanged = false;
            var storage = context.Storage; 
            using (var ts = new TransactionScope(storage))
            {
                var permissionControls =
                    RelatedEntitiesContext.GetOriginKeys(dialogProxy.PrimaryEntity, "ATX_PERMISSION_CONTROLS")
                        .Select(x => storage.LoadByOriginKey<IItem>(x)).ToList();
                // Maps each dialog control's origin key to the origin key of its copy source;
                // controls created in the dialog have no copy source and stay out of the map.
                var originKeyReferences = permissionControls
                                            .Select(x => new
                                            {
                                                DialogEntity = x, 
                                                CopySourceOriginKey = RelatedEntitiesContext.GetOriginKey(x, "application/x-attribute.copy-source", null) 
                                            })
                                            .Where(x => x.CopySourceOriginKey != null)
                                            .ToDictionary(x => x.DialogEntity.OriginKey, x => x.CopySourceOriginKey); 

                // Controls flagged as deleted in the dialog are excluded; the query is lazy and is
                // re-evaluated on each use.
                var editableDialogPermissionControls = permissionControls.Where(e => !e.GetAttributeValue<bool>("application/x-attribute.edit-permission-dialog-deleted-control"));

                // Example: 3 editable controls with only 2 in the map gives 2 != 3, so changed; so
                // does a deleted control that has a copy source, which adds a map entry with no
                // editable partner.
                permissionsChanged = originKeyReferences.Count != editableDialogPermissionControls.Count()
                                     || editableDialogPermissionControls.Any(e => !originKeyReferences.ContainsKey(e.OriginKey));

                if (!permissionsChanged)
                {
                    // Pairs each dialog control with the origin control it was copied from.
                    var originEntities = originKeyReferences.Select(x => (storage.LoadByOriginKey<IEntity>(x.Key), storage.LoadByOriginKey<IEntity>(x.Value)));
                    foreach (var originEntityReference in originEntities)
                    {
                        var dialogEntity = originEntityReference.Item1;
                        var originEntity = originEntityReference.Item2;
                        // The dialog's bookkeeping attributes, with the edit-permission-dialog
                        // prefix, are ignored on both sides.
                        var dialogAttributes = dialogEntity.GetAttributes().Where(x => !x.Type.StartsWith("application/x-attribute.edit-permission-dialog-"));
                        var originAttributes = originEntity.GetAttributes().Where(x => !x.Type.StartsWith("application/x-attribute.edit-permission-dialog-"));
                        if (dialogAttributes.Count() != originAttributes.Count())
                        {
                            permissionsChanged = true;
                            break;
                        }

                        // Attributes match on type, culture LCID and value; the hash is type hash
                        // * 71 + LCID + value hash. Example: 4 attributes on each side with one
                        // value changed leaves 3 in the intersection, so changed. Intersect also
                        // drops duplicates, which lowers the count in the same way.
                        var newAttributes = dialogAttributes.Intersect(
                                                 originAttributes,
                                                    new GenericEqualityComparer<IAttribute>(
                                                        (a1, a2) => a1.Type == a2.Type && (a1.Culture.LCID == a2.Culture.LCID) && (a1.Value?.Equals(a2.Value) ?? a2.Value == null), 
                                                        a => a.Type.GetHashCode() * 71 + a.Culture.LCID + (a.Value?.GetHashCode() ?? 0)
                                                    )
                                            );
                        if (dialogAttributes.Count() != newAttributes.Count())
                        {
                            permissionsChanged = true;
                            break;
                        }
                    }
                }

                var newPermissionControls = new List<IItem>(); 
                // Copies the editable dialog controls within the same storage, passing the key map
                // and DeleteAttributesBeforeCopy; each copied IItem is collected so it can be
                // linked to the origin.
                storage.CopyTo(editableDialogPermissionControls, storage, (_, e) => e, options:new StorageCopyOptions
                {
                    OriginKeyMapping = originKeyReferences, 
                    OnEntityCopiedAction = (ee, ne) => 
                    {
                        if (ne is IItem ni) newPermissionControls.Add(ni);
                    }, 
                    DeleteAttributesBeforeCopy = true
                }); 

                // For dialog controls marked deleted that have a copy source, loads the origin
                // control and deletes it; keys that are empty or load nothing are skipped.
                var existingOriginKeys = permissionControls
                                            .Where(e => e.GetAttributeValue<bool>("application/x-attribute.edit-permission-dialog-deleted-control") && originKeyReferences.ContainsKey(e.OriginKey))
                                            .Select(e => originKeyReferences[e.OriginKey])
                                            .Where(ok => !string.IsNullOrEmpty(ok))
                                            .Select(ok => storage.LoadByOriginKey<IEntity>(ok))
                                            .ExcludeNullValues();
                storage.Delete(existingOriginKeys);

                // The origin's control list becomes the copied controls, and the dialog keeps only
                // those of its controls whose keys did not come out of the copy.
                var newDialogPermissionControlOriginKeys = permissionControls.Select(e => e.OriginKey).Except(newPermissionControls.Select(x => x.OriginKey)); 
                RelatedEntitiesContext.SetOriginKeys(originProxy.PrimaryEntity, "ATX_PERMISSION_CONTROLS", newPermissionControls.Select(x => x.OriginKey));
                RelatedEntitiesContext.SetOriginKeys(dialogProxy.PrimaryEntity, "ATX_PERMISSION_CONTROLS",
                                                                          newDialogPermissionControlOriginKeys);

                // Each copied control is given the origin element as its owner.
                foreach (var newPermissionControl in newPermissionControls) newPermissionControl.SetPermissionControlOwner(originProxy); 

                ts.Commit();
            }
            // The result is computed before the copy, and the copy runs whether or not a change
            // was found.
            return permissionsChanged;
        }
    } 
} 
