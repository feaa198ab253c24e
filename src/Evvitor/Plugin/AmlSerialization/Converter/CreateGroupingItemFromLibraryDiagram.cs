/*
 * Turns one diagram into a single new grouping item that carries the diagram's attributes, hangs
 * it under a root element that is found or created by origin key, and connects it to the element
 * container of every shape item of the configured type. The release behaviour taken from the
 * context at construction is required, because it resolves each item's container. Every run
 * creates a fresh grouping item, so running twice on the same diagram yields two.
 */
using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// Provides the operation to create a grouping item from a library diagram
    /// </summary>
    internal class CreateGroupingItemFromLibraryDiagram : CustomEntityOperationBase
    {
        /// <summary>
        /// group name for this custom operation
        /// </summary>
        public const string GROUP__CREATE_GROUPING_ITEM_FROM_LIBRARY_DIAGRAM = "Create grouping item from library diagram";
        private readonly string _connectionType;
        private readonly string _groupingType;
        private readonly string _itemType;
        /// <summary>
        /// When false, each item whose container gets connected has its Parent cleared.
        /// </summary>
        private readonly bool _keepParentOnSuccess;
        /// <summary>
        /// Resolves each item's element container; the constructor guarantees it is not null.
        /// </summary>
        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;
        private readonly string _rootConnectionType;
        private readonly string _rootElementOriginKey;
        private readonly string _rootElementType;

        /// <summary>
        /// Initializes a new instance of the <see cref="CreateGroupingItemFromLibraryDiagram"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        /// <exception cref="MissingMemberException">No release behaviour is available.</exception>
        public CreateGroupingItemFromLibraryDiagram(IContext context, AmlOperationSetting settings)
        {
            // With null settings every string stays null and the flag stays false, but the release
            // behaviour check still runs.
            if (settings != null)
            {
                _itemType = settings.TryGetValue("Type", out var setting) ? setting.Value : null;
                _groupingType = settings.TryGetValue("GroupingType", out setting) ? setting.Value : null;
                _connectionType = settings.TryGetValue("ConnectionType", out setting) ? setting.Value : null;
                _rootConnectionType = settings.TryGetValue("RootConnectionType", out setting) ? setting.Value : null;
                _rootElementOriginKey = settings.TryGetValue("RootElementOriginKey", out setting) ? setting.Value : null;
                _rootElementType = settings.TryGetValue("RootElementType", out setting) ? setting.Value : null;
                _keepParentOnSuccess = SettingHelper.GetValueBool(settings, "KeepParentOnSuccess");
            }
            _releaseBehaviour = context.Behaviours.ReleaseBehaviour;
            if (_releaseBehaviour == null)
            {
                throw new MissingMemberException("Create grouping item from library diagram. Unable to determine essential release behavior!");
            }
        }

        /// <summary>
        /// Runs the specified entity.
        /// </summary>
        /// <param name="entity">The entity. Might be a diagram.</param>
        /// <param name="options">The options.</param>
        /// <returns><c>true</c> if the diagram holds items of the configured type, false otherwise. </returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var diagram = entity as IDiagram;
            if (diagram == null)
            {
                // Logged to the system event log because no storage is known for a non-diagram
                // entity.
                LoggingUtility.LogError(Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog, 0, "entity is not an IDiagram!");
                return false;
            }
            // Creating, loading and storing items below need the entity's storage to be an
            // ApplicationLayerStorage.
            if (!(entity.Storage is ApplicationLayerStorage context))
            {
                LoggingUtility.LogError(Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog, 0, "entity is not part of an ApplicationLayerStorage!");
                return false;
            }
            // Distinct keeps one entry per item even when it appears in several shapes; the query
            // is lazy and is evaluated again by IsEmpty, by the loop and by the final check.
            var items = diagram.GetShapes().Select(s => s.Item).Distinct().Where(i => i.Type == _itemType);
            if (items.IsEmpty())
            {
                // With no matching items, nothing is created, not even the root element.
                return false;
            }
            // A missing root element is created with the configured origin key and type and stored
            // before the grouping item is linked to it.
            var productsItem = context.LoadByOriginKey<IItem>(_rootElementOriginKey);
            if (productsItem==null)
            {
                productsItem = context.CreateTransientItem(ItemKind.OBJ);
                productsItem.OriginKey= _rootElementOriginKey;
                productsItem.Type = _rootElementType;
                context.StoreWithDependencies(productsItem);
            }
            // The visible state is set first, then every diagram attribute that the grouping type
            // allows is copied.
            var containerItem = context.CreateTransientItem(ItemKind.OBJ).EnsureOriginKey();
            containerItem.Type = _groupingType;
            containerItem.SetAttributeValue("AT_STATE_1", CultureInfo.InvariantCulture, "AVTX_SHOW");
            foreach (var attribute in diagram.GetAttributes())
            {
                if (containerItem.IsAttributePossible(attribute.Type, attribute.Culture))
                {
                    containerItem.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
                }
            }
            // Stored before it is connected, so the link from the root refers to a persisted item.
            context.StoreWithDependencies(containerItem);
            // The grouping item is linked to the root even if no item later yields a container.
            productsItem.Connect(containerItem, out var connection3, out var connection2, out var connection,out _, itemType => itemType.Key.Equals(_rootConnectionType));

            foreach (var item in items)
            {
                // Items without a container are skipped and keep their parent.
                var container = _releaseBehaviour.GetElementContainer(item);
                if (container == null)
                {
                    continue;
                }
                containerItem.Connect(container, out connection3, out connection2, out connection, out _, itemType => itemType.Key.Equals(_connectionType));
                if (!_keepParentOnSuccess)
                {
                    // Clears the item's Parent only after its container has been connected.
                    item.Parent = null;
                }
            }
            // Re-evaluates the query, so the result reports whether matching items exist, not
            // whether any container was connected.
            return items.IsNotEmpty();
        }
    }
}
