/*
 * Serves the JSON and partial-view endpoints behind property-grid detail facets. It loads group
 * structure and values, saves single attribute values, edits link lists, adds, moves and removes
 * related elements, and checks and runs configured view-content actions. Most mutating actions
 * follow the same steps: resolve the facet's data source and proxy, look up the property by name
 * (optionally inside a named group), and reject missing or read-only properties. They then pass
 * the change as a callback to GetPropertyGridData, which applies it before reading values, so one
 * response carries both the operation result and the refreshed grid data. Every GetProperty lookup
 * uses an extended-filter token built from the proxy's defining shape, and most actions log
 * exceptions and return them as error results.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Editor;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Logging;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Web.Helpers;
using Evvitor.Web.Interfaces.Filters;
using Evvitor.Web.Models;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Helpers;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using System.Web.UI;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    /// <summary>
    /// Controller for detail facets dialogs.
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
    public class DetailsController : Controller
    {
        /// <summary>
        /// Computes three read-only facts for a proxy shown in a facet: isReadOnly for the whole
        /// element, groupIsReadOnly for the given group, and the keys of items that stay editable
        /// regardless. GetPropertyGridData sends all three to the client. SaveAttributeValue uses
        /// isReadOnly plus the editable set to reject edits that should not have been offered. The
        /// element flag starts false and can only be switched to true, by task management or by the
        /// data source.
        /// </summary>
        private static void DetermineReadOnly(FacetViewSelection selection, string groupKey, ProxyBase proxy, IEnumerable<FacetViewProperty> properties, out bool isReadOnly, out bool groupIsReadOnly, out HashSet<string> currentEditableItems)
        {
            isReadOnly = false;

            // A null task behaviour means no task management applies, so only the data-source
            // check below can make the element read-only.
            var taskBehaviour = proxy.Context.Behaviours.TaskBehaviour;

            if (taskBehaviour != null && taskBehaviour.IsUnderTaskManagement(proxy.PrimaryEntity))
            {
                // An element under task management is read-only exactly when the task behaviour
                // refuses editing; elements not under task management keep false here.
                isReadOnly = !taskBehaviour.CanEdit(proxy.PrimaryEntity);
            }

            // The data-source check runs only when task management has not already forced
            // read-only, so a true set above is never reset.
            if (!isReadOnly && selection.Token.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
            {
                isReadOnly = true;
            }

            // Evaluated independently of isReadOnly; GetGroup receives the raw groupKey, so a null
            // or blank key is passed through as well.
            groupIsReadOnly = selection.FacetView.DataSource.IsReadOnly(selection.Token, proxy,
                selection.FacetView.DataSource.GetGroup(groupKey));

            // Keeps only group items that implement IEditorCanBeAlwaysEditable with
            // IsAlwaysEditable set; attributes and relations without that interface are excluded.
            var alwaysEditableItems = properties.Select(x => x.GroupItem)
                .Where(g => g is IEditorCanBeAlwaysEditable editorCanBeAlwaysEditable && editorCanBeAlwaysEditable.IsAlwaysEditable);

            // Always-editable keys count only when no group is targeted or the targeted group is
            // writable. Example: groupKey "Notes" with groupIsReadOnly true yields an empty set,
            // so SaveAttributeValue rejects even always-editable items of that group on a
            // read-only element; with groupKey null the same items stay editable. ToHashSet
            // collapses duplicate keys.
            currentEditableItems = string.IsNullOrWhiteSpace(groupKey) || !groupIsReadOnly
                ? alwaysEditableItems.Select(i => i.Key).ToHashSet()
                : new HashSet<string>();
        }

        /// <summary>
        /// Lists the keys of Attribute items among the given properties that the element's entity
        /// type declares in AttributeTypeRefs; relation items and other item kinds never appear.
        /// GetPropertyGridData turns the result into a key-to-true map. For a dialog proxy the
        /// entity type of the base entity is checked instead of the dialog item's own type.
        /// </summary>
        private static IEnumerable<string> GetAllowedAttributes(ContextToken token, ProxyBase proxy, IEnumerable<FacetViewProperty> properties)
        {
            var entityType = proxy.PrimaryEntityType;

            // Handle dialog item: use the entity type of the base entity.
            if (proxy.PrimaryEntity is IItem item && item.Kind == ItemKind.DialogProxy
                && EntityHelper.GetBaseEntityFromDialogEntity(proxy.PrimaryEntity, out var dialogEntity, out var link))
            {
                // The type is replaced only when the dialog item resolves to a base entity; if
                // GetBaseEntityFromDialogEntity fails, the proxy's own entity type stays in use.
                entityType = MethodHelper.FindEntityType(token.Context.Method, dialogEntity);
            }

            // Evaluated lazily; the caller's ToDictionary enumerates it once.
            return properties
                .Select(p => p.GroupItem)
                .OfType<Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute>()
                .Where(a => entityType.AttributeTypeRefs.ContainsKey(a.Key))
                .Select(a => a.Key);
        }

        /// <summary>
        /// Creates new link entry.
        /// </summary>
        /// <param name="selection">The selection for which the new related element has to be added.</param>
        /// <param name="attributeName">The attribute name which has to be changed.</param>
        /// <param name="locator">The url.</param>
        /// <param name="title">The title.</param>
        /// <param name="oldLocator">The old locator if the link has to be updated.</param>
        /// <param name="oldTitle">The old title if the link has to be updated.</param>
        /// <param name="oldFileProtocol">The old file protocol key if the link has to be updated.</param>
        /// <returns>A OperationResult that indicates whether a new related entity was successfully created.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost, Compression]
        public ActionResult AddLink(FacetViewSelection selection, string attributeName, string locator, string fileProtocol, string title, string oldLocator, string oldFileProtocol, string oldTitle)
        {
            // The same OperationResult instance is typed and filled by whichever branch returns.
            var opResult = new OperationResult();
            // An empty locator is answered with a bare warning without message text, before any
            // proxy or property is resolved.
            if (string.IsNullOrEmpty(locator))
            {
                return WebTypeDescriptorHelpers.SerializeToJson(opResult.SetType(OperationResultType.Warning), selection, Role.Access);
            }
            locator = locator.TrimEnd('/');
            if (string.IsNullOrEmpty(title))
            {
                // Split always yields at least one element, so the last path segment is taken; a
                // locator without any slash becomes its own title.
                title = locator.Split('/').LastOrDefault() ?? locator;
            }
            var dataSource = selection.FacetView.DataSource;
            // The proxy is needed for the extended-filter token used in the property lookup and
            // for reading and writing the attribute.
            var proxy = dataSource.GetProxy(selection);

            var prop = dataSource.GetProperty(CreateContextTokenWithExtendedFilters(selection.Token, proxy), attributeName);
            // A missing property and an enforced read-only property produce the same generic
            // warning; IsReadOnly alone does not block unless IsReadOnlyEnforced is also set.
            if (prop == null || (prop.IsReadOnlyEnforced && prop.IsReadOnly))
            {
                return Json(new
                {
                    opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed)
                });
            }

            // Apart from the property, the element itself may be read-only for this token; that
            // warning names the attribute.
            if (proxy.GetInfo(selection.Token).IsReadOnly)
            {
                return Json(new
                {
                    opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_ValueCannotBeChanged, attributeName)
                });
            }
            // A missing value or one that is not a LinksValue is replaced by an empty LinksValue,
            // so the first link can be added to an unset attribute.
            var linksValue = proxy.GetAttributeValue(attributeName) as LinksValue;
            if (linksValue == null)
            {
                linksValue = new LinksValue();
            }
            // Any non-empty old field switches to update mode. Each old field that was sent must
            // match the existing link exactly, an empty one matches anything, and the first link
            // matching all sent fields is updated. Example: only oldTitle "Spec" updates the first
            // link titled "Spec", whatever its locator or protocol.
            if (!string.IsNullOrEmpty(oldLocator) || !string.IsNullOrEmpty(oldFileProtocol) || !string.IsNullOrEmpty(oldTitle))
            {
                var oldLink =
                    linksValue.Links.FirstOrDefault(
                        x =>
                            (string.IsNullOrEmpty(oldLocator) || oldLocator.Equals(x.Locator))
                            && (string.IsNullOrEmpty(oldFileProtocol) || oldFileProtocol.Equals(x.FileProtocolKey))
                            && (string.IsNullOrEmpty(oldTitle) || oldTitle.Equals(x.Title)));

                // The updater overwrites title, locator and protocol key with the new values,
                // including a null protocol key when none was sent.
                linksValue.UpdateLink(oldLink, a =>
                {
                    a.Title = title;
                    a.Locator = locator;
                    a.FileProtocolKey = fileProtocol;
                    return a;
                });
            }
            else
            {
                //Create new link
                selection.Token.Context.FileProtocols.TryGetProtocol(fileProtocol, out var fileProtocolObject);
                // New links receive the protocol object looked up by key in the context's
                // registered file protocols, not the raw key string.
                linksValue.AddLink(fileProtocolObject, title, locator, null);
            }
            // Writing the value back is needed when a fresh LinksValue was created above, and it
            // routes the change through the proxy like any other attribute write.
            proxy.SetAttributeValue(attributeName, linksValue);

            // Unlike the empty-locator branch, success is serialized with the selection's token.
            return WebTypeDescriptorHelpers.SerializeToJson(opResult.SetType(OperationResultType.Success), selection.Token, Role.Access);
        }

        /// <summary>
        /// Creates a new related element.
        /// Sets the field IsInCreation of the related element to true until the Save function is called.
        /// </summary>
        /// <param name="selection">The selection for which the new related element has to be added.</param>
        /// <param name="groupKey">The key of a group which the user selected before creating the new related element (if any).</param>
        /// <param name="relationName">The name of the relation to which the new element has to be added.</param>
        /// <param name="title">The title.</param>
        /// <returns>A OperationResult that indicates whether a new related entity was successfully created.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost, Compression]
        public ActionResult AddNewRelated(FacetViewSelection selection, String groupKey, String relationName, string title)
        {
            // Blank or whitespace titles become an empty string; others are trimmed, e.g. "  Task
            // A " becomes "Task A".
            var trimmedTitle = string.IsNullOrWhiteSpace(title) ? String.Empty : title.Trim();
            var opResult = new OperationResult();
            
            // The try also covers the callback run inside GetPropertyGridData, so exceptions
            // thrown by AddNew reach the catch below.
            try
            {
                var dataSource = selection.FacetView.DataSource;
                var proxy = dataSource.GetProxy(selection);
                var prop = dataSource.GetProperty(CreateContextTokenWithExtendedFilters(selection.Token, proxy), relationName);
                // Only properties whose group item is a RelatedContextBase can receive new
                // elements; a missing property and a non-relation property both yield
                // RelationNotFound.
                var configuration = prop?.GroupItem as RelatedContextBase;
                if (configuration == null)
                {
                    return Json(new
                    {
                        opResult =
                            opResult.SetType(OperationResultType.Warning)
                                .AppendFormat(Evvitor.Base.Resources.OpResult_RelationNotFound, relationName)
                    });
                }
                // Reached only with a relation configuration, so an enforced read-only relation is
                // refused before the configuration is asked.
                if (prop.IsReadOnlyEnforced && prop.IsReadOnly)
                {
                    return Json(new
                    {
                        opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed)
                    });
                }
                // The relation configuration has the final say for this token and proxy, even when
                // the property itself is writable.
                if (!configuration.CanAdd(selection.Token, proxy))
                {
                    return Json(new
                    {
                        opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed)
                    });
                }
                // The element is created inside the GetPropertyGridData callback, so the returned
                // data for groupKey already contains it, and the callback's result becomes
                // opResult in the response.
                return GetPropertyGridData(selection, groupKey, proxy =>
                {
                    // The storage transaction covers the relation check and AddNew. Commit is
                    // called only on Success, so any other result type, or an exception, leaves
                    // the scope to be disposed uncommitted.
                    using (var scope = new TransactionScope(selection.Token.Context.Storage))
                    {
                        // The property's getter must produce a RelatedContext for this proxy;
                        // otherwise the callback returns an error without creating anything.
                        if (!(prop.Getter(proxy, selection.Token) is RelatedContext))
                        {
                            return new OperationResult(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_RelationNotFound, relationName);
                        }

                        var result = configuration.AddNew(selection.Token, proxy, trimmedTitle, relationName);

                        if (result.Type == OperationResultType.Success)
                        {
                            scope.Commit();
                        }

                        return result;
                    }
                });
            }
            catch (Exception ex)
            {
                // Any exception, including one from the callback, is logged and reported with its
                // type name and message.
                LoggingUtility.LogException(ex);
                return Json(new
                {
                    opResult = opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_ExceptionOfTypeOccured, ex.GetType().Name, ex.Message)
                });
            }
        }

        /// <summary>
        /// Adds an existing related element.
        /// Sets the field IsInCreation of the related element to true until the Save function is called.
        /// </summary>
        /// <param name="selection">The selection for which the new related element has to be added.</param>
        /// <param name="groupKey">The key of a group which the user selected before creating the new related element (if any).</param>
        /// <param name="relationName">The name of the relation to which the new element has to be added.</param>
        /// <param name="relatedSelections">The additional selection that contains information about the element of the related context which has to be added.</param>
        /// <returns>A OperationResult that indicates whether a new related entity was successfully created.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost, Compression]
        [EnsureRouteValue("viewDefinitionName", "Detail")]
        public ActionResult AddRelated(FacetViewSelection selection, String groupKey, String relationName,
            IEnumerable<FacetViewSelection> relatedSelections)
        {
            var opResult = new OperationResult();
            try
            {
                var dataSource = selection.FacetView.DataSource;
                var proxy = dataSource.GetProxy(selection);
                var prop = dataSource.GetProperty(CreateContextTokenWithExtendedFilters(selection.Token, proxy), relationName);
                // When the relation sits inside a group other than the one named by relationName,
                // the property is searched in that group's own property list by item key. Example:
                // relationName "Owners" with groupKey "General" takes the "Owners" property of
                // group "General". Equal or blank names keep the direct lookup above, and an
                // unknown group gives null.
                if (!string.IsNullOrWhiteSpace(relationName) && !string.IsNullOrWhiteSpace(groupKey) && !relationName.Equals(groupKey))
                {
                    prop = dataSource.GetGroup(groupKey)?.Properties.FirstOrDefault(p => p.GroupItem.Key.Equals(relationName));
                }
                // The type pattern rejects null properties and binds configuration for the checks
                // and the callback below.
                if (prop?.GroupItem is not RelatedContextBase configuration)
                {
                    return Json(new
                    {
                        opResult =
                            opResult.SetType(OperationResultType.Warning)
                                .AppendFormat(Evvitor.Base.Resources.OpResult_RelationNotFound, relationName)
                    });
                }
                if (prop.IsReadOnlyEnforced && prop.IsReadOnly)
                {
                    return Json(new
                    {
                        opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed)
                    });
                }
                // An empty selection list is rejected before CanAdd is consulted.
                if (relatedSelections.IsEmpty())
                {
                    return Json(new
                    {
                        opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_NoElementSelected)
                    });
                }
                if (!configuration.CanAdd(selection.Token, proxy))
                {
                    return Json(new
                    {
                        opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed)
                    });
                }
                if (prop.ForceRefresh)
                {
                    groupKey = null; //Force refresh will cause the property grid to reload all data
                }
                return GetPropertyGridData(selection, groupKey, proxy =>
                {
                    if (configuration == null)
                    {
                        return new OperationResult(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_RelationNotFound, relationName);
                    }
                    // One result per related selection is collected. Each Add runs on its own, so
                    // a failing entry does not stop later entries from being added.
                    var tempResults = new List<OperationResult>();
                    foreach (var relatedSelection in relatedSelections)
                    {
                        // The related element is first resolved through its own facet's data
                        // source; if that yields nothing, it is loaded from storage using the
                        // selection's ContextKey as an origin key.
                        var relatedProxy = relatedSelection.Token.FacetView.DataSource.GetProxy(relatedSelection);
                        if (relatedProxy == null)
                        {
                            var relationEntity = relatedSelection.Token.Context.Storage.LoadByOriginKey<IEntity>(relatedSelection.ContextKey);
                            if (relationEntity != null)
                            {
                                relatedProxy = ProxyBase.Get(relatedSelection.Token.Context, relationEntity);
                            }
                        }
                        if (relatedProxy == null)
                        {
                            // An entry that cannot be resolved is recorded as RelationNotFound,
                            // naming the relation rather than the element.
                            tempResults.Add(new OperationResult(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_RelationNotFound, relationName));
                        }
                        else
                        {
                            // The related element is wrapped again in a proxy of the main
                            // selection's context via its primary entity, so Add works with
                            // proxies from the same context as the owning element.
                            tempResults.Add(
                                configuration.Add(
                                    selection.Token,
                                    proxy,
                                    ProxyBase.Get(selection.Token.Context, relatedProxy.PrimaryEntity)));
                        }
                    }
                    // The result is Success only when every entry succeeded. Otherwise the
                    // messages of failed entries, minus nulls and duplicates, are joined with
                    // commas: three failures with messages "A", "A" and null give the single
                    // message "A".
                    if (tempResults.All(o => o.Type == OperationResultType.Success))
                    {
                        return new OperationResult(OperationResultType.Success);
                    }
                    return new OperationResult(OperationResultType.Error, string.Join(",", tempResults.Where(o=>o.Type != OperationResultType.Success).Select(o=>o.Message).ExcludeNullValues().Distinct()));
                });
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
                return Json(new
                {
                    opResult = opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_ExceptionOfTypeOccured, ex.GetType().Name, ex.Message)
                });
            }
        }

        /// <summary>
        /// Gets a value indicating whether an action can be executed.
        /// </summary>
        /// <param name="selection">Unique key of the corresponding detail-facet.</param>
        /// <param name="actionDefinitions">Defines the action.</param>
        /// <param name="isDeferred">If true, only the check is needed when the action can be executed.</param>
        /// <returns>A dictionary with action unique key and boolean value, indicating whether an action can be executed or not.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost, Compression]
        public ActionResult DetailsActionCanExecute(FacetViewSelection selection, string[] actionDefinitions, bool isDeferred = false)
        {
            // One entry per action definition, keyed by the definition string exactly as sent.
            var opResults = new Dictionary<string, OperationDataResult<bool>>();
            if (selection == null)
            {
                // A null selection returns a single error result instead of the per-action
                // dictionary.
                return WebTypeDescriptorHelpers.SerializeToJson(
                    new OperationResult()
                        .SetType(OperationResultType.Error)
                        .AppendFormat(Evvitor.Base.Resources.OpResult_NoElementSelected), Role.Access);
            }

            // Despite its name, this holds the token's facet-view data source; its editor-mode
            // flag and read-only check gate the actions below.
            var dialogDisplayMode = selection.Token.FacetView.DataSource;
            // CheckNull lets a null array act as an empty one, and empty entries are skipped, so
            // neither gets a dictionary entry.
            foreach (var actionDefinitionImplementation in actionDefinitions.CheckNull())
            {
                if (string.IsNullOrEmpty(actionDefinitionImplementation))
                {
                    continue;
                }
                // For a property grid mapped to editor mode whose element is read-only, the action
                // is recorded as not executable. TryAdd never replaces an existing key, so this
                // false stays in the result even though CanExecute still runs below. The same rule
                // keeps the first result when a definition appears twice.
                if (selection.FacetView.Type == FacetViewType.PropertyGrid && dialogDisplayMode.MapToEditorMode && dialogDisplayMode.IsReadOnly(selection.Token, dialogDisplayMode.GetProxy(selection)))
                {
                    opResults.TryAdd(actionDefinitionImplementation, new OperationDataResult<bool>(false, OperationResultType.Success));
                }
                try
                {
                    // Names without a comma are treated as short names in the framework services
                    // namespace. Example: "SomeAction" becomes
                    // "Evvitor.Base.Framework.FrameworkServices.SomeAction,
                    // Evvitor.Base.Framework"; a name already containing a comma is used unchanged
                    // as an assembly-qualified type name.
                    var actionDef = actionDefinitionImplementation;
                    if (!actionDef.Contains(','))
                    {
                        actionDef = $"Evvitor.Base.Framework.FrameworkServices.{actionDef}, Evvitor.Base.Framework";
                    }
                    // Splitting at the first comma only separates the type name from the whole
                    // assembly part, so any later segments stay with the assembly name, which is
                    // loaded into the current domain before the type is resolved.
                    var arrActionDef = actionDef.Split(new[] { ',' }, 2);
                    if (arrActionDef.Length == 2)
                    {
                        AppDomain.CurrentDomain.Load(arrActionDef[1]);
                    }
                    // An unresolvable name or a type mismatch throws, and the catch records a
                    // false, Error result for this definition only.
                    var actionInstance = CreateViewContentAction(actionDef);
                    // Long-running actions are not evaluated in a normal request; they get false
                    // with SkippedCanExecuteTooLongRunningAction, and only a call with isDeferred
                    // set runs their CanExecute.
                    if (actionInstance is ILongRunningAction && !isDeferred)
                    {
                        opResults.TryAdd(actionDefinitionImplementation, new OperationDataResult<bool>(false, OperationResultType.SkippedCanExecuteTooLongRunningAction));
                        continue;
                    }

                    // Time budgets in milliseconds for CanExecute: 30 seconds normally, 120
                    // seconds for long-running actions. An action implementing
                    // IViewContentActionWarningThreshold replaces either with its own
                    // CanExecuteWarningThreshold.
                    var defaultWarningThreshold = 30000;
                    if (actionInstance is ILongRunningAction)
                    {
                        defaultWarningThreshold = 120000;
                    }

                    if (actionInstance is IViewContentActionWarningThreshold specifiedWarningThreshold)
                    {
                        defaultWarningThreshold = specifiedWarningThreshold.CanExecuteWarningThreshold;
                    }
                    
                    // The scope receives the threshold and a message stating that the check
                    // exceeded it; CanExecute runs inside it, so the check's duration is what is
                    // measured.
                    using (new PerformanceScope(defaultWarningThreshold, $"To determine the action {actionDefinitionImplementation} for selection {selection} can be executed takes more time as the expected {defaultWarningThreshold} milliseconds."))
                    {
                        var opRes = actionInstance.CanExecute(selection);
                        opResults.TryAdd(actionDefinitionImplementation, opRes);
                    }
                }
                catch (Exception ex)
                {
                    LoggingUtility.LogException(ex);
                    // The exception is logged in full but reported to the client only as a generic
                    // message, and the remaining definitions are still evaluated.
                    opResults.TryAdd(actionDefinitionImplementation, new OperationDataResult<bool>(false, OperationResultType.Error, Evvitor.Base.Resources.OpResult_ExceptionOccured));
                }
            }
            // The response is a JSON object mapping each action definition to its
            // OperationDataResult<bool>.
            return Json(opResults);
        }

        /// <summary>
        /// Executes an action
        /// </summary>
        /// <param name="selection">Unique key of the corresponding detail-facet.</param>
        /// <param name="actionDefinitionImplementation">Defines the action.</param>
        /// <param name="dialogSelections">Selections of the dialog-facets values.</param>
        /// <returns>Result of codeblock action, which inherits from OperationResult.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost, Compression]
        public ActionResult DetailsActionExecute(FacetViewSelection selection, string actionDefinitionImplementation,
            IEnumerable<FacetViewSelection> dialogSelections)
        {
            var opResult = new OperationResult();
            // The definition is required here, whereas the can-execute endpoint just skips empty
            // entries.
            if (String.IsNullOrEmpty(actionDefinitionImplementation))
            {
                return Json(new
                {
                    opResult =
                        opResult.SetType(OperationResultType.Error)
                            .AppendFormat(Evvitor.Base.Resources.OpResult_ActionDefinitionMustNotBeNull)
                });
            }
            try
            {
                // Same short-name expansion and assembly loading as in DetailsActionCanExecute, so
                // both endpoints resolve a given definition string to the same type.
                var actionDef = actionDefinitionImplementation;
                if (!actionDef.Contains(','))
                {
                    actionDef = $"Evvitor.Base.Framework.FrameworkServices.{actionDef}, Evvitor.Base.Framework";
                }
                var arrActionDef = actionDef.Split(new[] { ',' }, 2);
                if (arrActionDef.Length == 2)
                {
                    AppDomain.CurrentDomain.Load(arrActionDef[1]);
                }

                var actionInstance = CreateViewContentAction(actionDef);

                // Execution budgets are 60 seconds for normal actions and 300 seconds for
                // long-running ones, again replaced by ExecuteWarningThreshold when the action
                // declares its own.
                var defaultWarningThreshold = 60000;
                if (actionInstance is ILongRunningAction)
                {
                    defaultWarningThreshold = 300000;
                }

                if (actionInstance is IViewContentActionWarningThreshold specifiedWarningThreshold)
                {
                    defaultWarningThreshold = specifiedWarningThreshold.ExecuteWarningThreshold;
                }

                using (new PerformanceScope(defaultWarningThreshold, $"The execution of the action {actionDefinitionImplementation} for selection {selection} takes more time as the expected {defaultWarningThreshold} milliseconds."))
                {
                    // CanExecute is checked again before executing, so execution does not depend
                    // on the client having asked first. A false Data value falls through to the
                    // "could not be performed" warning below.
                    if (actionInstance.CanExecute(selection).Data)
                    {
                        var actionResult = actionInstance.Execute(selection, dialogSelections);
                        // Cleanup of dialog elements happens only on Success; a null result or any
                        // other type leaves their flags untouched and is serialized as returned.
                        if (actionResult != null && actionResult.Type == OperationResultType.Success)
                        {
                            // Mark childs of dialog selections, which had been created, as not in creation any more.
                            foreach (var proxy in dialogSelections.CheckNull().Select(s => s.FacetView.DataSource.GetProxy(s)).ExcludeNullValues().Where(p => p.PrimaryEntity.GetAttributeValue<bool>("application/x-attribute.is-in-creation")).ToList())
                            {
                                // Dialog selections whose proxies resolve and whose primary entity
                                // carries the is-in-creation flag are collected into a list first,
                                // then the flag is cleared by setting it to null. The cast picks
                                // the overload that takes a culture-dependent value factory.
                                proxy.PrimaryEntity.SetAttributeValue("application/x-attribute.is-in-creation", (Func<CultureInfo, object>)null);
                            }
                        }
                        // The action's own result is serialized with the selection's token; this
                        // return is reached only when CanExecute allowed execution.
                        return WebTypeDescriptorHelpers.SerializeToJson(actionResult, selection.Token, Role.Access);
                    }
                }

                return WebTypeDescriptorHelpers.SerializeToJson(
                    new OperationResult(OperationResultType.Warning,
                        Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed), Role.Access);
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
                // As in the can-execute check, only a generic message reaches the client while the
                // exception is logged.
                return WebTypeDescriptorHelpers.SerializeToJson(
                    opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_ExceptionOccured), Role.Access);
            }
        }

        /// <summary>
        /// Gets the facet views for the dialog from the passed selection for dynamic context.
        /// </summary>
        /// <param name="selection">Represents the selected element.</param>
        /// <param name="relationName">Represents the navigation name to the related element.</param>
        /// <returns>A collection with available view definition names and types that can be selected at the dynamic context.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost, Compression]
        public ActionResult GetDialogFacetViewsForDynamicContext(FacetViewSelection selection, string relationName)
        {
            var opResult = new OperationResult();
            // Without a relation name nothing can be looked up, so a warning is returned before
            // the proxy is resolved.
            if (string.IsNullOrEmpty(relationName))
            {
                return Json(new
                {
                    opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed)
                });
            }

            var dataSource = selection.FacetView.DataSource;
            var proxy = dataSource.GetProxy(selection);

            var prop = dataSource.GetProperty(CreateContextTokenWithExtendedFilters(selection.Token, proxy), relationName);
            if (prop == null || (prop.IsReadOnlyEnforced && prop.IsReadOnly))
            {
                return Json(new
                {
                    opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed)
                });
            }

            // The cast gives null for a non-relation property. GetSelectableTypesByContext then
            // returns an empty list, while GetAvailableViews receives the null as is.
            var configuration = prop.GroupItem as RelatedContextBase;
            var availableViews = RelatedContextBaseHelpers.GetAvailableViews(configuration, selection.Token.Context, proxy);
            // Selectable types are derived from the same available views, so they only include
            // element types of facets that one of those views refers to.
            var selectableTypes = GetSelectableTypesByContext(selection.Token, configuration, availableViews);

            // The camel-case resolver also renames properties of the nested view objects; for
            // example, a FacetType property is written as facetType.
            var jsonSettings = new Newtonsoft.Json.JsonSerializerSettings();
            jsonSettings.ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver();

            var result = new
            {
                availableViews,
                selectableTypes
            };

            return WebTypeDescriptorHelpers.SerializeToJson(opResult.SetType(OperationResultType.Success), result, jsonSettings);
        }

        /// <summary>
        /// Gets possible candidates for the passed mention key.
        /// </summary>
        /// <param name="selection">Represents the selected element.</param>
        /// <param name="mentionKey">The represented mention key.</param>
        /// <param name="filter">The filter which each result must match.</param>
        /// <returns>	
        /// A collection with mention candidates.
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost, Compression]
        public ActionResult GetMentionCandidates(FacetViewSelection selection, string mentionKey, string filter)
        {
            // The typed result carries the candidate list as its data on success.
            var opResult = new OperationDataResult<IEnumerable<MentionCandidate>>();
            try
            {
                var proxy = selection.FacetView.DataSource.GetProxy(selection);

                // The fixed argument 25 is passed along with the mention key and filter text to
                // the context's text editor settings, which produce the candidates for this proxy.
                var opData = selection.Token.Context.TextEditorSettings.GetMentionCandidates(proxy, mentionKey, filter, 25);

                // Success and failure are both serialized with the Viewer role rather than the
                // token's role.
                return WebTypeDescriptorHelpers.SerializeToJson(opResult.SetData(opData).SetType(OperationResultType.Success), Role.Viewer);
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
                return WebTypeDescriptorHelpers.SerializeToJson(opResult.SetType(OperationResultType.Error).SetMessage(Evvitor.Base.Resources.OpResult_ExceptionOfTypeOccured, ex.GetType().Name, ex.Message), Role.Viewer);
            }
        }

        /// <summary>
        /// Gets possible candidates for the passed relation.
        /// </summary>
        /// <param name="selection">Unique key of the corresponding detail-facet.</param>
        /// <param name="relationName">The chosen relation name.</param>
        /// <param name="renderName">The name under which to render the property in the property grid.</param>
        /// <param name="filterText">The filter specified in the editor.</param>
        /// <returns>	
        /// A collection of candidates ordered by title.
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost, Compression]
        public ActionResult GetRelationCandidates(FacetViewSelection selection, string relationName, String renderName, string filterText)
        {
            // The whole lookup is timed against a 30-second budget. The filter text is URI-escaped
            // in the message, with null shown as empty, so line breaks or other characters from
            // user input are encoded.
            using (new PerformanceScope(30000, $"GetRelationCandidates({selection.ContextKey}, {relationName}, {renderName}, {Uri.EscapeDataString(filterText ?? "")})"))
            {
                var opResult = new OperationResult();
                try
                {
                    var dataSource = selection.FacetView.DataSource;
                    var proxy = dataSource.GetProxy(selection);
                    var prop = dataSource.GetProperty(CreateContextTokenWithExtendedFilters(selection.Token, proxy), relationName);
                    // renderName plays the role that groupKey plays in the related-element
                    // actions: when it differs from relationName, the property is taken from that
                    // group's property list.
                    if (!string.IsNullOrWhiteSpace(relationName) && !string.IsNullOrWhiteSpace(renderName) && !relationName.Equals(renderName))
                    {
                        prop = dataSource.GetGroup(renderName)?.Properties.FirstOrDefault(p => p.GroupItem.Key.Equals(relationName));
                    }
                    // A null proxy, a missing property or getter, or a getter value that is not a
                    // RelatedContext all end as RelatedContextNotFound.
                    var context = proxy == null ? null : prop?.Getter?.Invoke(proxy, selection.Token) as RelatedContext;
                    if (context == null)
                    {
                        return Json(new
                        {
                            opResult = opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_RelatedContextNotFound)
                        });
                    }
                    // The resolved context's configuration produces candidates for the filter
                    // text, with 20 passed as the count argument.
                    var candidates = context.Configuration.GetCandidates(selection.Token, proxy, filterText, 20);
                    // Candidates are wrapped in EntityAdapter with the related context and sorted
                    // by Title after retrieval. The payload is serialized with the token's role
                    // and returned with an explicit JSON content type.
                    return Content(WebTypeDescriptorHelpers.SerializeToJson(new
                    {
                        opResult = opResult.SetType(OperationResultType.Success),
                        elements = context == null ? Enumerable.Empty<RelatedContext.EntityAdapter>() : candidates.Select(e => new RelatedContext.EntityAdapter(context, e)).OrderBy((e) => e.Title)
                    }, selection.Token.Role, selection.Token), "application/json");
                }
                catch (Exception ex)
                {
                    LoggingUtility.LogException(ex);
                    return Json(new
                    {
                        opResult = opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_ExceptionOfTypeOccured, ex.GetType().Name, ex.Message)
                    });
                }
            }
        }

        /// <summary>
        /// Moves an existing related element.
        /// Sets the field IsInCreation of the related element to false.
        /// <param name="selection">The selection for which the new related element has to be added.</param>
        /// <param name="groupKey">The key of a group which the user selected before moving the element up.</param>
        /// <param name="relationName">The name of the relation to which the new element has to be added.</param>
        /// <param name="relatedId">The URI of the element which has to be moved.</param>
        /// <param name="moveAction">Specifies up/down.</param>
        /// <returns>A OperationResult that indicates whether the entity was successfully removed/moved.</returns>
        /// </summary>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost, Compression]
        [EnsureRouteValue("viewDefinitionName", "Detail")]
        public ActionResult MoveRelated(FacetViewSelection selection, String groupKey, String relationName, string relatedId,
           MoveAction moveAction)
        {
            var opResult = new OperationResult();
            try
            {
                var dataSource = selection.FacetView.DataSource;
                var proxy = dataSource.GetProxy(selection);
                var prop = dataSource.GetProperty(CreateContextTokenWithExtendedFilters(selection.Token, proxy), relationName);
                // Same group-scoped lookup as in AddRelated: a groupKey that differs from
                // relationName selects the property from that group.
                if (!string.IsNullOrWhiteSpace(relationName) && !string.IsNullOrWhiteSpace(groupKey) && !relationName.Equals(groupKey))
                {
                    prop = dataSource.GetGroup(groupKey)?.Properties.FirstOrDefault(p => p.GroupItem.Key.Equals(relationName));
                }
                if (prop?.GroupItem is not RelatedContextBase configuration)
                {
                    return Json(new
                    {
                        opResult =
                            opResult.SetType(OperationResultType.Warning)
                                .AppendFormat(Evvitor.Base.Resources.OpResult_RelationNotFound, relationName)
                    });
                }
                if (prop.IsReadOnlyEnforced && prop.IsReadOnly)
                {
                    return Json(new
                    {
                        opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed)
                    });
                }

                // relatedId is read as an origin key in storage; a missing entity, or one for
                // which no proxy can be built, ends in RelatedEntityNotFound with the id in the
                // message.
                var relatedEntity = selection.Token.Context.Storage.LoadByOriginKey<IEntity>(relatedId);
                if (relatedEntity == null)
                {
                    return Json(new
                    {
                        opResult = opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_RelatedEntityNotFound, relatedId)
                    });
                }
                var relatedProxy = ProxyBase.Get(selection.Token.Context, relatedEntity);

                if (relatedProxy == null)
                {
                    return Json(new
                    {
                        opResult =
                            opResult.SetType(OperationResultType.Error)
                                .AppendFormat(Evvitor.Base.Resources.OpResult_RelatedEntityNotFound, relatedId)
                    });
                }

                // Version entities of release-cycle types get special handling. The move targets
                // the proxy of the element's container instead of the version when three things
                // hold: the element type supports variants or versions, the related entity is a
                // version entity, and the relation's filter denies the user read access to that
                // entity type. Without a release behaviour or a matching element type, the loaded
                // proxy is used directly.
                ReleaseCycleBehaviourBase releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
                if (releaseBehaviour != null)
                {
                    var releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(relatedEntity.Type);
                    if (releaseCycleElementType != null)
                    {
                        if (releaseCycleElementType.SupportsVariants || releaseCycleElementType.SupportsVersions)
                        {
                            if (releaseCycleElementType.IsVersionEntity(relatedEntity))
                            {
                                // We are in HelperMode. The contextElement is also in helperMode (normal-mode content is the master selection)
                                if (!configuration.CheckFilterAccessMode(relatedEntity.Type, FilterAccessMode.Read, selection.Token.User))
                                {
                                    relatedProxy = ProxyBase.Get(selection.Token.Context, releaseBehaviour.GetElementContainer(relatedEntity));
                                }
                            }
                        }
                    }
                }

                // Only relation configurations implementing IOrderedRelatedEntitiesContext can
                // move items; any other RelatedContextBase gets an error.
                if (!(configuration is IOrderedRelatedEntitiesContext orderedRelatedContext))
                    return Json(new
                    {
                        opResult =
                            opResult.SetType(OperationResultType.Error)
                                .AppendFormat(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed, relatedId)
                    });

                // The move runs in the GetPropertyGridData callback, so the returned data already
                // shows the new order.
                return GetPropertyGridData(selection, groupKey,
                    proxy =>
                    {
                        switch (moveAction)
                        {
                            //Up
                            case MoveAction.Up:
                                return orderedRelatedContext.OnMoveUp(selection.Token, proxy, relatedProxy);

                            //Down
                            case MoveAction.Down:
                                return orderedRelatedContext.OnMoveDown(selection.Token, proxy, relatedProxy);
                        }

                        // Reached only for MoveAction values other than Up and Down.
                        return opResult.SetType(OperationResultType.Error)
                            .AppendFormat(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed, relatedId);
                    });
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
                return Json(new
                {
                    opResult = opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_ExceptionOfTypeOccured, ex.GetType().Name, ex.Message)
                });
            }
        }

        /// <summary>
        /// Removes all related elements.
        /// </summary>
        /// <param name="selection">The selection for which the new related element has to be added.</param>
        /// <param name="relatedId">The URI of the element which has to be added.</param>
        /// <param name="groupKey">The key of a group which the user selected before creating the new related element (if any).</param>
        /// <param name="relationName">The name of the relation to which the new element has to be added.</param>
        /// <returns>A OperationResult that indicates whether the entity was successfully removed.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost, Compression]
        [EnsureRouteValue("viewDefinitionName", "Detail")]
        public ActionResult RemoveAllRelated(FacetViewSelection selection, string relatedId, String groupKey, String relationName)
        {
            var opResult = new OperationResult();
            try
            {
                var dataSource = selection.FacetView.DataSource;
                var proxy = dataSource.GetProxy(selection);
                // Unlike the other related-element actions, the property is looked up directly by
                // relationName; groupKey is used only for the grid data returned.
                var prop = dataSource.GetProperty(CreateContextTokenWithExtendedFilters(selection.Token, proxy), relationName);
                if (prop?.GroupItem is not RelatedContextBase relatedContext)
                {
                    return Json(new
                    {
                        opResult =
                            opResult.SetType(OperationResultType.Warning)
                                .AppendFormat(Evvitor.Base.Resources.OpResult_RelationNotFound, relationName)
                    });
                }
                if (prop.IsReadOnlyEnforced && prop.IsReadOnly)
                {
                    return Json(new
                    {
                        opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed)
                    });
                }

                // Read once outside the callback and reused for every related element.
                var releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;

                return GetPropertyGridData(selection, groupKey, proxy =>
                {
                    if (relatedContext == null)
                    {
                        return opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_RelationNotFound, relationName);
                    }

                    // A blank relatedId removes every element the relation returns for this proxy.
                    // Otherwise relatedId is compared with the keys of the groups each related
                    // element belongs to, not with element ids. Elements with at least one related
                    // group whose Key equals relatedId are removed.
                    var relatedProxies = string.IsNullOrWhiteSpace(relatedId) ? relatedContext.Get(selection.Token, proxy) : 
                        relatedContext.Get(selection.Token, proxy).Where(p => relatedContext.GetRelatedGroups(selection.Token, proxy, p).Where(g => g.Key == relatedId).IsNotEmpty());

                    var tempResults = new List<OperationResult>();

                    foreach (var relatedProxy in relatedProxies)
                    {
                        // Same release-cycle substitution as in MoveRelated, applied per element.
                        // A version entity the user cannot read through the relation's filter is
                        // removed via its container's proxy, and the loop moves on to the next
                        // element.
                        if (releaseBehaviour != null)
                        {
                            var releaseCycleElementType =
                                    releaseBehaviour.GetReleaseCycleElementType(relatedProxy.PrimaryEntity.Type);

                            if (releaseCycleElementType != null)
                            {
                                if (releaseCycleElementType.SupportsVariants || releaseCycleElementType.SupportsVersions)
                                {
                                    if (releaseCycleElementType.IsVersionEntity(relatedProxy.PrimaryEntity))
                                    {
                                        // We are in HelperMode. The contextElement is also in helperMode (normal-mode content is the master selection)
                                        if (!relatedContext.CheckFilterAccessMode(relatedProxy.PrimaryEntity.Type, FilterAccessMode.Read, selection.Token.User))
                                        {
                                            var opRes2 = relatedContext.Remove(selection.Token, proxy, ProxyBase.Get(selection.Token.Context, releaseBehaviour.GetElementContainer(relatedProxy.PrimaryEntity)));
                                            tempResults.Add(opRes2);
                                            continue;
                                        }
                                    }
                                }
                            }
                        }
                        // Elements outside the release-cycle case are removed as they are.
                        tempResults.Add(relatedContext.Remove(selection.Token, proxy, relatedProxy));
                    }

                    // All is true on an empty list, so when nothing matched relatedId the call
                    // still reports RemoveAllSucceeded. A single failure turns the overall result
                    // into a RemoveAllFailed warning without the individual messages.
                    if (tempResults.All(r => r.Type == OperationResultType.Success))
                    {
                        // Refresh the UI, to avoid removed form the dialog in GUI  
                        // Needed for RelatedContexts when UpdateContextOnChanges = true               
                        return relatedContext.UpdateContextOnChanges
                            ? new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(updates: selection.YieldThis()), OperationResultType.Success, Evvitor.Base.Resources.OpResult_RemoveAllSucceeded)
                            : opResult.SetType(OperationResultType.Success).AppendFormat(Evvitor.Base.Resources.OpResult_RemoveAllSucceeded);
                    }
                    return opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_RemoveAllFailed);
                });
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
                return Json(new
                {
                    opResult = opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_ExceptionOfTypeOccured, ex.GetType().Name, ex.Message)
                });
            }
        }

        /// <summary>
        /// Removes a link from the LinksValue.
        /// </summary>
        /// <param name="selection">The URI of the entity.</param>
        /// <param name="attributeName">The attribute name.</param>
        /// <param name="locator">The locator of the link.</param>
        /// <param name="fileProtocol">The file protocol key for the locator of the link.</param>
        /// <param name="title">The title of the link.</param>
        /// <returns>A OperationResult that indicates whether the entity was successfully removed.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost, Compression]
        public ActionResult RemoveLink(FacetViewSelection selection, string attributeName, string locator, string fileProtocol, string title)
        {
            var opResult = new OperationResult();
            var dataSource = selection.FacetView.DataSource;
            var proxy = dataSource.GetProxy(selection);
            var prop = dataSource.GetProperty(CreateContextTokenWithExtendedFilters(selection.Token, proxy), attributeName);
            // Same property and element read-only checks as AddLink, with the same warnings.
            if (prop == null || (prop.IsReadOnlyEnforced && prop.IsReadOnly))
            {
                return Json(new
                {
                    opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed)
                });
            }

            if (proxy.GetInfo(selection.Token).IsReadOnly)
            {
                return Json(new
                {
                    opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_ValueCannotBeChanged, attributeName)
                });
            }
            var linksValue = proxy.GetAttributeValue(attributeName) as LinksValue;
            // A link is removed only when the attribute holds a LinksValue. The attribute is
            // written back in either case, so null is written when it held none.
            if (linksValue != null)
            {
                // Protocol key, locator and title are passed on together. Unlike AddLink, the
                // locator is not trimmed first, so a trailing slash is passed on as sent.
                linksValue.RemoveLink(fileProtocol, locator, title);
            }
            proxy.SetAttributeValue(attributeName, linksValue);

            return WebTypeDescriptorHelpers.SerializeToJson(opResult.SetType(OperationResultType.Success), selection.Token, Role.Access);
        }

        /// <summary>
        /// Removes a related element.
        /// </summary>
        /// <param name="selection">The selection for which the new related element has to be added.</param>
        /// <param name="relatedId">The URI of the element which has to be added.</param>
        /// <param name="groupKey">The key of a group which the user selected before creating the new related element (if any).</param>
        /// <param name="relationName">The name of the relation to which the new element has to be added.</param>
        /// <returns>A OperationResult that indicates whether the entity was successfully removed.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost, Compression]
        [EnsureRouteValue("viewDefinitionName", "Detail")]
        public ActionResult RemoveRelated(FacetViewSelection selection, String groupKey, String relationName, string relatedId)
        {
            var opResult = new OperationResult();
            try
            {
                var dataSource = selection.FacetView.DataSource;
                var proxy = dataSource.GetProxy(selection);
                var prop = dataSource.GetProperty(CreateContextTokenWithExtendedFilters(selection.Token, proxy), relationName);
                // Same group-scoped lookup as in AddRelated and MoveRelated.
                if (!string.IsNullOrWhiteSpace(relationName) && !string.IsNullOrWhiteSpace(groupKey) && !relationName.Equals(groupKey))
                {
                    prop = dataSource.GetGroup(groupKey)?.Properties.FirstOrDefault(p => p.GroupItem.Key.Equals(relationName));
                }
                if (prop?.GroupItem is not RelatedContextBase propContext)
                {
                    return Json(new
                    {
                        opResult =
                            opResult.SetType(OperationResultType.Warning)
                                .AppendFormat(Evvitor.Base.Resources.OpResult_RelationNotFound, relationName)
                    });
                }
                if (prop.IsReadOnlyEnforced && prop.IsReadOnly)
                {
                    return Json(new
                    {
                        opResult = opResult.SetType(OperationResultType.Warning).AppendFormat(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed)
                    });
                }
                // relatedId is read as an origin key; a missing entity or proxy ends in
                // RelatedEntityNotFound.
                var relatedEntity = selection.Token.Context.Storage.LoadByOriginKey<IEntity>(relatedId);
                if (relatedEntity == null)
                {
                    return Json(new
                    {
                        opResult = opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_RelatedEntityNotFound, relatedId)
                    });
                }
                var relatedProxy = ProxyBase.Get(selection.Token.Context, relatedEntity);
                if (relatedProxy == null)
                {
                    return Json(new
                    {
                        opResult = opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_RelatedEntityNotFound, relatedId)
                    });
                }

                // Same release-cycle substitution as in MoveRelated: an unreadable version entity
                // is removed through its container's proxy.
                ReleaseCycleBehaviourBase releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
                if (releaseBehaviour != null)
                {
                    var releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(relatedEntity.Type);

                    if (releaseCycleElementType != null)
                    {
                        if (releaseCycleElementType.SupportsVariants || releaseCycleElementType.SupportsVersions)
                        {
                            if (releaseCycleElementType.IsVersionEntity(relatedEntity))
                            {
                                // We are in HelperMode. The contextElement is also in helperMode (normal-mode content is the master selection)
                                if (!propContext.CheckFilterAccessMode(relatedEntity.Type, FilterAccessMode.Read, selection.Token.User))
                                {
                                    relatedProxy = ProxyBase.Get(selection.Token.Context, releaseBehaviour.GetElementContainer(relatedEntity));
                                }
                            }
                        }
                    }
                }

                // Removal happens inside the callback, so when Remove succeeds the returned data
                // for groupKey no longer lists the element.
                return GetPropertyGridData(selection, groupKey,
                    proxy => propContext != null
                        ? propContext.Remove(selection.Token, proxy, relatedProxy)
                        : opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_RelationNotFound, relationName));
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
                return Json(new
                {
                    opResult = opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_ExceptionOfTypeOccured, ex.GetType().Name, ex.Message)
                });
            }
        }

        /// <summary>
        /// Returns the needed data for the property grid based on a facet view selection.
        /// </summary>
        /// <param name="selection">The facet view selection.</param>
        /// <param name="groupKey">A key for a specific group</param>
        /// <returns></returns>
        [HttpGet]
        [OutputCache(CacheProfile = "NoCache")]
        [EnsureRouteValue("viewDefinitionName", "Detail")]
        [Compression]
        public ActionResult PropertyGridData(FacetViewSelection selection, string groupKey)
        {
            // Read-only variant: no callback is passed, so opResult in the response is a plain
            // Success and the data is only read.
            return GetPropertyGridData(selection, groupKey);
        }

        /// <summary>
        /// Gets the structure of the property grid based on a facet view selection.
        /// </summary>
        /// <param name="selection">The facet view selection.</param>
        /// <param name="differingGroupKeys">Groups which invert the <see cref="Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.FacetViewGroup.Collapsed" /> setting (Interpreted as expanded))</param>
        /// <param name="filters">Additional filter tags.</param>
        /// <returns></returns>
        [HttpPost]
        [OutputCache(CacheProfile = "NoCache")]
        [Compression]
        public ActionResult PropertyGridStructure(FacetViewSelection selection, string[] differingGroupKeys, string[] filters)
        {
            var opResult = new OperationResult();

            // A null array is treated as no differing groups.
            var differingGroupKeysEnumerable = differingGroupKeys.CheckNull();

            if (selection == null)
            {
                return WebTypeDescriptorHelpers.SerializeToJson(opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_NoElementSelected), Role.Access);
            }
            var context = selection.Token.Context;

            // An invalid context, a missing proxy and a blank entity type all return the same
            // not-found error, serialized with the token's role.
            if (!context.IsValid)
            {
                return WebTypeDescriptorHelpers.SerializeToJson(
                    opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_TheIdWasNotSpecifiedOrTheEntityWasNotFoundInStorage),
                    selection.Token.Role);
            }
            var dataSource = selection.FacetView.DataSource;
            var proxy = dataSource.GetProxy(selection);

            if (proxy == null)
            {
                return WebTypeDescriptorHelpers.SerializeToJson(
                    opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_TheIdWasNotSpecifiedOrTheEntityWasNotFoundInStorage), selection.Token.Role);
            }

            var primaryType = proxy.PrimaryEntity.Type;
            if (string.IsNullOrWhiteSpace(primaryType))
            {
                return WebTypeDescriptorHelpers.SerializeToJson(
                    opResult.SetType(OperationResultType.Error).AppendFormat(Evvitor.Base.Resources.OpResult_TheIdWasNotSpecifiedOrTheEntityWasNotFoundInStorage), selection.Token.Role);
            }

            // Role filters apply only when a user service is registered. Then access is granted
            // when the facet type lists no role filters or the current user is in at least one
            // listed role; otherwise the result is UnAuthorized and no group data is built.
            var userService = ServiceLocator.Current.GetService<IUserService>();
            if (userService != null)
            {
                if (!(selection.Facet.Type.RoleFilters.Any(r => userService.IsCurrentUserInRole(r.Role))
                    || selection.Facet.Type.RoleFilters.IsEmpty()))
                {
                    return WebTypeDescriptorHelpers.SerializeToJson(opResult.SetType(OperationResultType.UnAuthorized), selection.Token.Role);
                }
            }

            // Only a property grid counts as detail; headers and dialogs do not, which changes the
            // empty-group rules below.
            var isDetail = selection?.FacetView.Type == FacetViewType.PropertyGrid;

            var differingGroupKeysSet = new HashSet<string>(differingGroupKeysEnumerable);

            // This token drives group lookup, item filtering by tags, emptiness checks and the
            // final serialization.
            var allFiltersToken = CreateContextTokenWithExtendedFilters(selection.Token, proxy);

            var sourceEntityType = primaryType;
            // Dialog items report a combined type in FullType. Example: primary type "Dialog" with
            // a base entity of type "Task" gives "Dialog.Task"; otherwise FullType equals
            // PrimaryType.
            if (proxy.PrimaryEntity is IItem item && item.Kind == ItemKind.DialogProxy && EntityHelper.GetBaseEntityFromDialogEntity(item, out var dialogEntity, out var link))
            {
                sourceEntityType = $"{primaryType}.{dialogEntity.Type}";
            }

            // Each group keeps only items valid for the token's filter tags, and groups left
            // without items are dropped before any further work. The query is deferred, so the
            // per-group projection and the filter below run while the result is serialized.
            var allProperties =
                dataSource.GetGroups(allFiltersToken).Select(g => new
                {
                    Group = g,
                    Items = LinqUtility.ToHashSet(Evvitor.Base.Framework.FrameworkServices.Utilities.UserUtility.GetValidByTags(g.Group.OrderedItems, allFiltersToken.Filters))
                })
                .Where(g => g.Items.IsNotEmpty())
                .Select(x =>
                {
                    var group = x.Group;
                    // Properties are narrowed to those whose group item survived tag filtering.
                    var groupProperties = group.Properties.Where(y => x.Items.Contains(y.GroupItem)).ToList();
                    // Despite the name, this holds the effective collapsed state: the configured
                    // Collapsed value, flipped for keys listed in differingGroupKeys. Example: a
                    // group configured Collapsed true whose key is listed is reported as false,
                    // that is expanded.
                    var invertCollapsed = differingGroupKeysSet.Contains(group.Group.Key) ? !group.Collapsed : group.Collapsed;
                    var isReadOnly = dataSource.IsReadOnly(selection.Token, proxy, group);

                    // Relation items count here, except connected-items contexts placed at the
                    // global shape location.
                    var relatedContexts = x.Items.Where(i => i is RelatedContextBase
                        && !(i is ConnectedItemsContext connectedItemsContext && connectedItemsContext.Location == ConnectedItemsContext.ShapeLocation.Global));
                    // All is true on an empty sequence, so a group without relation items counts
                    // as having only read-only relation contexts; the narrowing of isReadOnly
                    // below treats that case separately.
                    var hasOnlyReadonlyRelatedContexts = relatedContexts
                        .All(i => i is RelatedContextBase r && !r.IsAlwaysEditable && r.IsReadOnly(selection.Token, proxy));
                    // True when every item not listed in the group's ReadOnlyItems is a read-only
                    // relation that is not always editable. A single attribute or editable
                    // relation makes it false, and a group whose items are all listed in
                    // ReadOnlyItems gives true.
                    var hasOnlyReadonlyContexts = x.Items
                        .Where(i => !group.ReadOnlyItems.Contains(i))
                        .All(i => i is RelatedContextBase r && !r.IsAlwaysEditable && r.IsReadOnly(selection.Token, proxy));

                    // Emptiness is computed only where it can hide the group: when the group is
                    // collapsed, for Access-role detail views, or when the group is read-only in
                    // either sense. Other groups are reported as non-empty without checking their
                    // values.
                    var isEmpty = false;
                    if (invertCollapsed || (selection.Token.Role == Role.Access && isDetail) || hasOnlyReadonlyContexts || isReadOnly)
                    {
                        isEmpty = groupProperties.All(y => y.IsEmpty(proxy, allFiltersToken));
                    }

                    // The data-source read-only flag survives only if the group has no relation
                    // items, all its relation items are read-only, or the data source is a review
                    // detail source. Example: a read-only group containing one editable relation
                    // is reported as not read-only.
                    isReadOnly = isReadOnly && ((relatedContexts.IsNotEmpty() && hasOnlyReadonlyRelatedContexts)
                        || relatedContexts.IsEmpty()
                        || selection.Token.FacetView.DataSource is ReviewDetailDataSource);

                    var hasOnlyNonMethodAttributes = false;
                    // Skipped for empty groups that hold only read-only contexts, which the first
                    // filter rule removes anyway.
                    if (!isEmpty || !hasOnlyReadonlyContexts)
                    {
                        // True when every item is an Attribute the primary entity cannot hold, so
                        // groups made only of such attributes are hidden. Groups without items
                        // were already dropped, so the empty-sequence case of All does not arise
                        // here.
                        hasOnlyNonMethodAttributes = x.Items.All(i => i is Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute
                            && !proxy.PrimaryEntity.IsAttributePossible(i.Key));
                    }

                    // Marks groups with at least one attribute whose refresh mode is All.
                    var hasCollectionAttribute = x.Items
                        .Any(i => i is Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute attribute && attribute.RefreshMode == RefreshModes.All);

                    // UniqueKey joins group key and primary type with a double underscore, e.g.
                    // "General__Task", so the same group key under different entity types stays
                    // distinct.
                    return new
                    {
                        Key = group.Group.Key,
                        UniqueKey = group.Group.Key + "__" + primaryType,
                        InvertCollapsed = invertCollapsed,
                        AlwaysCollapsed = group.Group.IsAlwaysCollapsed,
                        HasEditor = selection.FacetView.Type.In(FacetViewType.Header, FacetViewType.AdvancedDialog),
                        IsEmpty = isEmpty,
                        TextKey = group.TextKey,
                        HasOnlyReadonlyContexts = hasOnlyReadonlyContexts,
                        HasCollectionAttribute = hasCollectionAttribute,
                        HasEditableItems = group.EditableItems.IsNotEmpty(),
                        HasOnlyNonMethodAttributes = hasOnlyNonMethodAttributes,
                        IsReadOnly = isReadOnly,
                        Name = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(group, context.Storage),
                        Tooltip = FrameworkServicesLocalizationUtility.GetLocalizedToolTip(group, context.Storage),
                        Description = FrameworkServicesLocalizationUtility.GetLocalizedDescription(group, context.Storage),
                    };
                })
                .Where(g =>
                {
                    // A group is hidden when it is empty and read-only in either sense, or empty
                    // in an Access-role detail view, or when it consists only of attributes the
                    // entity cannot hold; other empty groups stay visible.
                    if (g.IsEmpty && g.HasOnlyReadonlyContexts) return false; //Don't render empty groups with read only relatedContexts
                    if (g.IsEmpty && g.IsReadOnly) return false; //Don't render empty groups
                    if (g.IsEmpty && selection.Token.Role == Role.Access && isDetail) return false; //Don't render empty groups
                    if (g.HasOnlyNonMethodAttributes) return false;
                    return true;
                });

            var result = new
            {
                Id = proxy.Id,
                IsDetail = isDetail,
                PrimaryType = primaryType,
                FullType = sourceEntityType,
                Groups = allProperties
            };

            // Serialized with the extended-filter token rather than a role.
            return WebTypeDescriptorHelpers.SerializeToJson(
                opResult.SetType(OperationResultType.Success),
                result,
                allFiltersToken);
        }

        /// <summary>
        /// Returns the rendered HTML for one property-grid group. The output is cached for 24 hours
        /// (60 × 60 × 24 = 86,400 seconds) on server and client, varying by groupKey, fullType and
        /// compilationId plus the custom LoggedUserName key. A missing proxy or group yields 404.
        /// </summary>
        [HttpGet]
        [OutputCache(Duration = 60 * 60 * 24, VaryByParam = "groupKey;fullType;compilationId", VaryByCustom = "LoggedUserName", Location = OutputCacheLocation.ServerAndClient)]
        [Compression]
        public ActionResult PropertyGridView(FacetViewSelection selection, string groupKey, string fullType, string compilationId)
        {
            var proxy = selection.FacetView.DataSource.GetProxy(selection);
            if (proxy == null)
            {
                return HttpNotFound();
            }

            var allFiltersToken = CreateContextTokenWithExtendedFilters(selection.Token, proxy);
            // The group is resolved from the extended-filter token's data source; groupKey must
            // name an existing group.
            var group = allFiltersToken.FacetView.DataSource.GetGroup(groupKey);
            if (group == null)
            {
                return HttpNotFound();
            }

            // The partial view model receives the extended-filter token, the group and the proxy.
            return PartialView(new PropertyGridGroupModel(allFiltersToken, group, proxy));
        }

        /// <summary>
        /// Updates the attributeValue at the given instanceId.
        /// </summary>
        /// <param name="selection">The id of the instance to update.</param>
        /// <param name="groupKey">A key for a specific group</param>
        /// <param name="attributeTypeName">The name of the attributeType of the attributeValue.</param>
        /// <param name="newAttributeValue">The new attributeValue.</param>
        /// <param name="oldAttributeValue">The old attributeValue.</param>
        /// <param name="attributeOptions">The given attribute options when saving an decimal date attributes date part.</param>
        /// <returns>A OperationResult that indicates whether the attribute was successfully stored.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost, Compression]
        [EnsureRouteValue("viewDefinitionName", "Detail")]
        public ActionResult SaveAttributeValue(FacetViewSelection selection, string groupKey, string attributeTypeName, string newAttributeValue, string oldAttributeValue, AttributeOptions attributeOptions)
        {
            // Method-level attribute types are consulted first when attributeTypeName is resolved
            // below.
            var method = selection.Token.Context.Method;
            var forceRefreshProxy = selection.FacetView.DataSource.GetProxy(selection);
            // GetPropertyGridData receives groupKey when it is called, so this clearing is the one
            // that makes the returned data cover the whole grid for force-refresh properties.
            if (forceRefreshProxy != null && selection.FacetView.DataSource.GetProperty(CreateContextTokenWithExtendedFilters(selection.Token, forceRefreshProxy), attributeTypeName)?.ForceRefresh == true)
            {
                groupKey = null; //Force refresh will cause the property grid to reload all data
            }
            return GetPropertyGridData(selection, groupKey, p =>
            {
                var opResult = new OperationResult();

                var prop = selection.FacetView.DataSource.GetProperty(CreateContextTokenWithExtendedFilters(selection.Token, p), attributeTypeName);
                // This second clearing happens inside the callback, after GetPropertyGridData
                // already received its groupKey argument; it changes only the key passed to
                // DetermineReadOnly just below.
                if (prop?.ForceRefresh == true )
                {
                    groupKey = null; //Force refresh will cause the property grid to reload all data
                }

                // With a null groupKey the always-editable items count, so a read-only element
                // rejects the save unless this attribute's key is one of them. A null prop gives a
                // null key, which is never in the set.
                DetermineReadOnly(selection, groupKey, p, prop.YieldThis(), out var isReadOnly, out var groupIsReadonly, out var currentEditableItems);
                //Data was sent via UI, yet cannot be changed
                if (isReadOnly)
                {
                    if (!currentEditableItems.Contains(prop?.GroupItem.Key))
                    {
                        return opResult.SetType(OperationResultType.Error).AppendLine(Evvitor.Base.Resources.OpResult_ValueCannotBeChanged);
                    }
                }

                // The attribute type is searched in the method first and then among the entity's
                // dynamic attribute types. Only when both fail does the property's own getter and
                // setter handle the value.
                if (!method.TryGetAttributeType(attributeTypeName, out var attributeType)
                    && !p.PrimaryEntity.GetAllDynamicAttributeTypes().TryGetValue(attributeTypeName, out attributeType))
                {
                    if (prop != null)
                    {
                        // Without an attribute type the stale-value check compares strings: the
                        // getter's current value, formatted via interpolation with null becoming
                        // "", must equal oldAttributeValue. Example: a current value 5 and an old
                        // value "4" reject the save.
                        var oldValue = $"{prop.Getter?.Invoke(p, selection.Token)}";
                        if ((attributeType == null || attributeType.DataType != AttributeDataType.LinksValue) && oldValue != oldAttributeValue)
                        {
                            return opResult.SetType(OperationResultType.Error).AppendLine(Evvitor.Base.Resources.OpResult_ValueCannotBeChanged);
                        }

                        // The raw string goes to the setter unconverted.
                        prop.Setter?.Invoke(p, selection.Token, newAttributeValue);
                        return opResult.SetType(OperationResultType.Success);
                    }

                    return opResult.SetType(OperationResultType.Error).AppendLine(Evvitor.Base.Resources.OpResult_AttributeTypeDoesNotExist);
                }

                // Old and new strings are converted from their web UI form into the attribute
                // type's internal form with the same options, so both the comparison and the write
                // use the internal representation.
                var oldValueInInternalType = oldAttributeValue
                    .ConvertFromWebUIValue(attributeType, p, attributeOptions);
                var currentValue = p.GetAttributeValue(attributeType.Name);
                var newValueInInternalType = newAttributeValue
                    .ConvertFromWebUIValue(attributeType, p, attributeOptions);

                // Except for links, the save is rejected when the client's old value no longer
                // equals the stored one under the data type's own equality; LinksValue attributes
                // skip this check.
                if (attributeType.DataType != AttributeDataType.LinksValue &&
                    !attributeType.DataType.ValueEquals(
                        oldValueInInternalType,
                        currentValue))
                {
                    return opResult.SetType(OperationResultType.Error).AppendLine(Evvitor.Base.Resources.OpResult_ValueCannotBeChanged);
                }

                try
                {
                    // Failures while storing are logged and their message is returned as the error
                    // text instead of propagating.
                    p.SetAttributeValue(attributeTypeName, newValueInInternalType);
                }
                catch (Exception ex)
                {
                    LoggingUtility.LogException(ex);
                    return opResult.SetType(OperationResultType.Error).AppendFormat(ex.Message);
                }

                ((ProxyBase.Get(selection.Token.Context, p.PrimaryEntity)) as NotifyPropertyChangedBase)?.OnPropertyChanged(attributeTypeName);

                return opResult.SetType(OperationResultType.Success).AppendFormat(Evvitor.Base.Resources.OpResult_SaveSucceeded);
            });
        }

        /// <summary>
        /// Every GetProperty call in this controller uses a token built here, which extends the
        /// given token's filters with the type of the proxy's defining shape. When DefiningShape is
        /// null the type is null and is passed through YieldThis as is.
        /// </summary>
        private ContextToken CreateContextTokenWithExtendedFilters(ContextToken token, ProxyBase proxy)
        {
            return ContextToken.CreateContextTokenWithExtendedFilters(token, proxy, (((IEntity)proxy.DefiningShape)?.Type).YieldThis());
        }

        private static IViewContentAction CreateViewContentAction(string actionDef)
        {
            // Type.GetType returns null for an unresolvable name. Both that and a type not
            // implementing IViewContentAction raise InvalidCastException, which both action
            // endpoints catch and report.
            var actionType = Type.GetType(actionDef);
            if (actionType == null || !typeof(IViewContentAction).IsAssignableFrom(actionType))
            {
                throw new InvalidCastException($"The type '{actionDef}' is not an {nameof(IViewContentAction)}.");
            }
            // A fresh instance is created per call; Activator needs a public parameterless
            // constructor on the type.
            return (IViewContentAction)Activator.CreateInstance(actionType);
        }

        /// <summary>
        /// Resolves the kind of one grid property for a proxy, or null when the property, its item,
        /// or an attribute reference for its key is missing. Relation items ask the relation
        /// configuration, and attributes use the entity type's attribute reference.
        /// </summary>
        private KindType? GetAttributeKind(FacetViewProperty property, ProxyBase proxy)
        {
            if (property == null || property.GroupItem == null)
            {
                return null;
            }
            if (property.GroupItem is RelatedContextBase relatedContext)
            {
                return relatedContext.GetKind(proxy.Context.Method, proxy.PrimaryEntity);
            }

            if (proxy.PrimaryEntityType.AttributeTypeRefs.TryGetValue(property.GroupItem.Key, out var attributeRef))
            {
                var kind = attributeRef.Kind;
                // The entity type's kind provider may refine kinds flagged Custom. The refined
                // kind is rejected only when it carries both Collection and MechanicCollection,
                // since HasFlag with a combined value requires every bit; a kind with just one of
                // them is accepted.
                if (proxy.PrimaryEntityType.AttributeKindProvider != null && kind.HasFlag(KindType.Custom))
                {
                    var newKind = proxy.PrimaryEntityType.AttributeKindProvider.GetAttributeKind(
                        proxy.Context.Method,
                        proxy.PrimaryEntity,
                        attributeRef);
                    if (!(newKind).HasFlag(KindType.Collection | KindType.MechanicCollection))
                    {
                        kind = newKind;
                    }
                }
                return kind;
            }

            return null;
        }

        /// <summary>
        /// Maps each value key to its kind. For a dialog proxy, the base element reached through
        /// the dialog link is tried first and the dialog proxy second. The first non-null kind
        /// wins, and the keys come from the grid's value dictionary, so each occurs once.
        /// </summary>
        private IDictionary<string, KindType> GetAttributeKinds(FacetViewSelection selection, ProxyBase proxy, IEnumerable<string> keys)
        {
            var allTokensAndProxies = new List<(ProxyBase, ContextToken)>();

            if (ProxyBase.IsDialogProxy(proxy, out var item, out var link))
            {
                var baseProxy = ProxyBase.Get(proxy.Context, link);
                // Each proxy gets its own extended-filter token, because the filters depend on
                // that proxy's defining shape.
                allTokensAndProxies.Add((baseProxy, CreateContextTokenWithExtendedFilters(selection.Token, baseProxy)));
            }
            allTokensAndProxies.Add((proxy, CreateContextTokenWithExtendedFilters(selection.Token, proxy)));

            var result = new Dictionary<string, KindType>();
            foreach (var key in keys)
            {
                KindType? kind = null;
                foreach (var baseTokenAndProxy in allTokensAndProxies)
                {
                    var baseProp = selection.Token.FacetView.DataSource.GetProperty(baseTokenAndProxy.Item2, key);
                    kind = GetAttributeKind(baseProp, baseTokenAndProxy.Item1);
                    if (kind.HasValue)
                    {
                        break;
                    }
                }
                // A key without any kind is still listed, with the enum's default value.
                result.Add(key, kind.GetValueOrDefault());
            }
            return result;
        }

        /// <summary>
        /// Only global properties that force a refresh are reported, mapped from item key to
        /// refresh mode.
        /// </summary>
        private Dictionary<string, RefreshModes> GetAttributeUpdateKinds(IEnumerable<FacetViewProperty> properties)
        {
            return properties
                .Where(p => p.GroupItem != null && p.ForceRefresh && p.IsGlobal)
                .ToDictionary(k => k.GroupItem.Key, v => v.RefreshMode);
        }

        /// <summary>
        /// Central response builder for the grid. It resolves the proxy, runs the optional mutation
        /// callback, then reads properties, read-only state and values for groupKey. Running the
        /// callback before reading is what lets each mutating action return its result together
        /// with already updated data. A missing proxy short-circuits with a warning, and the
        /// callback is not run.
        /// </summary>
        private ActionResult GetPropertyGridData(FacetViewSelection selection, string groupKey, Func<ProxyBase, OperationResult> proxyAction = null)
        {
            var dataSource = selection.FacetView.DataSource;
            var proxy = selection.FacetView.DataSource.GetProxy(selection);
            if (proxy == null)
            {
                return WebTypeDescriptorHelpers.SerializeToJson(new OperationResult(OperationResultType.Warning),
                    selection.Token, selection.Token.Role);
            }

            var allFiltersToken = CreateContextTokenWithExtendedFilters(selection.Token, proxy);

            // No callback means a plain Success, and a callback returning null is also turned into
            // Success.
            var opResult = proxyAction?.Invoke(proxy) ?? new OperationResult(OperationResultType.Success);
            // The group's properties plus the global ones, combined with Union so a property
            // present in both appears once.
            var properties = dataSource.GetProperties(allFiltersToken, groupKey).Union(dataSource.GetGlobalProperties(allFiltersToken));

            // Computed after the callback, so the read-only state reflects the element after the
            // change.
            DetermineReadOnly(selection, groupKey, proxy, properties, out var isReadOnly, out var groupIsReadonly, out var currentEditableItems);

            var data = dataSource.GetValues(allFiltersToken, proxy, groupKey, false);

            // A value set holding only the "__Info" entry is treated as having no attribute
            // values. Example: {"__Info": …} becomes {}, while {"__Info": …, "Name": "x"} is kept
            // whole.
            var attributeValues = data.Count == 1 && data.Keys.All(k => k == "__Info")
                ? new Dictionary<string, object>()
                : data;

            // additionalData is true when there are no values at all, or when the group is
            // read-only and every value other than __Info is null. readOnlyContext becomes All
            // whenever the element is read-only, otherwise the proxy's own context is sent. In
            // limitedAttributes, editable properties list the attribute type's SelectableValues
            // for the entity, while read-only or disabled ones list its complete selectable values
            // for the entity type.
            var result = new
            {
                key = proxy.Id,
                opResult = opResult,
                data = attributeValues,
                allowedAttributes = GetAllowedAttributes(selection.Token, proxy, properties).ToDictionary(a => a, a => true),
                attributeKinds = GetAttributeKinds(selection, proxy, attributeValues.Keys),
                currentEditableItems = currentEditableItems.ToDictionary(k => k, _ => true),
                attributeUpdateKinds = GetAttributeUpdateKinds(properties),
                additionalData = attributeValues.IsEmpty() || (groupIsReadonly
                    && attributeValues.Where(kvp => kvp.Key != "__Info").All(kvp2 => kvp2.Value == null)),
                isReadOnly = isReadOnly,
                readOnlyContext = isReadOnly ? Evvitor.Base.Framework.Configuration.ReadOnlyContext.All : proxy.ReadOnlyContext,
                readOnlyCollectionContext = proxy.PrimaryEntity.GetReadOnlyCollectionContext(),
                limitedAttributes = properties
                    .Select(p => new { AttributeType = p.GetAttributeType(selection.Token.Context), IsReadonly = p.IsReadOnly || p.GroupItem is IEditorCanBeDisabled isDisabled && isDisabled.IsEditorDisabled })
                    .Where(x => x.AttributeType != null)
                    .Distinct()
                    .Select(x => new
                    {
                        Name = x.AttributeType.Name,
                        Values = 
                            ((!x.IsReadonly) ? x.AttributeType.SelectableValues(proxy.PrimaryEntity) : x.AttributeType.CompleteSelectableValues(proxy.PrimaryEntityType, proxy.PrimaryEntity).Values)
                            .Select(y => new
                            {
                                name = y.Name,
                                localizedDisplayName = y.GetLocalizedDisplayName(selection.Token.Context.Storage),
                                localizedDisplayNameEn = y.GetLocalizedDisplayName(selection.Token.Context.Storage, null, CultureVariant.Standard, y.GetLocalizedDisplayName(selection.Token.Context.Storage)),
                                thumbnail = y is IThumbnail ? ((IThumbnail)y).Thumbnail : null
                            })
                    })
                    .ToDictionary(x => x.Name, x => x.Values)
            };

            // Header facets are serialized with the Viewer role, all other facet types with the
            // token's role.
            return Content(
                    WebTypeDescriptorHelpers.SerializeToJson(result,
                selection.FacetView.Type != FacetViewType.Header ? selection.Token.Role : Role.Viewer, allFiltersToken),
                    "application/json");
        }

        private IEnumerable<string> GetSelectableTypesByContext(ContextToken token, RelatedContextBase context, IEnumerable<RelatedContextBaseHelpers.AvailableView> views)
        {
            // Any missing input, no views, or a relation without related filters yields an empty
            // list.
            var results = new List<string>();

            // null guards
            if (token == null)
            {
                return results;
            }
            if (context == null)
            {
                return results;
            }
            if (views == null || views.IsEmpty())
            {
                return results;
            }
            if (context.RelatedFilters.IsEmpty())
            {
                return results;
            }

            // Available types depend on view definition.
            // That means we can't generate one list for the whole 
            // property grid group. It is depending on the view. 
            foreach (var view in views)
            {
                // Views whose facet type is not in the rules are skipped.
                if (token.Context.Rules.Facets.TryGetValue(view.FacetType, out var facet))
                {
                    foreach (var elementType in facet.Type.OrderedElementTypes)
                    {
                        // We have to use a intersection with the RelatedFilters.
                        // Otherwise the the element type of the value can be a dialog
                        // item and because of that we don't show them in the dialog
                        // for connecting entities.
                        if (
                            elementType.Mappings.Select(m => m.Key)
                                .Intersect(context.RelatedFilters.Keys).IsNotEmpty()
                            && !results.Contains(elementType.Name))
                        {
                            // Each element type name is added once, in first-seen order across all
                            // views.
                            results.Add(elementType.Name);
                        }
                    }
                }
            }

            return results;
        }
    }
}
