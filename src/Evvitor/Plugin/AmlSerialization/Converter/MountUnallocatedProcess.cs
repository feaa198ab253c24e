/*
 * Links a diagram to a superordinate element by storing a new connection item. The source is an
 * item linked to an anchor diagram, and the target is an item linked to the diagram being mounted.
 * Run checks the three required type settings and passes each diagram to HandleDiagram.
 * HandleDiagram builds (item, diagram) candidate pairs from the diagram's linked items and those
 * items' shapes, and aborts if any pair is excluded by diagram type or is already connected.
 * Otherwise it chooses a preferred pair, resolves its anchor item and stores the connection.
 * Linked items of the two version-container types are first resolved to their last version through
 * the release behaviour, which the constructor requires.
 */
namespace Evvitor.Plugin.AmlSerialization.Converter
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
    using Evvitor.Base.Framework.FrameworkServices.Services;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Storage;

    public class MountUnallocatedProcess : CustomEntityOperationBase
    {
        /// <summary>
        /// Report-log group shared by the success entry and the not-found warning written by
        /// HandleDiagram.
        /// </summary>
        public const string GROUP__MOUNT_UNALLOCATED_PROCESS = "Mount unallocated processes to the best matching super-ordinated structure element";
        /// <summary>
        /// Named placeholders, filled in the order name, type, origin key by the event-log calls in
        /// the two finder methods' catch blocks.
        /// </summary>
        private const string MESSAGE__DIAGRAM_TO_MOUNT = "Diagram to mount '{Name}' of type '{Type}' with OriginKey '{OriginKey}'.";
        /// <summary>
        /// Positional format: {0} is the anchor item type, {1} the diagram name and {2} the diagram
        /// type.
        /// </summary>
        private const string MESSAGE__NO_SUPER_ORDINATED_ITEM_FOUND = "No super-ordinated item of type '{0}', that can be mount to, found for diagram '{1}' of type '{2}'.";

        private const string MESSAGE__SUCCESS_MOUNTING_UNALLOCATED_DIAGRAM_TO_SUPER_ORDINATED_DIAGRAM =
            "Success mounting unallocated diagram '{0}' of type '{1}' to super-ordinated diagram '{2}'.";

        private const string MESSAGE__SUPER_ORDINATED_ITEM = "Super-ordinated item '{Item}' of type '{Type}' with OriginKey '{OriginKey}'.";
        /// <summary>
        /// Captured once at construction and passed to every GetLastVersionEntity call.
        /// </summary>
        private readonly IUser _currentUser;
        private readonly ContextToken _evaluateContextToken;
        private readonly ContextToken _moveContextToken;
        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;

        public MountUnallocatedProcess(Evvitor.Base.Framework.Services.ContextService.IContext context,
            AmlOperationSetting operationSetting)
        {
            KeyValueSetting keyValueSetting;
            // Each setting is optional. A missing Id falls back to "NOT_SET", and the three type
            // names fall back to null, which Run then rejects before doing any work.
            Id = operationSetting.TryGetValue("Id", out keyValueSetting) ? keyValueSetting.GetValue<string>() : "NOT_SET";
            DiagramToMountLinkedItemType =
                operationSetting.TryGetValue("DiagramToMountLinkedItemType", out keyValueSetting) ? keyValueSetting.GetValue<string>() : null;
            AnchorDiagramLinkedItemType =
                operationSetting.TryGetValue("AnchorDiagramLinkedItemType", out keyValueSetting) ? keyValueSetting.GetValue<string>() : null;
            ConnectionType = operationSetting.TryGetValue("ConnectionType", out keyValueSetting) ? keyValueSetting.GetValue<string>() : null;
            // The plural setting is split into a set, and the singular setting below adds one more
            // entry, so both can be given together.
            AcceptLinkedItemShapeInDiagramTypes =
                operationSetting.TryGetValue("AcceptLinkedItemShapeInDiagramTypes", out keyValueSetting) ? keyValueSetting.SplitValueToHashSet() : new HashSet<string>();
            if (operationSetting.TryGetValue("AcceptLinkedItemShapeInDiagramType", out keyValueSetting))
            {
                AcceptLinkedItemShapeInDiagramTypes.Add(keyValueSetting.GetValue<string>());
            }

            var userService = ServiceLocator.Current.GetService<IUserService>();
            _currentUser = userService.CurrentUserEntity;
            // Both tokens use the "Processes" facet and the same role and user; they differ only
            // in the facet view.
            _evaluateContextToken = new ContextToken(context, Role.Analyzer, _currentUser, context.Facets["Processes"],
                context.Facets["Processes"].Type.FacetViews["Treelist"]);
            _moveContextToken = new ContextToken(context, Role.Analyzer, _currentUser, context.Facets["Processes"],
                context.Facets["Processes"].Type.FacetViews["UnassignedTree"]);
            _releaseBehaviour = context.Behaviours.ReleaseBehaviour;
            // Because construction fails here without a release behaviour, every instance holds a
            // non-null one.
            if (_releaseBehaviour == null)
            {
                throw new MissingMemberException(
                    "Mount unallocated processes to the best matching super-ordinated structure element. Unable to determine essential release behavior!");
            }
        }

        /// <summary>
        /// When non-empty, a candidate pair whose diagram type is in this set makes HandleDiagram
        /// return false without mounting anything.
        /// </summary>
        public HashSet<string> AcceptLinkedItemShapeInDiagramTypes { get; set; }

        /// <summary>
        /// Type of the item looked up on the pair's diagram; it becomes the connection's source.
        /// </summary>
        public string AnchorDiagramLinkedItemType { get; set; }

        /// <summary>
        /// Assigned to the new connection item and also used to filter connections in
        /// IsAlreadyConnected.
        /// </summary>
        public string ConnectionType { get; set; }

        /// <summary>
        /// Type of the linked item that becomes the connection's target; it is also the
        /// connected-item filter in IsAlreadyConnected.
        /// </summary>
        public string DiagramToMountLinkedItemType { get; set; }

        /// <summary>
        /// Builds a backslash-separated folder chain for reports, with the topmost folder written
        /// as "Root". Example: a diagram in folder B, under A, under a parentless R starts as "B",
        /// becomes "A\B", then "Root\A\B". A blank folder name is shown as "[missing]".
        /// </summary>
        public static string Path(IEntity entity)
        {
            // A folder is used as is, while a diagram or item contributes its parent. Any other
            // entity, or a null parent, yields "[missing]".
            var folder = entity as IFolder ?? (entity as IDiagram)?.Parent ?? (entity as IItem)?.Parent;
            if (folder == null)
            {
                return "[missing]";
            }

            var ts = folder.TryGetDebuggingName();
            var p = string.IsNullOrWhiteSpace(ts) ? "[missing]" : ts;
            // A folder with no parent becomes "Root" whatever its name, so an entity directly in
            // the top folder gives just "Root".
            var result = folder.Parent == null ? "Root" : p;
            while (folder.Parent != null)
            {
                folder = folder.Parent;
                ts = folder.TryGetDebuggingName();
                p = string.IsNullOrWhiteSpace(ts) ? "[missing]" : ts;
                result = (folder.Parent == null ? "Root" : p) + "\\" + result;
            }

            return result;
        }

        /// <summary>
        /// Returns false and logs an error when any of the three type settings is blank. Entities
        /// that are not diagrams return false silently.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var storage = entity.Storage;
            if (string.IsNullOrWhiteSpace(DiagramToMountLinkedItemType) ||
                string.IsNullOrWhiteSpace(AnchorDiagramLinkedItemType) ||
                string.IsNullOrWhiteSpace(ConnectionType))
            {
                LoggingUtility.LogError(storage.GetEventLog(null), 0, "Mount unallocated processes to the best matching super-ordinated structure element: Parameter incomplete.");
                return false;
            }

            // The pattern match and && mean HandleDiagram only runs for diagrams, and its result
            // becomes the operation's result.
            return entity is IDiagram diagramToMount && HandleDiagram(storage, diagramToMount, options);
        }

        /// <summary>
        /// For each linked item, one candidate item is determined, and each of its shapes on a
        /// non-association diagram adds a pair. An item with shapes on three such diagrams
        /// therefore yields three pairs. The same item reached through two linked items is added
        /// twice.
        /// </summary>
        private List<Tuple<IItem, IDiagram>> FindItemToMountAndAnchorDiagramCandidatePairs(IDiagram diagramToMount,
            ConverterOptions options)
        {
            var itemToMountAndAnchorDiagramCandidatePairs = new List<Tuple<IItem, IDiagram>>();
            var linkedItems = diagramToMount.GetLinkedItems();
            foreach (var linkedItem in linkedItems)
            {
                IItem itemToMountCandidate = null;

                // Version containers are resolved to their last version. An item result is used
                // directly; a diagram result is scanned for its first linked item of
                // DiagramToMountLinkedItemType.
                if (linkedItem.Type == "OTX_VERSION_CONTAINER" || linkedItem.Type == "OTX_MAIN_VERSION_CONTAINER")
                {
                    if (_releaseBehaviour != null)
                    {
                        try
                        {
                            var versionedItem = _releaseBehaviour.GetLastVersionEntity(linkedItem, Role.Analyzer, _currentUser);
                            if (versionedItem is IItem item)
                            {
                                itemToMountCandidate = item;
                            }
                            else if (versionedItem is IDiagram)
                            {
                                foreach (var newLinkedItem in (versionedItem as IDiagram).GetLinkedItems())
                                {
                                    if (newLinkedItem.Type == this.DiagramToMountLinkedItemType)
                                    {
                                        itemToMountCandidate = newLinkedItem;
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            // Logs the exception, the diagram and all its linked items for
                            // context, then rethrows, so a version lookup failure aborts the whole
                            // Run.
                            options?.EventLog?.LogException(exception);
                            options?.EventLog?.LogInformation(0, "   * " + MESSAGE__DIAGRAM_TO_MOUNT, diagramToMount.TryGetDebuggingName(), diagramToMount.Type, diagramToMount.OriginKey);
                            foreach (var item in linkedItems)
                            {
                                options?.EventLog?.LogInformation(0, "   - " + MESSAGE__SUPER_ORDINATED_ITEM, item.TryGetDebuggingName(), item.Type, item.OriginKey);
                            }

                            throw;
                        }
                    }
                }
                else if (linkedItem.Type == this.DiagramToMountLinkedItemType)
                {
                    itemToMountCandidate = linkedItem;
                }

                if (itemToMountCandidate == null)
                {
                    continue;
                }

                // EDGE CASE: We found sth. but not what we are looking for
                if (itemToMountCandidate.Type == DiagramToMountLinkedItemType)
                {
                    foreach (var shape in itemToMountCandidate.GetShapes())
                    {
                        // Shapes without a diagram, or on association diagrams, never become
                        // anchor diagram candidates.
                        if (shape.Diagram == null || shape.Diagram.IsAssociationDiagram())
                        {
                            continue;
                        }

                        itemToMountAndAnchorDiagramCandidatePairs.Add(
                            new Tuple<IItem, IDiagram>(itemToMountCandidate, shape.Diagram));
                    }
                }
            }

            return itemToMountAndAnchorDiagramCandidatePairs;
        }

        /// <summary>
        /// Searches the linked items of the pair's diagram (Item2), not the diagram passed to Run,
        /// for the first one whose resolved type equals AnchorDiagramLinkedItemType. Returns null
        /// for a null pair, a null diagram or no match.
        /// </summary>
        private IItem FindMatchingAnchorDiagramLinkedItem(Tuple<IItem, IDiagram> itemToLinkAndSuperordinatedDiagram,
            ConverterOptions options)
        {
            IItem anchorDiagramLinkedItem = null;
            if (itemToLinkAndSuperordinatedDiagram != null && itemToLinkAndSuperordinatedDiagram.Item2 != null)
            {
                // Despite its name, this local holds the pair's diagram, where the candidate item
                // has a shape.
                var diagramToMount = itemToLinkAndSuperordinatedDiagram.Item2;
                var linkedItems = diagramToMount.GetLinkedItems();
                foreach (var linkedItem in linkedItems)
                {
                    // Reset per linked item so a value from an earlier iteration cannot carry
                    // over.
                    anchorDiagramLinkedItem = null;

                    if (linkedItem.Type == "OTX_VERSION_CONTAINER" || linkedItem.Type == "OTX_MAIN_VERSION_CONTAINER")
                    {
                        if (_releaseBehaviour != null)
                        {
                            try
                            {
                                var releasedVersion =
                                    _releaseBehaviour.GetLastVersionEntity(linkedItem, Role.Analyzer, _currentUser);
                                if (releasedVersion is IItem item)
                                {
                                    anchorDiagramLinkedItem = item;
                                }
                                else if (releasedVersion is IDiagram)
                                {
                                    foreach (var unversionedItem in (releasedVersion as IDiagram).GetLinkedItems())
                                    {
                                        if (unversionedItem.Type == this.AnchorDiagramLinkedItemType)
                                        {
                                            anchorDiagramLinkedItem = unversionedItem;
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                options?.EventLog?.LogException(exception);
                                options?.EventLog?.LogInformation(0, "   * " + MESSAGE__DIAGRAM_TO_MOUNT, diagramToMount.TryGetDebuggingName(), diagramToMount.Type, diagramToMount.OriginKey);
                                foreach (var item in linkedItems)
                                {
                                    options?.EventLog?.LogInformation(0, "   - " + MESSAGE__SUPER_ORDINATED_ITEM, item.TryGetDebuggingName(), item.Type, item.OriginKey);
                                }

                                throw;
                            }
                        }
                    }
                    else if (linkedItem.Type == this.AnchorDiagramLinkedItemType)
                    {
                        anchorDiagramLinkedItem = linkedItem;
                    }

                    // Only a type match ends the search. A version resolution that yields an item
                    // of another type is dropped below, and the loop goes on.
                    if (anchorDiagramLinkedItem != null &&
                        anchorDiagramLinkedItem.Type == this.AnchorDiagramLinkedItemType)
                    {
                        break;
                    }

                    // Clearing here guarantees null is returned when the loop ends without a
                    // match.
                    anchorDiagramLinkedItem = null;
                }
            }

            return anchorDiagramLinkedItem;
        }

        /// <summary>
        /// Returns null for no pairs. For "OTX_SUB_PROCESS", the first pair whose diagram shows the
        /// pair's own item (by primary key) as an "STX_SUB_PROCESS" shape wins, then one showing it
        /// as "ST_FUNC". Example: pairs (P, D1) and (P, D2), where D1 has only an ST_FUNC shape of
        /// P and D2 an STX_SUB_PROCESS shape of P, picks D2.
        /// </summary>
        private Tuple<IItem, IDiagram> FindPreferredItemToMountAndAnchorDiagramCandidatePair(
            IEnumerable<Tuple<IItem, IDiagram>> itemToMountAndAnchorDiagramCandidatePairs)
        {
            if (itemToMountAndAnchorDiagramCandidatePairs.IsEmpty())
            {
                return null;
            }

            if (itemToMountAndAnchorDiagramCandidatePairs.One())
            {
                var _ = itemToMountAndAnchorDiagramCandidatePairs.First();
            }

            if (this.DiagramToMountLinkedItemType == "OTX_SUB_PROCESS")
            {
                var choice = itemToMountAndAnchorDiagramCandidatePairs.FirstOrDefault(candidate => candidate.Item2
                    .GetShapes("STX_SUB_PROCESS")
                    .Any(s => s.Item.PrimaryKey.Equals(candidate.Item1.PrimaryKey)));
                if (choice != null)
                {
                    return choice;
                }

                choice = itemToMountAndAnchorDiagramCandidatePairs.FirstOrDefault(candidate => candidate.Item2
                    .GetShapes("ST_FUNC")
                    .Any(s => s.Item.PrimaryKey.Equals(candidate.Item1.PrimaryKey)));
                if (choice != null)
                {
                    return choice;
                }
            }

            // For other types, or when neither shape type matches, list order decides, which
            // follows linked-item order and then shape order.
            return itemToMountAndAnchorDiagramCandidatePairs.First();
        }

        /// <summary>
        /// Every pair is checked before any is chosen, so a single excluded or already-connected
        /// pair stops the mount with false and no report entry. With no pairs, the preferred pair
        /// is null, the anchor lookup returns null, and the warning path is taken.
        /// </summary>
        private bool HandleDiagram(IStorage storage, IDiagram diagramToMount, ConverterOptions options)
        {
            var itemToMountAndAnchorDiagramCandidatePairs =
                FindItemToMountAndAnchorDiagramCandidatePairs(diagramToMount, options);

            foreach (var itemToMountAndAnchorDiagramCandidatePair in itemToMountAndAnchorDiagramCandidatePairs)
            {
                // An empty set disables this exclusion entirely.
                if (AcceptLinkedItemShapeInDiagramTypes.Count > 0 && AcceptLinkedItemShapeInDiagramTypes.Contains(
                        itemToMountAndAnchorDiagramCandidatePair.Item2.Type))
                {
                    return false;
                }
                

                var anchorDiagramLinkedItem =
                    FindMatchingAnchorDiagramLinkedItem(itemToMountAndAnchorDiagramCandidatePair, options);
                // A pair without an anchor item is skipped here and does not block mounting.
                if (anchorDiagramLinkedItem != null &&
                    IsAlreadyConnected(anchorDiagramLinkedItem, itemToMountAndAnchorDiagramCandidatePair.Item1))
                {
                    return false;
                }
            }

            // The anchor item is looked up again for the chosen pair, because the loop above keeps
            // no results.
            var preferredItemToMountAndAnchorDiagramCandidatePair =
                FindPreferredItemToMountAndAnchorDiagramCandidatePair(itemToMountAndAnchorDiagramCandidatePairs);
            var preferredAnchorDiagramLinkedItem = FindMatchingAnchorDiagramLinkedItem(
                preferredItemToMountAndAnchorDiagramCandidatePair, options);
            // A stored connection needs both ends; otherwise the not-found warning below is
            // reported.
            if (preferredAnchorDiagramLinkedItem != null && preferredItemToMountAndAnchorDiagramCandidatePair.Item1 != null)
            {
                // The connection runs from the anchor item to the item being mounted. This is the
                // direction IsAlreadyConnected inspects from the anchor side on later runs.
                var newTransientItem = storage.CreateTransientItem(ItemKind.CXN);
                newTransientItem.Type = ConnectionType;
                newTransientItem.AddSourceItem(preferredAnchorDiagramLinkedItem);
                newTransientItem.AddTargetItem(preferredItemToMountAndAnchorDiagramCandidatePair.Item1 );
                storage.StoreWithDependencies(newTransientItem);
                // The third message argument is the chosen pair's diagram, where the mounted
                // item's shape sits. "Kind" is always reported as "[missing]".
                options?.ReportLog?.Log(ReportLogType.Information,
                    GROUP__MOUNT_UNALLOCATED_PROCESS,
                    string.Format(
                        MESSAGE__SUCCESS_MOUNTING_UNALLOCATED_DIAGRAM_TO_SUPER_ORDINATED_DIAGRAM,
                        diagramToMount.TryGetDebuggingName(), diagramToMount.Type,
                        preferredItemToMountAndAnchorDiagramCandidatePair.Item2.TryGetDebuggingName()),
                    new ReportLogMessageProperty("Classification", "MountUnallocatedProcess"),
                    new ReportLogMessageProperty("RunTimeType", diagramToMount.GetEntityTypeDebuggingName()), new ReportLogMessageProperty("EntityType", diagramToMount.Type), new ReportLogMessageProperty("Kind", "[missing]"), new ReportLogMessageProperty("OriginKey", diagramToMount.OriginKey),
                    new ReportLogMessageProperty("OriginApp", diagramToMount.OriginApp),
                    new ReportLogMessageProperty("Name", diagramToMount.TryGetDebuggingName()),
                    new ReportLogMessageProperty("Diagram path", Path(diagramToMount)));

                // publish a damage record if super ordinated linked item is missing, severity should be error
                var proveSuperordinatedItem = diagramToMount.GetLinkedObjectItem();
                // The connection is already stored, so a missing linked object item only produces
                // an error event and the method still returns true.
                if (proveSuperordinatedItem == null)
                {
                    options?.EventLog?.LogEvent(null, TraceEventType.Error, 0,
                        "{0} '{1}' --- for diagram '{2}' with origin key '{3}' and origin app '{4}' --- Converter implementation: '{5}'",
                        "Damage of super ordinated linked item/data corruption in converter step",
                        nameof(MountUnallocatedProcess), diagramToMount.TryGetDebuggingName(),
                        diagramToMount.OriginKey, diagramToMount.OriginApp,
                        "apply consolidation");
                }
                return true;
            }

            // Reached when no pair exists or the chosen pair's diagram has no linked item of the
            // anchor type.
            options?.ReportLog?.Log(ReportLogType.Warning, GROUP__MOUNT_UNALLOCATED_PROCESS,
                string.Format(MESSAGE__NO_SUPER_ORDINATED_ITEM_FOUND, AnchorDiagramLinkedItemType,
                    diagramToMount.TryGetDebuggingName(), diagramToMount.Type),
                new ReportLogMessageProperty("Classification", "NoSuperordinatedItemFound"),
                new ReportLogMessageProperty("RunTimeType", diagramToMount.GetEntityTypeDebuggingName()),
                new ReportLogMessageProperty("EntityType", diagramToMount.Type), new ReportLogMessageProperty("Kind", "[missing]"),
                new ReportLogMessageProperty("OriginKey",
                    diagramToMount.OriginKey),
                new ReportLogMessageProperty("OriginApp",
                    diagramToMount.OriginApp),
                new ReportLogMessageProperty("Name",
                    diagramToMount.TryGetDebuggingName()),
                new ReportLogMessageProperty("Diagram path",
                    Path(diagramToMount)));
            return false;
        }

        /// <summary>
        /// Compares primary keys as key strings instead of by object identity. Only the anchor's
        /// connected items of DiagramToMountLinkedItemType over ConnectionType are considered, so
        /// connections of other types do not count.
        /// </summary>
        private bool IsAlreadyConnected(IItem anchorDiagramLinkedItem, IItem diagramToMountLinkedItem)
        {
            foreach (var connectedItem in anchorDiagramLinkedItem.GetConnectedItems(DiagramToMountLinkedItemType,
                         ConnectionType))
            {
                if (connectedItem.PrimaryKey.ToKeyString().Equals(diagramToMountLinkedItem.PrimaryKey.ToKeyString()))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
