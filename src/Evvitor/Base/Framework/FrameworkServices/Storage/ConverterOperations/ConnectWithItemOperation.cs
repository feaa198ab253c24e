/*
 * Links the entity being converted, when it is an item, to a source item found by its origin key,
 * and can create that source item and a linked diagram when the key finds nothing. The constructor
 * reads every key and type from the operation settings once. Run loads or creates the source, then
 * connects it to the item through the item type whose name equals ConnectionType. It may stamp the
 * resulting link item with an origin key, and may then record a parent/child hierarchy entry.
 * TryCreateItemNew and UpdateHierarchyIfNecessary are only reached from Run, and the hierarchy
 * step runs only after a successful connection.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	public class ConnectWithItemOperation : CustomEntityOperationBase
	{
		private readonly string _connectionKey;

		private readonly string _connectionType;

		private readonly bool _createIfNotExisting;

		private readonly string _diagramKey;

		private readonly string _diagramType;

		private readonly string _itemKey;

		private readonly string _itemType;

		private readonly bool _skipUpdateHierarchy;

		public ConnectWithItemOperation(OperationSetting settings)
		{
			if (settings == null)
			{
				throw new ArgumentNullException(nameof(settings));
			}
			// Missing optional settings become empty strings, so the later IsNullOrWhiteSpace
			// checks treat an absent setting and a blank one alike.
			_itemKey = settings.TryGetValue("ItemKey", out KeyValueSetting val) ? (val).Value : string.Empty;
			_diagramKey = settings.TryGetValue("DiagramKey", out val) ? (val).Value : string.Empty;
			_itemType = settings.TryGetValue("ItemType", out val) ? (val).Value : string.Empty;
			_diagramType = settings.TryGetValue("DiagramType", out val) ? (val).Value : string.Empty;
			// ConnectionType is the only required setting; without it no operation can be built.
			if (!settings.TryGetValue("ConnectionType", out val))
			{
				throw new InvalidOperationException("Converter ConnectWithItemOperation needs at least the Setting for ConnectionType");
			}
			_connectionType = (val).Value;
			_connectionKey = (settings.TryGetValue("ConnectionKey", out val) ? (val).Value : string.Empty);
			// Default to true
			_createIfNotExisting = !settings.TryGetValue("CreateIfNotExisting", out val) || !bool.TryParse((val).Value, out bool createIfNotExisting) || createIfNotExisting;
			// SkipUpdateHierarchy defaults to false when absent, so the hierarchy step runs unless
			// it is switched off.
			_skipUpdateHierarchy = settings.TryGetValue("SkipUpdateHierarchy", out val) && (val).ValueToBool();
		}

		public override bool Run(IEntity entity, ConverterOptions options)
		{
			// Entities that are not items are left alone, and false reports that nothing was done.
			IItem item = entity as IItem;
			if (item == null)
			{
				return false;
			}
			IStorage storage = item.Storage;
			// The context is read up front because the hierarchy step needs its rules and
			// behaviours.
			IContext context = storage.GetFromApplicationLayerStorage((ApplicationLayerStorage als) => als.Context);
			IItem sourceItem = storage.LoadByOriginKey<IItem>(_itemKey);
			// Creation is tried only when the lookup found nothing; if creation fails because no
			// ItemType is set, the null check below ends the run with false.
			if (_createIfNotExisting && sourceItem == null && TryCreateItemNew(storage, options, out IItem createdItem))
			{
				sourceItem = createdItem;
			}
			if (sourceItem == null)
			{
				return false;
			}
			// The predicate limits the connection to the item type named by ConnectionType, and
			// the link item is the only out value kept.
			bool connected = sourceItem.Connect(item, out _, out _, out IItem linkItem, out _, (IItemType x) => (x.Name == _connectionType), Direction.Both, false);
			// The link item gets the configured key whenever the call returned one, even if
			// connected is false.
			if (linkItem != null && !string.IsNullOrEmpty(_connectionKey))
			{
				linkItem.OriginKey = _connectionKey;
			}
			if (connected && !_skipUpdateHierarchy)
			{
				UpdateHierarchyIfNecessary(item, storage, context, sourceItem);
			}
			return connected;
		}

		private bool TryCreateItemNew(IStorage storage, ConverterOptions options, out IItem item)
		{
			if (string.IsNullOrWhiteSpace(_itemType))
			{
				options?.EventLog?.LogWarning(0, "In converter {Converter}, the entity with the origin key {OriginKey} could not be found and no Type has been supplied to create it.", nameof(ConnectWithItemOperation), _itemKey);
				item = null;
				return false;
			}
			IMethod method = storage.GetFromApplicationLayerStorage((ApplicationLayerStorage als) => als.Context.Method);
			// If the method or the item type is unknown, the kind falls back to default(ItemKind).
			ItemKind defaultKind = (method?.GetItemType(_itemType)?.DefaultKind).GetValueOrDefault();
			IItem newItem = storage.CreateTransientItem(defaultKind);
			newItem.OriginApp = nameof(ConnectWithItemOperation);
			if (!string.IsNullOrWhiteSpace(_itemKey))
			{
				newItem.OriginKey = _itemKey;
			}
			newItem.Type = _itemType;
			// The new item is stored before the diagram is resolved, so it stays in storage even
			// when no diagram gets linked.
			storage.StoreWithDependencies(newItem);
			// An existing diagram is reused; a new one is created only when none is found and
			// DiagramType is set, so an unknown DiagramKey with an empty DiagramType links no
			// diagram.
			IDiagram diagram = storage.LoadByOriginKey<IDiagram>(_diagramKey);
			if (diagram == null && !string.IsNullOrWhiteSpace(_diagramType))
			{
				diagram = storage.CreateTransientDiagram();
				diagram.OriginApp = nameof(ConnectWithItemOperation);
				if (!string.IsNullOrWhiteSpace(_diagramKey))
				{
					diagram.OriginKey = _diagramKey;
				}
				diagram.Type = _diagramType;
				storage.StoreWithDependencies(diagram);
			}
			if (diagram != null)
			{
				newItem.AddLinkedDiagram(diagram);
			}
			item = newItem;
			return true;
		}

		private void UpdateHierarchyIfNecessary(IItem item, IStorage storage, IContext context, IItem newSourceItem)
		{
			// Both items must resolve to the same hierarchical facet, compared by name, or nothing
			// is updated.
			FacetType facetType = context.Rules.DetermineFacet(item)?.Type;
			FacetType sourceFacetType = context.Rules.DetermineFacet(newSourceItem)?.Type;
			if (facetType == null || !facetType.IsHierarchical || facetType.Name != sourceFacetType?.Name)
			{
				return;
			}
			// Both item types must also be element types of that facet.
			if (!facetType.ElementTypesByTypeString.TryGetValue(item.Type, out ElementType _) || !facetType.ElementTypesByTypeString.TryGetValue(newSourceItem.Type, out ElementType _))
			{
				return;
			}
			// Looks for any relation whose primary mapping entity type equals ConnectionType, with
			// the source as parent and the item as child. Container mappings compare against the
			// container type of the release-cycle element type. For example, with
			// ItemToContainerConnection the parent primary type must equal the source's type, and
			// the child primary type's element container type must equal the item's type.
			bool isHierarchical = facetType.OrderedHierarchicalElementRelationTypes.Any((HierarchicalElementRelationType x) =>
			{
				if (x.PrimaryMapping.EntityTypeString != _connectionType)
				{
					return false;
				}
				bool isParent;
				bool isChild;
				switch (x.PrimaryMapping.Type)
				{
					case RelationMappingType.Item:
						isParent = x.ParentPrimaryType == newSourceItem.Type;
						isChild = x.ChildPrimaryType == item.Type;
						break;
					case RelationMappingType.ItemToContainerConnection:
						isParent = x.ParentPrimaryType == newSourceItem.Type;
						isChild = context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(x.ChildPrimaryType).ElementContainerType == item.Type;
						break;
					case RelationMappingType.ContainerToItemConnection:
						isParent = context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(x.ParentPrimaryType).ElementContainerType == newSourceItem.Type;
						isChild = x.ChildPrimaryType == item.Type;
						break;
					case RelationMappingType.ContainerToContainerConnection:
						isParent = context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(x.ParentPrimaryType).ElementContainerType == newSourceItem.Type;
						isChild = context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(x.ChildPrimaryType).ElementContainerType == item.Type;
						break;
					default:
						// Unknown mapping types never count as hierarchical.
						return false;
				}
				return isChild && isParent;
			});
			if (isHierarchical)
			{
				// The source item is passed as parent and the connected item as child.
				storage.UpdateHierarchy(newSourceItem, item, facetType.Name);
			}
		}
	}
}
