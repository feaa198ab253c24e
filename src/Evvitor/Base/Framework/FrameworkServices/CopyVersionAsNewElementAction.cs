/*
 * Creates a new element from a copy of a selected sub-process diagram's version, placing the new
 * element under a parent chosen in a dialog. CanExecute gates the action on an available context,
 * the "CopyingOfVersions" feature and the "SubProcessDiagram" element type. Execute inserts a
 * fresh element under the parent, copies the selected version completely, and hands both to
 * ReplaceVersion. ReplaceVersion moves the copy into the fresh element's containers, deletes the
 * version that the insert produced, resets the copy's version number and state, and checks that
 * the copy is now the element's last version. Commit is only called after that check passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Provides the ability to copy a version of the active diagram as a new element.
    /// </summary>
    public partial class CopyVersionAsNewElementAction: IViewContentAction
    {
        /// <summary>
        /// Checks whether the CopyVersionAsNewElementAction action can be executed.
        /// </summary>
        /// <param name="selection">The current selection.</param>
        /// <returns>True if the action can be executed, false otherwise.</returns>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // A null selection or token yields a null context here, so the action is simply
            // unavailable instead of throwing.
            IContext context = selection?.Token?.Context;

            if (context == null)
            {
                return false;
            }
            
            if (context.ActivatedFeatures.Contains("CopyingOfVersions") == false)
            {
                return false;
            }

            // The proxy is looked up by version key first and context key second (see GetProxy),
            // so the type check below applies to the selected version.
            var proxy = GetProxy(selection);
            if (proxy == null)
            {
                return false;
            }
            
            if (proxy.ElementType.Key != "SubProcessDiagram")
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Executes the action.
        /// </summary>
        /// <param name="selection">FacetViewSelection correlated to the executed action.</param>
        /// <param name="dialogResult">The result of user interaction with the taskdialog initiated by either this action or a previous action.</param>
        /// <returns>An <see cref="OperationDataResult{ViewContentActionResult}"/>.</returns>
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // Only the first selection returned by the dialog counts; it is the parent that will
            // receive the new element.
            var newVersionParentSelection = dialogResult?.FirstOrDefault();
            var token = newVersionParentSelection?.Token;

            if (token == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error,
                 "Invalid Parent");
            }

            var baseProxy = GetProxy(selection);
            // Both proxies are resolved before anything is written, so an unresolvable source or
            // parent ends the action with no side effects.
            var parentProxy = GetProxy(newVersionParentSelection);
            if (baseProxy == null || parentProxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error,
                 "Invalid Parent");
            }
            
            // The parent must accept an element of the source's type name; this is the same type
            // name the Insert below uses.
            if (token.FacetView.DataSource.CanInsert(token, parentProxy,
                baseProxy.ElementType.Name) == false)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error,
                    "Invalid Parent");
            }

            try
            {
                using (var transaction = new TransactionScope(selection.Token.Context.Storage))
                {
                    // Inserting under the parent creates a complete new element with its own
                    // version; that version is later replaced by the copy and removed.
                    var newVersionProxy = token.FacetView.DataSource.Insert(token, parentProxy, baseProxy.ElementType.Name, string.Empty);
                    // The whole source version is duplicated; the copy's two out results are not
                    // needed.
                    var baseProxyCopy = baseProxy.CopyElementComplete(selection.Token, out _, out _);

                    // Argument order matters: the inserted proxy is passed as ReplaceVersion's
                    // base and the copy as its new version, so the copy ends up inside the
                    // inserted element.
                    if (!ReplaceVersion(selection.Token, newVersionProxy, baseProxyCopy))
                    {
                        // Returning here leaves the scope without calling Commit.
                        return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error,
                            "Cannot create Version");
                    }

                    // Reached only after ReplaceVersion succeeded, including its last-version
                    // check.
                    transaction.Commit();

                    // The result selects the copy's origin key, so the view moves to the version
                    // that now belongs to the new element.
                    FacetViewSelection newSelection =
                        new FacetViewSelection(selection.Token,
                            baseProxyCopy.OriginKey);

                    return new OperationDataResult<ViewContentActionResult>(
                        new ViewContentActionResult(new []
                            {
                                newSelection
                            },
                            null,
                            null,
                            new []
                            {
                                newSelection
                            }), OperationResultType.Success);
                }
            }
            catch (Exception ex)
            {
                // Any exception during insert, copy or replacement is logged and reported as the
                // same generic failure the caller sees for a failed replacement.
                LoggingUtility.LogException(ex, 0, null, TraceEventType.Error, false);
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error,
                    "Cannot create Version");
            }
        }

        /// <summary>
        /// Gives the moved copy the initial major and minor version and initial state of its
        /// release-cycle element type, so it does not keep the source version's numbering or
        /// process state.
        /// </summary>
        private void EnsureInitialState(ProxyBase newVersionDiagramProxy)
        {
            var releaseBehaviour = newVersionDiagramProxy.Context.Behaviours.ReleaseBehaviour;
            var element = releaseBehaviour.GetReleaseCycleElementType(newVersionDiagramProxy.PrimaryEntity);
            
            // set initial version of new element
            releaseBehaviour.SetVersion(newVersionDiagramProxy.PrimaryEntity, element.InitialMajorVersion, element.InitialMinorVersion);

            // very important as the computed values are based on different creation dates like the approved version date
            releaseBehaviour.UpdateComputedDefaultDateValues(newVersionDiagramProxy.PrimaryEntity);
            
            // set initial process state
            newVersionDiagramProxy.PrimaryEntity.SetAttributeValue(element.StateAttribute, element.InitialState);
        }

        private ProxyBase GetProxy(FacetViewSelection selection)
        {
            // Prefers VersionKey over ContextKey; a null selection returns null without touching
            // the data source.
            return selection?.FacetView.DataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey);
        }
        
        /// <summary>
        /// Inside this method baseProxy is the freshly inserted element's version and
        /// newVersionProxy is the copy; the copy replaces the base.
        /// </summary>
        private bool ReplaceVersion(ContextToken token, ProxyBase baseProxy, ProxyBase newVersionProxy)
        {
            if (baseProxy == null || newVersionProxy == null)
            {
                return false;
            }

            var context = baseProxy.Context;

            var baseElement = baseProxy.PrimaryEntity;
            var newVersionElement = newVersionProxy.PrimaryEntity;

            // The release-cycle element type comes from the inserted element; without one there is
            // nothing to version and the replacement fails.
            var process = context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(baseElement);
            if (process == null)
            {
                return false;
            }

            // Both entities must be version entities of that element type, otherwise container
            // handling below would not apply.
            if (process.IsVersionEntity(baseElement) == false ||
                process.IsVersionEntity(newVersionElement) == false)
            {
                return false;
            }

            // Items and diagrams are rewired differently; any other entity kind is rejected.
            return baseElement is IItem
                ? ReplaceVersionItems(context, process, baseProxy, newVersionProxy)
                : baseElement is IDiagram
                    ? ReplaceVersionDiagrams(token, baseProxy, newVersionProxy)
                    : false;
        }

        /// <summary>
        /// <para>Before:</para>
        /// <para>[New Version] [Current Version] </para>
        /// <para>[New Version] [New Version] </para>
        /// <para>After:</para>
        /// <para>[Current Version - Base] [Current Version] </para>
        /// <para>[New Version - Base] [New Version] </para>
        /// <para>[Most common version key] [Most common version key] </para>
        /// </summary>
        private bool ReplaceVersionDiagrams(ContextToken token, ProxyBase baseDiagramProxy, ProxyBase newVersionDiagramProxy)
        {
            // Containers are read from both sides before anything is relinked, because the
            // relinking below changes what these lookups would return.
            var service = token.Context.Behaviours.ReleaseBehaviour;
            var baseElementContainer = service.GetElementContainer(baseDiagramProxy.PrimaryEntity);
            var baseVersionContainer = service.GetVersionContainer(baseDiagramProxy.PrimaryEntity);
            var baseAssociationDiagram = baseDiagramProxy.GetMappedDiagram();
            var newElementContainer = service.GetElementContainer(newVersionDiagramProxy.PrimaryEntity);
            var newVersionContainer = service.GetVersionContainer(newVersionDiagramProxy.PrimaryEntity);
            var newVersionAssociationDiagram = newVersionDiagramProxy.AssociationDiagram;
            var newVersionMappedDiagram = newVersionDiagramProxy.GetMappedDiagram();
            
            // Identity and responsibility attributes are taken from the inserted version's mapped
            // diagram and written onto the copy, and the copy's name gets the localized copy
            // format.
            this.UpdateDetailProperties(token.Context, baseAssociationDiagram, newVersionMappedDiagram);
            
            // replace version diagram
            newVersionMappedDiagram.RemoveLinkedItem(newElementContainer);
            // A version container is optional, so it is only unlinked and linked when present.
            if (newVersionContainer != null)
            {
                newVersionMappedDiagram.RemoveLinkedItem(newVersionContainer);
            }
            newVersionMappedDiagram.AddLinkedItem(baseElementContainer);
            if (baseVersionContainer != null)
            {
                newVersionMappedDiagram.AddLinkedItem(baseVersionContainer);
            }

            // replace in the association diagram
            IShape centerShape = newVersionAssociationDiagram.GetCenterShape();
            // The copy's association diagram is centred on the inserted element's container
            // instead of the copy's old container.
            centerShape.Item = baseElementContainer;
            newVersionAssociationDiagram.RemoveLinkedItem(newElementContainer);
            newVersionAssociationDiagram.AddLinkedItem(baseElementContainer);

            // replace backreferences
            foreach (IItem item in centerShape.GetSourceShapes().Select(x => x.Item))
            {
                // Shapes pointing at the centre drop their target link to the old container and
                // target the new one; the next loop does the same for source links of shapes the
                // centre points to.
                item.RemoveTargetItem(newElementContainer);
                item.AddTargetItem(baseElementContainer);
            }

            foreach (IItem item in centerShape.GetTargetShapes().Select(x => x.Item))
            {
                item.RemoveSourceItem(newElementContainer);
                item.AddSourceItem(baseElementContainer);
            }

            // update references
            baseElementContainer.SetAttributeValue("application/x-attribute.release-cycle.version-originkey-last-in-process-or-released", newVersionMappedDiagram.OriginKey);
            baseElementContainer.SetAttributeValue("application/x-attribute.release-cycle.version-originkey-released-or-last-in-process", newVersionMappedDiagram.OriginKey);
            // The version container is optional, so it is only updated when present.
            baseVersionContainer?.SetAttributeValue("application/x-attribute.release-cycle.version-originkey-last-in-process-or-released", newVersionMappedDiagram.OriginKey);
            baseVersionContainer?.SetAttributeValue("application/x-attribute.release-cycle.version-originkey-released-or-last-in-process", newVersionMappedDiagram.OriginKey);

            // The copy records the origin keys of its new containers; the version container key is
            // null when there is no version container.
            newVersionMappedDiagram.SetAttributeValue("application/x-attribute.release-cycle.version-container-originkey", baseVersionContainer?.OriginKey);
            newVersionMappedDiagram.SetAttributeValue("application/x-attribute.release-cycle.element-container-originkey", baseElementContainer.OriginKey);

            // remove old version
            var dataSource = token.Facet.Type.DefaultView.DataSource;
            // The inserted element's own version is removed now that the copy has taken its place;
            // if removal fails the whole replacement fails.
            if (!dataSource.Remove(token, baseDiagramProxy))
            {
                return false;
            }

            EnsureInitialState(newVersionDiagramProxy);

            var last = token.Context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(baseElementContainer, token, LastVersionStrategy.DetectFromRole);
            // The last version found from the element container must be the copy's mapped diagram;
            // any other result means the move did not take effect.
            if (last.OriginKey != newVersionMappedDiagram.OriginKey)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The item counterpart of <see cref="ReplaceVersionDiagrams"/>: the copied version item
        /// leaves its own containers for those of the inserted element, whose version item is then
        /// deleted with its connections.
        /// </summary>
        private bool ReplaceVersionItems(IContext context, ReleaseCycleElementType process, ProxyBase baseItemProxy, ProxyBase newVersionItemProxy)
        {
            // As in the diagram case, the inserted item's containers are read first and the copy
            // receives its detail attributes before being relinked.
            var service = context.Behaviours.ReleaseBehaviour;
            var baseItem = (IItem)baseItemProxy.PrimaryEntity;
            var newVersionItem = (IItem)newVersionItemProxy.PrimaryEntity;
            var baseElementContainer = service.GetElementContainer(baseItem);
            var baseVersionContainer = service.GetVersionContainer(baseItem);

            this.UpdateDetailProperties(context, baseItem, newVersionItem);

            // replace the container connections
            var oldContainerConnections = newVersionItem.GetSourceItems().Union(newVersionItem.GetTargetItems())
                .Where(c => c.Kind == ItemKind.CXN && c.Type == service.ContainerRelationType)
                .Where(c => c.GetSourceItems().Union(c.GetTargetItems()).Any(i => i.Type == process.ElementContainerType || i.Type == process.VersionContainerType))
                .ToList();
            context.Storage.Delete(oldContainerConnections);
            // The version container comes first and is skipped when absent; each container is
            // connected to the copy through the container relation type in both directions.
            foreach (var container in new[] { baseVersionContainer, baseElementContainer }.ExcludeNullValues())
            {
                container.Connect(newVersionItem, out _, out _, out _, out _, x => x.Key == service.ContainerRelationType, Direction.Both, false);
            }

            newVersionItem.SetAttributeValue("application/x-attribute.release-cycle.version-container-originkey", baseVersionContainer?.OriginKey);
            newVersionItem.SetAttributeValue("application/x-attribute.release-cycle.element-container-originkey", baseElementContainer.OriginKey);

            // remove old version
            baseItem.DeleteWithConnections();

            // State and version are reset before the latest-version attributes are recomputed, so
            // those attributes see the copy's initial version.
            EnsureInitialState(newVersionItemProxy);
            service.UpdateLatestVersionAttributes(newVersionItem);

            // As for diagrams, the moved item must now be the element's last version.
            var last = service.GetLastVersionEntity(baseElementContainer, Role.Editor, service.GetCurrentUser());
            // A null last version also counts as failure.
            return last?.OriginKey == newVersionItem.OriginKey;
        }

        private void UpdateDetailProperties(IContext context, IEntity defaultAttributesVersion, IEntity newVersion)
        {

            // The name is computed per culture from the copy's own name in that culture, not from
            // the source version.
            newVersion.SetAttributeValue("AT_NAME",
                                                 culture => ReplaceCopyOfName(newVersion.GetAttributeValue<string>("AT_NAME", culture), context, culture));

            var values = new[]
                {
					"AT_ID",
                    "ATX_UNIQUEID",
                    "AT_PERS_RESP",
                    "ATX_APPROVERS",
                    "ATX_QUALITY_MANAGER",
                    "ATX_AUTHOR",
                    "ATX_SECONDARY_AUTHORS",
                    "ATX_REVIEWER",
                };
            // Grouping by type lets each attribute below find its per-culture values; a type
            // without values yields an empty group.
            var attributesByType = defaultAttributesVersion
                .GetAttributes(values)
                .ToLookup(x => x.Type);

            // Attributes unknown to the method, or not referenced by the copy's entity type, are
            // skipped and keep the copy's own values.
            foreach (var type in values)
            {
                IAttributeType attributeType = MethodHelper.GetAttributeType(context.Method, type);
                if (attributeType == null)
                    continue;

                var currentType = MethodHelper.FindEntityType(context.Method, newVersion);
                var typeRef = currentType?.AttributeTypeRefs.GetValue(type);
                if (typeRef == null)
                    continue;

                // For each culture the first source value with that culture is used; a culture
                // with no source value is written as null.
                newVersion.SetAttributeValue(type, culture => attributesByType[type].FirstOrDefault(x => culture.Equals(x.Culture))?.Value);
            }
        }
        
        private string ReplaceCopyOfName(string oldName, IContext context, CultureInfo culture)
        {
            // Empty or whitespace names become an empty string rather than a bare copy marker.
            if (string.IsNullOrWhiteSpace(oldName))
            {
                return string.Empty;
            }

            var copyFormat = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FrameworkServicesLocalizationUtility.AsLocalizable("CopyOfNameReplacement"), context.Storage, culture, CultureVariant.Standard, "{0} (Copy)");
            int maximumTextLength = context.Method.AttributeTypes["AT_NAME"].MaximumTextLength;
            // The "+3" accounts for the three characters of the "{0}" placeholder that do not
            // appear in the output. With the default format "{0} (Copy)" (10 characters) and a
            // maximum of 50, the name is cut to 43 characters, and 43 plus " (Copy)" gives exactly
            // 50.
            return string.Format(copyFormat, oldName.Substring(0, Math.Min(oldName.Length, maximumTextLength - copyFormat.Length + 3)));
        }
    }
}
