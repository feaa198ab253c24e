/*
 * For an item, creates a new item of a configured container type, copies the item's attributes
 * onto it, links it to the item's diagrams of a configured diagram type, and connects it to the
 * item with a configured connection type. The three type names are read from the operation
 * settings in the constructor. Run resolves them through the method taken from the item's storage.
 * If any name does not resolve, or a container of that type is already connected, nothing is
 * changed and false is returned. Otherwise the result is what the final Connect call reports.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    internal class CreateVersionContainers : CustomEntityOperationBase
    {
        /// <summary>
        /// Each type name stays null when the settings object is missing or does not contain its
        /// key.
        /// </summary>
        private readonly string _connectionType;
        private readonly string _versionContainerType;
        private readonly string _versionType;

        public CreateVersionContainers(OperationSetting settings)
        {
            if (settings != null)
            {
                _versionContainerType = settings.TryGetValue("VersionContainerType", out var svalue) ? svalue.Value : null;
                _versionType = settings.TryGetValue("VersionType", out svalue) ? svalue.Value : null;
                _connectionType = settings.TryGetValue("ConnectionType", out svalue) ? svalue.Value : null;
            }
        }
        /// <summary>
        /// Erzeugt new Version container
        /// </summary>
        /// <param name="entity"></param>
        /// <returns>false, wenn keine änderung, true, wenn etwas geändert wurde.</returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // Only items are handled; any other entity returns false without change.
            if (!(entity is IItem item))
            {
                return false;
            }

            var originalStorage = item.Storage;
            // The method definition, which resolves the configured type names below, is read
            // through the application-layer context of the item's storage.
            var method = StorageUtility.GetFromApplicationLayerStorage(originalStorage,als=>als.Context.Method);
            IItemType itemTypeToCreate = method.GetItemType(_versionContainerType);
            IItemType connectionType = method.GetItemType(_connectionType);
            IDiagramType diagramType = method.GetDiagramType(_versionType);

            // An unknown VersionType is handled like an unknown container or connection type.
            if (itemTypeToCreate == null || connectionType == null || diagramType == null)
            {
                return false;
            }

            // prüfen ob diese Version noch nicht in einem VersionContainer ist bzw bereits versioniert wurde.
            if (item.GetConnectedItems(itemTypeToCreate.Name,connectionType.Name).IsNotEmpty())
            {
                // Skipping is logged only when options and its event log are both present. The
                // shape count appears in the message only.
                options?.EventLog?.LogInformation("For the item of type '{CurrentType}' with name '{CurrentName}' the creation of a version container of type '{ItemType}' and {ShapesCount} shapes with connection type '{ConnectionType}' has been skipped. There is already a version container.",
                    item.Type, item.GetDebuggingName(true), itemTypeToCreate.Name, item.GetShapes().Count(), connectionType.Name);
                return false;
            }

            // The Where is lazy, so the diagram filter is evaluated in the loop below, after the
            // container has been stored.
            IEnumerable<IDiagram> linkedDiagrams = item.GetLinkedDiagrams().Where(x=> x.Type == diagramType.Name);

            IItem versionContainer = null;
            // The container starts as a transient item of the type's default kind. It gets the
            // type name and is then stored with its dependencies before attributes are copied and
            // diagrams are linked to it.
            versionContainer = originalStorage.CreateTransientItem(itemTypeToCreate.DefaultKind);
            versionContainer.Type = itemTypeToCreate.Name;
            originalStorage.StoreWithDependencies(versionContainer);

            originalStorage.CopyAttributes(originalStorage, item, versionContainer, false, null);

            foreach (var iDiagram in linkedDiagrams)
            {
                iDiagram.AddLinkedItem(versionContainer);
            }
            // The two release-cycle maximum version values are read as int and set explicitly
            // after the general attribute copy.
            versionContainer.SetAttributeValue("application/x-attribute.release-cycle.max-major-version", item.GetAttributeValue<int>("application/x-attribute.release-cycle.max-major-version"));
            versionContainer.SetAttributeValue("application/x-attribute.release-cycle.max-minor-version", item.GetAttributeValue<int>("application/x-attribute.release-cycle.max-minor-version"));

            // The four out values are discarded, and the predicate accepts only the configured
            // connection type. Run returns whatever Connect returns.
            return item.Connect(versionContainer, out _, out _, out _, out _, (x) => x.Equals(connectionType), Direction.Both, false);
        }
    }
}
