/*
 * Builds a tree of grouping items that mirrors the folders above every item of the configured
 * type, up to a set number of levels, and hangs that tree under a root element that is found or
 * created by origin key. Each folder becomes at most one grouping item per run, kept in a map
 * keyed by the folder's primary key, so items that share a folder share its grouping item. The
 * nearest grouping item links to the item through the connection type, and higher grouping items
 * link to the one below through the root connection type.
 */
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    internal class CreateGroupingItemFromContainingFolder : CustomStorageOperationBase
    {
        private readonly string _connectionType;
        private readonly string _groupingType;
        private readonly string _itemType;
        /// <summary>
        /// Number of folder levels walked upward from each item; it defaults to 1 when the setting
        /// is absent.
        /// </summary>
        private readonly int _levels;
        /// <summary>
        /// Used both for root-to-group links and for group-to-group links between folder levels.
        /// </summary>
        private readonly string _rootConnectionType;
        private readonly string _rootElementOriginKey;
        private readonly string _rootElementType;

        public CreateGroupingItemFromContainingFolder(AmlOperationSetting settings)
        {
            _itemType = settings.TryGetValue("Type", out var setting) ? setting.Value : null;
            _groupingType = settings.TryGetValue("GroupingType", out setting) ? setting.Value : null;
            _connectionType = settings.TryGetValue("ConnectionType", out setting) ? setting.Value : null;
            _rootConnectionType = settings.TryGetValue("RootConnectionType", out setting) ? setting.Value : null;
            _rootElementOriginKey = settings.TryGetValue("RootElementOriginKey", out setting) ? setting.Value : null;
            _rootElementType = settings.TryGetValue("RootElementType", out setting) ? setting.Value : null;
            _levels = settings.TryGetValue("Levels", out setting) ? setting.ValueToInt() : 1;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Only an ApplicationLayerStorage provides the release behaviour and the system user,
            // so any other storage is logged and fails.
            var context = storage as ApplicationLayerStorage;
            if (context == null)
            {
                LoggingUtility.LogError(storage.GetEventLog(), 0, "context is not ApplicationLayerStorage!");
                return false;
            }
            var releaseBehaviour = context.Context.Behaviours.ReleaseBehaviour;
            var systemUser = context.GetSystemUser();
            var items = storage.FindEntities<IItem>(null, _itemType.YieldThis());
            // With no items of the type, the run returns false before any root element is loaded
            // or created.
            if (items.IsEmpty())
            {
                return false;
            }
            // Maps a folder's primary key to the grouping item created for it, so later items in
            // the same folder reuse it.
            var associatedItems = new Dictionary<IPrimaryKey, IItem>();
            // Grouping items already linked to the group above them.
            var linkedGroups = new HashSet<IItem>();
            Evvitor.Base.Framework.Method.IItemType _;
            IItem connection, connection2, connection3;
            // A missing root element is created with the configured origin key and type and stored
            // before any grouping item is linked to it.
            var productsItem = storage.LoadByOriginKey<IItem>(_rootElementOriginKey);
            if (productsItem == null)
            {
                productsItem = storage.CreateTransientItem(ItemKind.OBJ);
                productsItem.OriginKey = _rootElementOriginKey;
                productsItem.Type = _rootElementType;
                storage.StoreWithDependencies(productsItem);
            }
            foreach (var item in items)
            {
                // Folders are read from the version that the system user sees as Viewer; without a
                // release behaviour, or when that version is not an IItem, the item itself is
                // used, but the links below still target the original item.
                var versionItem = releaseBehaviour?.GetVersionEntity(item, Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Viewer, systemUser) as IItem;
                if (versionItem == null)
                {
                    versionItem = item;
                }
                var parentFolder = versionItem.Parent;
                if (parentFolder == null)
                {
                    continue;
                }
                var lastOne = item;
                // Example with Levels 2, item X in folder F1 inside F2: i=1 creates G1 for F1 and
                // links G1 to X; i=0 creates G2 for F2, links the root to G2 and G2 to G1. A
                // second item in F1 reuses G1 and G2 and only adds G1 to that item.
                for (var i = _levels - 1; i >= 0; i--)
                {
                    if (parentFolder == null)
                    {
                        // A chain with fewer folders than Levels stops here.
                        break;
                    }
                    IItem folderItem;
                    if (associatedItems.ContainsKey(parentFolder.PrimaryKey))
                    {
                        folderItem = associatedItems[parentFolder.PrimaryKey];
                    }
                    else
                    {
                        folderItem = storage.CreateTransientItem(ItemKind.OBJ).EnsureOriginKey();
                        folderItem.Type = _groupingType;
                        // The visible state is set first, then every folder attribute that the
                        // grouping type allows is copied.
                        folderItem.SetAttributeValue("AT_STATE_1", CultureInfo.InvariantCulture, "AVTX_SHOW");
                        foreach (var attribute in parentFolder.GetAttributes())
                        {
                            if (folderItem.IsAttributePossible(attribute.Type, attribute.Culture))
                            {
                                folderItem.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
                            }
                        }

                        // Stored before it goes into the map so that connections to it refer to a
                        // persisted item.
                        storage.StoreWithDependencies(folderItem);
                        associatedItems.Add(parentFolder.PrimaryKey, folderItem);

                        // i is 0 only at the topmost level walked; linking here, on creation only,
                        // connects the root to each top grouping item once.
                        if (i == 0)
                        {
                            productsItem.Connect(folderItem, out connection2, out connection, out connection3, out _,
                                itemType => itemType.Key.Equals(_rootConnectionType));
                        }
                    }
                    // The first pass handles the direct parent, which is linked to the item on
                    // every item, even when the grouping item is reused.
                    if (i == _levels - 1)
                    {
                        folderItem.Connect(lastOne, out connection2, out connection, out connection3, out _,
                            itemType => itemType.Key.Equals(_connectionType));
                    }
                    else if (linkedGroups.Add(lastOne))
                    {
                        // linkedGroups.Add returns false for a grouping item already linked
                        // upward, so a shared folder is connected to its parent group only once.
                        folderItem.Connect(lastOne, out connection2, out connection, out connection3, out _,
                            itemType => itemType.Key.Equals(_rootConnectionType));
                    }
                    // Moves up one level: the current grouping item becomes the child for the next
                    // pass.
                    lastOne = folderItem;
                    parentFolder = parentFolder.Parent;
                }
            }
            return items.IsNotEmpty();
        }
    }
}
