/*
 * Checks that a batch of changed and deleted entities leaves the storage consistent. It runs only
 * in DEBUG builds, and only when the app setting Evvitor.CheckEntities parses as true.
 * CheckEntitiesComplete builds primary-key sets for both batches. It then runs diagram, item and
 * shape checks over the changed entities and release-cycle checks over the deleted ones. Every
 * check appends an InvalidOperationException to one shared list instead of throwing, so all
 * findings of a batch are gathered and logged together. A referenced entity counts as stored when
 * it is already persistent or its key is in the changed set.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;

namespace Evvitor.Base.Framework.Utilities
{
	/// <summary>
	/// Extension entry point on ApplicationLayerStorage plus private stateless helpers that share
	/// data only through their parameters.
	/// </summary>
	public static class ConsistencyCheckUtility
	{
		#region Methods

		/// <summary>
		/// Because of Conditional("DEBUG"), the compiler removes calls to this method, including
		/// evaluation of their arguments, unless DEBUG is defined where it is called. The method
		/// returns nothing, so callers cannot react to its findings.
		/// </summary>
		[Conditional("DEBUG")]
		public static void CheckEntitiesComplete<TEntity>(this ApplicationLayerStorage storage, IEnumerable<TEntity> changedEntities, IEnumerable<TEntity> deletedEntities)
			where TEntity : IEntity
		{
			bool checkEntities;
			// A missing setting yields null, which TryParse rejects. The check therefore runs only
			// when the value parses as true, as "true" or "True" do; values such as "yes" or "1"
			// leave it off.
			if (!bool.TryParse(ConfigurationManager.AppSettings["Evvitor.CheckEntities"], out checkEntities) || !checkEntities) return;

			// The lists feed the per-kind loops below; the key sets are built from the sequences
			// as passed in.
			var changedEntityList = changedEntities.ToList();
			var deletedEntityList = deletedEntities.ToList();
			// Key sets turn "was this referenced entity saved in this batch" into a hash lookup.
			// They rely on IPrimaryKey equality and hashing, and duplicate keys collapse to one
			// entry.
			var changedKeys = new HashSet<IPrimaryKey>(changedEntities.Select(e => e.PrimaryKey));
			var deletedKeys = new HashSet<IPrimaryKey>(deletedEntities.Select(e => e.PrimaryKey));

			// Shared sink: every helper appends here instead of throwing, so one bad entity does
			// not hide findings on the others.
			var exceptions = new List<Exception>();

			var context = storage.Context;
			var method = context.Method;
			var ruleset = context.RuleSet;
			// This is null when the context has no behaviours. Every release-cycle check then
			// returns early, so those rules are skipped entirely.
			var releaseBehaviour = context.Behaviours?.ReleaseBehaviour;

			// Changed diagrams, items and shapes are checked in that order, which is also the
			// order their messages appear in the log.
			CheckDiagrams(changedEntityList, changedKeys, exceptions, method, ruleset, releaseBehaviour);
			CheckItems(changedEntityList, changedKeys, exceptions, method, ruleset, releaseBehaviour);
			CheckShapes(changedEntityList, changedKeys, exceptions, method);

			// Deleted entities are compared against deletedKeys only. The system user is passed on
			// so that version lookups below run as that user with Role.Administrator.
			CheckDeletedEntities(deletedEntityList, deletedKeys, exceptions, method, ruleset, releaseBehaviour, storage.GetSystemUser());

			// The collected exceptions are never thrown; only their messages are logged, joined by
			// newlines. For example, two findings become a two-line entry.
			if (exceptions.IsNotEmpty())
			{
				LoggingUtility.LogVerbose(FrameworkServices.ExternalServices.SystemEventLog, 0, string.Join(Environment.NewLine, exceptions.Select(e => e.Message)));
			}
		}

		/// <summary>
		/// Rules for a connection item: exactly one source and one target, each either persistent
		/// or in this batch, and at most one shape. When the method knows the item type, some entry
		/// of its OrderedConnections must also match a source type to a target type. Each rule is
		/// evaluated independently, so one item may add several exceptions.
		/// </summary>
		private static void CheckConnectionItemByMethod(HashSet<IPrimaryKey> changedKeys, List<Exception> exceptions, IMethod method, IItem item)
		{
			var sources = item.GetSourceItems();
			var targets = item.GetTargetItems();

			// A failing One() is reported as having no sources or several; the count in the
			// message tells which.
			if (!sources.One())
			{
				exceptions.Add(new InvalidOperationException($"Connection item {item.PrimaryKey?.ToKeyString()} is stored but without or with multiple sources (Count: {sources.Count()})."));
			}
			if (!targets.One())
			{
				exceptions.Add(new InvalidOperationException($"Connection item {item.PrimaryKey?.ToKeyString()} is stored but without or with multiple targets (Count: {targets.Count()})."));
			}
			// An endpoint that is neither persistent nor in changedKeys would be referenced
			// without being saved.
			if (sources.Any(i => !i.IsPersistent && !changedKeys.Contains(i.PrimaryKey)))
			{
				exceptions.Add(new InvalidOperationException($"Connection item {item.PrimaryKey?.ToKeyString()} is stored but source is not stored."));
			}
			if (targets.Any(i => !i.IsPersistent && !changedKeys.Contains(i.PrimaryKey)))
			{
				exceptions.Add(new InvalidOperationException($"Connection item {item.PrimaryKey?.ToKeyString()} is stored but target is not stored."));
			}

			if (item.GetShapes().Count() > 1)
			{
				exceptions.Add(new InvalidOperationException($"Connection item {item.PrimaryKey?.ToKeyString()} is stored with more than one shape (Count: {item.GetShapes().Count()})."));
			}

			IItemType type;
			// Skipped when there is no method or the item type is unknown to it. Example: if
			// OrderedConnections holds A->B, a connection from an A item to a B item passes, while
			// one from B to A is reported.
			if (method != null && method.TryFindItemType(item.Type, out type)
				&& !type.OrderedConnections.Any(c => sources.Any(s => c.SourceKey == s.Type)
					&& targets.Any(t => c.TargetKey == t.Type)))
			{
				exceptions.Add(new InvalidOperationException($"Connection item {item.PrimaryKey?.ToKeyString()} is stored but is not allowed to connect source and target."));
			}
		}

		/// <summary>
		/// For a deleted version diagram, finds its version container and element container through
		/// origin keys held in attributes. A container that still loads, is not deleted in this
		/// batch, and has no version entities per GetVersionEntities is reported as left empty.
		/// </summary>
		private static void CheckDeletedDiagram(HashSet<IPrimaryKey> deletedKeys, List<Exception> exceptions, ReleaseCycleBehaviourBase releaseBehaviour, IDiagram diagram, IUser systemUser)
		{
			// Only version entities under an active release behaviour are checked; other diagrams
			// return immediately.
			if (releaseBehaviour == null || !releaseBehaviour.IsVersionEntity(diagram)) return;

			var versionContainerOriginKey = diagram.GetAttributeValue<string>("application/x-attribute.release-cycle.version-container-originkey");
			// When LoadByOriginKey yields null, the version-container check is skipped.
			var versionContainer = diagram.Storage.LoadByOriginKey<IItem>(versionContainerOriginKey);
			// A container deleted in the same batch passes, since nothing is left behind.
			if (versionContainer != null && !deletedKeys.Contains(versionContainer.PrimaryKey)
				&& releaseBehaviour.GetVersionEntities(versionContainer, Role.Administrator, systemUser).IsEmpty())
			{
				exceptions.Add(new InvalidOperationException($"Version Diagram {diagram.PrimaryKey?.ToKeyString()} is deleted keeping an empty version container"));
			}

			var elementContainerOriginKey = diagram.GetAttributeValue<string>("application/x-attribute.release-cycle.element-container-originkey");
			var elementContainer = diagram.Storage.LoadByOriginKey<IItem>(elementContainerOriginKey);
			if (elementContainer != null && !deletedKeys.Contains(elementContainer.PrimaryKey)
				&& releaseBehaviour.GetVersionEntities(elementContainer, Role.Administrator, systemUser).IsEmpty())
			{
				exceptions.Add(new InvalidOperationException($"Version Diagram {diagram.PrimaryKey?.ToKeyString()} is deleted keeping an empty element container"));
			}
		}

		/// <summary>
		/// A deleted element container must not strand anything. The master version container must
		/// still have an element container. Every surviving version referenced by the three version
		/// origin-key attributes must still have an element container that is not being deleted.
		/// </summary>
		private static void CheckDeletedElementContainerItem(HashSet<IPrimaryKey> deletedKeys, List<Exception> exceptions, ReleaseCycleBehaviourBase releaseBehaviour, IItem item)
		{
			var masterVersionContainerOriginKey = item.GetAttributeValue<string>("application/x-attribute.release-cycle.master-version-container-originkey");
			var masterVersionContainer = item.Storage.LoadByOriginKey<IItem>(masterVersionContainerOriginKey);
			if (masterVersionContainer != null && !deletedKeys.Contains(masterVersionContainer.PrimaryKey)
				&& releaseBehaviour.GetElementContainer(masterVersionContainer) == null)
			{
				exceptions.Add(new InvalidOperationException($"Element Container Item {item.PrimaryKey?.ToKeyString()} is deleted keeping the master version container without a valid element container"));
			}

			// Origin keys come from all three version attributes. Values that are not strings
			// become null through the as-cast and are then excluded, so absent attributes just
			// yield fewer keys.
			var versionOriginKeys = item
				.GetAttributes(StorageUtility.Yield("application/x-attribute.release-cycle.version-originkey-last-in-process-or-released", "application/x-attribute.release-cycle.version-originkey-released", "application/x-attribute.release-cycle.version-originkey-released-or-last-in-process"), null)
				.Select(x => x.Value as string)
				.ExcludeNullValues();
			var versions = versionOriginKeys
				.Select(x => item.Storage.LoadByOriginKey<IEntity>(x))
				.ExcludeNullValues();
			// A version passes if it is itself in deletedKeys. Otherwise, GetElementContainer must
			// return a container outside deletedKeys. Example: version V is kept but its element
			// container E is being deleted, so V is reported.
			if (versions.Any(x => !deletedKeys.Contains(x.PrimaryKey) && (releaseBehaviour.GetElementContainer(x) == null || deletedKeys.Contains(releaseBehaviour.GetElementContainer(x).PrimaryKey))))
			{
				exceptions.Add(new InvalidOperationException($"Element Container Item {item.PrimaryKey?.ToKeyString()} is deleted keeping versions without valid element container"));
			}
		}

		/// <summary>
		/// Dispatches each deleted entity by runtime interface. The tests are separate ifs, so an
		/// entity implementing several of IItem, IDiagram and IShape runs every matching check.
		/// </summary>
		private static void CheckDeletedEntities<TEntity>(IEnumerable<TEntity> deletedEntities, HashSet<IPrimaryKey> deletedKeys, List<Exception> exceptions, IMethod method, RuleSet ruleset, ReleaseCycleBehaviourBase releaseBehaviour, IUser systemUser)
			where TEntity : IEntity
		{
			foreach (var entity in deletedEntities)
			{
				var item = entity as IItem;
				if (item != null)
				{
					CheckDeletedItem(deletedKeys, exceptions, releaseBehaviour, item, systemUser);
				}
				var diagram = entity as IDiagram;
				if (diagram != null)
				{
					CheckDeletedDiagram(deletedKeys, exceptions, releaseBehaviour, diagram, systemUser);
				}
				var shape = entity as IShape;
				if (shape != null)
				{
					CheckDeletedShape(deletedKeys, exceptions, method, ruleset, releaseBehaviour, shape, systemUser);
				}
			}
		}

		/// <summary>
		/// Picks one check by release-cycle role, first match wins: version, then version
		/// container, then element container. Items with none of these roles, or with no release
		/// behaviour, are not checked.
		/// </summary>
		private static void CheckDeletedItem(HashSet<IPrimaryKey> deletedKeys, List<Exception> exceptions, ReleaseCycleBehaviourBase releaseBehaviour, IItem item, IUser systemUser)
		{
			if (releaseBehaviour == null) return;
			if (releaseBehaviour.IsVersionEntity(item))
			{
				CheckDeletedVersionItem(deletedKeys, exceptions, releaseBehaviour, item, systemUser);
				return;
			}
			if (releaseBehaviour.IsVersionContainer(item))
			{
				CheckDeletedVersionContainerItem(deletedKeys, exceptions, releaseBehaviour, item, systemUser);
				return;
			}
			if (releaseBehaviour.IsElementContainer(item))
			{
				CheckDeletedElementContainerItem(deletedKeys, exceptions, releaseBehaviour, item);
				return;
			}
		}

		private static void CheckDeletedShape(HashSet<IPrimaryKey> deletedKeys, List<Exception> exceptions, IMethod method, RuleSet ruleset, ReleaseCycleBehaviourBase releaseBehaviour, IShape shape, IUser systemUser)
		{
		}

		/// <summary>
		/// For a deleted version container, its element container must not be left without version
		/// entities. Each surviving referenced version must still resolve, via GetVersionContainer,
		/// to a container outside deletedKeys.
		/// </summary>
		private static void CheckDeletedVersionContainerItem(HashSet<IPrimaryKey> deletedKeys, List<Exception> exceptions, ReleaseCycleBehaviourBase releaseBehaviour, IItem item, IUser systemUser)
		{
			var elementContainerOriginKey = item.GetAttributeValue<string>("application/x-attribute.release-cycle.element-container-originkey");
			var elementContainer = item.Storage.LoadByOriginKey<IItem>(elementContainerOriginKey);
			if (elementContainer != null && !deletedKeys.Contains(elementContainer.PrimaryKey)
				&& releaseBehaviour.GetVersionEntities(elementContainer, Role.Administrator, systemUser).IsEmpty())
			{
				exceptions.Add(new InvalidOperationException($"Version Container Item {item.PrimaryKey?.ToKeyString()} is deleted keeping an empty element container"));
			}

			var versionOriginKeys = item
				.GetAttributes(StorageUtility.Yield("application/x-attribute.release-cycle.version-originkey-last-in-process-or-released", "application/x-attribute.release-cycle.version-originkey-released", "application/x-attribute.release-cycle.version-originkey-released-or-last-in-process"), null)
				.Select(x => x.Value as string)
				.ExcludeNullValues();
			var versions = versionOriginKeys
				.Select(x => item.Storage.LoadByOriginKey<IEntity>(x))
				.ExcludeNullValues();
			if (versions.Any(x => !deletedKeys.Contains(x.PrimaryKey) && (releaseBehaviour.GetVersionContainer(x) == null || deletedKeys.Contains(releaseBehaviour.GetVersionContainer(x).PrimaryKey))))
			{
				exceptions.Add(new InvalidOperationException($"Version Container Item {item.PrimaryKey?.ToKeyString()} is deleted keeping versions without valid element container"));
			}
		}

		/// <summary>
		/// Deleting a version must not leave its element container, found via origin-key attribute,
		/// without version entities, unless that container is deleted too.
		/// </summary>
		private static void CheckDeletedVersionItem(HashSet<IPrimaryKey> deletedKeys, List<Exception> exceptions, ReleaseCycleBehaviourBase releaseBehaviour, IItem item, IUser systemUser)
		{
			var elementContainerOriginKey = item.GetAttributeValue<string>("application/x-attribute.release-cycle.element-container-originkey");
			var elementContainer = item.Storage.LoadByOriginKey<IItem>(elementContainerOriginKey);
			if (elementContainer != null && !deletedKeys.Contains(elementContainer.PrimaryKey)
				&& releaseBehaviour.GetVersionEntities(elementContainer, Role.Administrator, systemUser).IsEmpty())
			{
				exceptions.Add(new InvalidOperationException($"Version Item {item.PrimaryKey?.ToKeyString()} is deleted keeping an empty element container"));
			}
		}

		/// <summary>
		/// With a method present, the diagram type must be known to it. Independently of the
		/// method, an association diagram must have a center shape.
		/// </summary>
		private static void CheckDiagramByMethod(List<Exception> exceptions, IMethod method, IDiagram diagram)
		{
			if (method != null && method.GetDiagramType(diagram) == null)
			{
				exceptions.Add(new InvalidOperationException($"Diagram {diagram.PrimaryKey?.ToKeyString()} is stored with invalid type {diagram.Type}."));
			}

			if (diagram.IsAssociationDiagram() && diagram.GetCenterShape() == null)
			{
				exceptions.Add(new InvalidOperationException($"Association diagram {diagram.PrimaryKey?.ToKeyString()} is stored without center shape."));
			}
		}

		/// <summary>
		/// When the diagram type is a release-cycle element type, the diagram must link to an item
		/// of each container type it declares: element container, version container or both. Only
		/// that a linked item exists is checked, not whether it is stored.
		/// </summary>
		private static void CheckDiagramByReleaseBehaviour(List<Exception> exceptions, ReleaseCycleBehaviourBase releaseBehaviour, IDiagram diagram)
		{
			ReleaseCycleElementType releaseCycleElementType;
			if (releaseBehaviour != null && releaseBehaviour.TryGetReleaseCycleElementType(diagram.Type, out releaseCycleElementType))
			{
				if (releaseCycleElementType.HasElementContainerType && diagram.GetLinkedItems(releaseCycleElementType.ElementContainerType).IsEmpty())
				{
					exceptions.Add(new InvalidOperationException($"Diagram {diagram.PrimaryKey?.ToKeyString()} is stored without necessary element container."));
				}
				if (releaseCycleElementType.HasVersionContainerType && diagram.GetLinkedItems(releaseCycleElementType.VersionContainerType).IsEmpty())
				{
					exceptions.Add(new InvalidOperationException($"Diagram {diagram.PrimaryKey?.ToKeyString()} is stored without necessary version container."));
				}
			}
		}

		/// <summary>
		/// Each item-targeting mapping of the diagram's element type is checked: every linked item
		/// of the mapping's type string must be persistent or in this batch. One exception is added
		/// per failing mapping. No linked items passes, since All is true on an empty sequence.
		/// </summary>
		private static void CheckDiagramByRuleSet(HashSet<IPrimaryKey> changedKeys, List<Exception> exceptions, RuleSet ruleset, IDiagram diagram)
		{
			ElementType elementType;
			if (ruleset != null && ruleset.TryGetElementType(diagram, out elementType))
			{
				foreach (var mapping in elementType.OrderedMappings.Where(e => e.EntityType == typeof(IItem)))
				{
					if (!diagram.GetLinkedItems(mapping.EntityTypeString).All(d => d.IsPersistent || changedKeys.Contains(d.PrimaryKey)))
					{
						exceptions.Add(new InvalidOperationException($"Diagram {diagram.PrimaryKey?.ToKeyString()} is stored with missing item mapping."));
					}
				}
			}
		}

		/// <summary>
		/// Runs the method, rule-set and release-behaviour checks on every changed IDiagram; OfType
		/// skips entities of other kinds.
		/// </summary>
		private static void CheckDiagrams<TEntity>(List<TEntity> changedEntities, HashSet<IPrimaryKey> changedKeys, List<Exception> exceptions, IMethod method, RuleSet ruleSet, ReleaseCycleBehaviourBase releaseBehaviour)
			where TEntity : IEntity
		{
			foreach (var diagram in changedEntities.OfType<IDiagram>())
			{
				CheckDiagramByMethod(exceptions, method, diagram);
				CheckDiagramByRuleSet(changedKeys, exceptions, ruleSet, diagram);
				CheckDiagramByReleaseBehaviour(exceptions, releaseBehaviour, diagram);
			}
		}

		/// <summary>
		/// Only connection items get method checks; items of other kinds pass unchecked.
		/// </summary>
		private static void CheckItemByMethod(HashSet<IPrimaryKey> changedKeys, List<Exception> exceptions, IMethod method, IItem item)
		{
			if (item.Kind == ItemKind.CXN)
			{
				CheckConnectionItemByMethod(changedKeys, exceptions, method, item);
			}
		}

		/// <summary>
		/// Both release-cycle item checks run only when the item type is a release-cycle element
		/// type. Each then decides for itself whether the item plays the version or the
		/// element-container role.
		/// </summary>
		private static void CheckItemByReleaseBehaviour(HashSet<IPrimaryKey> changedKeys, List<Exception> exceptions, IMethod method, ReleaseCycleBehaviourBase releaseBehaviour, IItem item)
		{
			ReleaseCycleElementType releaseCycleElementType;
			if (releaseBehaviour != null && releaseBehaviour.TryGetReleaseCycleElementType(item.Type, out releaseCycleElementType))
			{
				CheckItemByReleaseBehaviourVersion(changedKeys, exceptions, releaseBehaviour, item, releaseCycleElementType);

				CheckItemByReleaseBehaviourElementContainer(changedKeys, exceptions, method, releaseBehaviour, item, releaseCycleElementType);
			}
		}

		/// <summary>
		/// For an element container whose type declares a version container type: some
		/// ContainerRelationType target that itself targets version container items must be stored,
		/// and the first such target must have exactly one stored version container. The version
		/// check below runs for every element container.
		/// </summary>
		private static void CheckItemByReleaseBehaviourElementContainer(HashSet<IPrimaryKey> changedKeys, List<Exception> exceptions, IMethod method, ReleaseCycleBehaviourBase releaseBehaviour, IItem item, ReleaseCycleElementType type)
		{
			if (type.IsElementContainer(item))
			{
				if (type.HasVersionContainerType)
				{
					var containers = item.GetTargetItems(releaseBehaviour.ContainerRelationType)
						.Where(t => t.GetTargetItems(type.VersionContainerType).IsNotEmpty());
					if (!containers.Any(c => c.IsPersistent || changedKeys.Contains(c.PrimaryKey)))
					{
						exceptions.Add(new InvalidOperationException($"Item {item.PrimaryKey?.ToKeyString()} (element container) is stored without version container connection."));
					}

					// Only the first candidate container is inspected, whether or not it is the
					// stored one found above.
					var container = containers.FirstOrDefault();
					if (container != null)
					{
						var v = container.GetTargetItems(type.VersionContainerType);
						if (!v.One(c => c.IsPersistent || changedKeys.Contains(c.PrimaryKey)))
						{
							exceptions.Add(new InvalidOperationException($"Item {item.PrimaryKey?.ToKeyString()} (element container) is stored without version container item."));
						}
					}
				}
				CheckItemByReleaseBehaviourElementContainerHasVersion(changedKeys, exceptions, method, releaseBehaviour, item, type);
			}
		}

		/// <summary>
		/// Proves an element container has a stored version. If the method defines a diagram type
		/// for VersionType, versions are diagrams linked to the item; otherwise, they are items
		/// reached through the container relation. Without a method, nothing is checked.
		/// </summary>
		private static void CheckItemByReleaseBehaviourElementContainerHasVersion(HashSet<IPrimaryKey> changedKeys, List<Exception> exceptions, IMethod method, ReleaseCycleBehaviourBase releaseBehaviour, IItem item, ReleaseCycleElementType type)
		{
			if (method == null) return;
			if (method.GetDiagramType(type.VersionType) != null)
			{
				var verionDiagrams = item.GetLinkedDiagrams(type.VersionType);
				if (!verionDiagrams.Any(v => v.IsPersistent || changedKeys.Contains(v.PrimaryKey)))
				{
					exceptions.Add(new InvalidOperationException($"Item {item.PrimaryKey?.ToKeyString()} (element container) is stored without version diagram."));
					// Returns after the diagram finding; the item-based path applies only to
					// version types that are not diagrams.
					return;
				}
			}
			else
			{
				var containers = item.GetTargetItems(releaseBehaviour.ContainerRelationType);
				if (!containers.Any(c => c.IsPersistent || changedKeys.Contains(c.PrimaryKey)))
				{
					exceptions.Add(new InvalidOperationException($"Item {item.PrimaryKey?.ToKeyString()} (element container) is stored without version connection."));
				}

				// Versions are gathered across all container targets, so the check passes if any
				// container leads to a stored version.
				var versions = containers.SelectMany(c => c.GetTargetItems(type.VersionType));
				if (!versions.Any(v => v.IsPersistent || changedKeys.Contains(v.PrimaryKey)))
				{
					exceptions.Add(new InvalidOperationException($"Item {item.PrimaryKey?.ToKeyString()} (element container) is stored without version item."));
				}
			}
		}

		/// <summary>
		/// For a version item whose type declares an element container type: exactly one stored
		/// container must point to it through ContainerRelationType. The first source container
		/// must also be sourced by exactly one stored element container item.
		/// </summary>
		private static void CheckItemByReleaseBehaviourVersion(HashSet<IPrimaryKey> changedKeys, List<Exception> exceptions, ReleaseCycleBehaviourBase releaseBehaviour, IItem item, ReleaseCycleElementType type)
		{
			if (type.IsVersionEntity(item))
			{
				if (type.HasElementContainerType)
				{
					var containers = item.GetSourceItems(releaseBehaviour.ContainerRelationType);
					if (!containers.One(c => c.IsPersistent || changedKeys.Contains(c.PrimaryKey)))
					{
						exceptions.Add(new InvalidOperationException($"Item {item.PrimaryKey?.ToKeyString()} (version) is stored without container connection."));
					}

					// Uses the first source container even when several exist; that case is
					// already reported by the One check above.
					var container = containers.FirstOrDefault();
					if (container != null)
					{
						var elements = container.GetSourceItems(type.ElementContainerType);
						if (!elements.One(c => c.IsPersistent || changedKeys.Contains(c.PrimaryKey)))
						{
							exceptions.Add(new InvalidOperationException($"Item {item.PrimaryKey?.ToKeyString()} (version) is stored without container item."));
						}
					}
				}
			}
		}

		/// <summary>
		/// Counterpart of the diagram rule-set check: for each diagram-targeting mapping, every
		/// linked diagram must be persistent or in this batch.
		/// </summary>
		private static void CheckItemByRuleSet(HashSet<IPrimaryKey> changedKeys, List<Exception> exceptions, RuleSet ruleset, IItem item)
		{
			ElementType elementType;
			if (ruleset != null && ruleset.TryGetElementType(item, out elementType))
			{
				foreach (var mapping in elementType.OrderedMappings.Where(e => e.EntityType == typeof(IDiagram)))
				{
					if (!item.GetLinkedDiagrams(mapping.EntityTypeString).All(d => d.IsPersistent || changedKeys.Contains(d.PrimaryKey)))
					{
						exceptions.Add(new InvalidOperationException($"Item {item.PrimaryKey?.ToKeyString()} is stored with missing diagram mapping."));
					}
				}
			}
		}

		/// <summary>
		/// Every changed item passes through all four checks; each check selects the items it
		/// applies to.
		/// </summary>
		private static void CheckItems<TEntity>(List<TEntity> changedEntities, HashSet<IPrimaryKey> changedKeys, List<Exception> exceptions, IMethod method, RuleSet ruleset, ReleaseCycleBehaviourBase releaseBehaviour)
			where TEntity : IEntity
		{
			foreach (var item in changedEntities.OfType<IItem>())
			{
				CheckItemByMethod(changedKeys, exceptions, method, item);
				CheckItemByRuleSet(changedKeys, exceptions, ruleset, item);
				CheckItemByReleaseBehaviour(changedKeys, exceptions, method, releaseBehaviour, item);
				CheckPermissionControlItem(exceptions, item);
			}
		}

		/// <summary>
		/// Only items of type OTX_PERMISSION_CONTROL apply. They must carry an owner origin key
		/// that resolves to a loaded entity.
		/// </summary>
		private static void CheckPermissionControlItem(List<Exception> exceptions, IItem item)
		{
			if ("OTX_PERMISSION_CONTROL".Equals(item.Type))
			{
				string originKey = item.GetAttributeValue<string>("application/x-attribute.originkey");
				if (string.IsNullOrWhiteSpace(originKey))
				{
					exceptions.Add(new InvalidOperationException($"Permission control item {item.PrimaryKey?.ToKeyString()} is stored without owner origin key."));
				}
				// The lookup runs even after a blank key was reported, so a blank key can also
				// produce the second message.
				IEntity owner = item.Storage.LoadByOriginKey<IEntity>(originKey);
				if (owner == null)
				{
					exceptions.Add(new InvalidOperationException($"Owner origin key {originKey} of Permission control item {item.PrimaryKey?.ToKeyString()} has not a valid value."));
				}
			}
		}

		/// <summary>
		/// For shapes whose item is a connection: there must be exactly one source shape and one
		/// target shape, each stored. The items behind those shapes must equal the item's own
		/// sources and targets as sets. Example: source shapes resolving to {A} while the item's
		/// sources are {A, B} is reported.
		/// </summary>
		private static void CheckShapeConnection(HashSet<IPrimaryKey> changedKeys, List<Exception> exceptions, IShape shape)
		{
			if (shape.Item?.Kind == ItemKind.CXN)
			{
				var sourceShapes = shape.GetSourceShapes();
				var targetShapes = shape.GetTargetShapes();

				if (!sourceShapes.One())
				{
					exceptions.Add(new InvalidOperationException($"Connection shape {shape.PrimaryKey?.ToKeyString()} is stored but without or with multiple sources (Count: {sourceShapes.Count()})."));
				}
				if (!targetShapes.One())
				{
					exceptions.Add(new InvalidOperationException($"Connection shape {shape.PrimaryKey?.ToKeyString()} is stored but without or with multiple targets (Count: {targetShapes.Count()})."));
				}
				if (sourceShapes.Any(i => !i.IsPersistent && !changedKeys.Contains(i.PrimaryKey)))
				{
					exceptions.Add(new InvalidOperationException($"Connection shape {shape.PrimaryKey?.ToKeyString()} is stored but source is not stored."));
				}
				if (targetShapes.Any(i => !i.IsPersistent && !changedKeys.Contains(i.PrimaryKey)))
				{
					exceptions.Add(new InvalidOperationException($"Connection shape {shape.PrimaryKey?.ToKeyString()} is stored but target is not stored."));
				}

				var item = shape.Item;
				var itemSources = item.GetSourceItems();
				var itemTargets = item.GetTargetItems();
				// SetEquals ignores order and duplicates, so two source shapes on the same item
				// match a single item source.
				if (!new HashSet<IItem>(sourceShapes.Select(s => s.Item)).SetEquals(new HashSet<IItem>(itemSources)))
				{
					exceptions.Add(new InvalidOperationException($"Connection shape {shape.PrimaryKey?.ToKeyString()} has different sources than its item."));
				}
				if (!new HashSet<IItem>(targetShapes.Select(s => s.Item)).SetEquals(new HashSet<IItem>(itemTargets)))
				{
					exceptions.Add(new InvalidOperationException($"Connection shape {shape.PrimaryKey?.ToKeyString()} has different targets than its item."));
				}
			}
		}

		/// <summary>
		/// A shape needs both an item and a diagram, each persistent or in this batch. The checks
		/// look up ItemKey and DiagramKey in changedKeys, not the loaded objects' keys.
		/// </summary>
		private static void CheckShapeGeneral(HashSet<IPrimaryKey> changedKeys, List<Exception> exceptions, IShape shape)
		{
			if (shape.Item == null)
			{
				exceptions.Add(new InvalidOperationException($"Shape {shape.PrimaryKey?.ToKeyString()} is stored without item."));
			}
			else if (!changedKeys.Contains(shape.ItemKey) && !shape.Item.IsPersistent)
			{
				exceptions.Add(new InvalidOperationException($"Shape {shape.PrimaryKey?.ToKeyString()} is stored but item {shape.ItemKey} is not."));
			}
			if (shape.Diagram == null)
			{
				exceptions.Add(new InvalidOperationException($"Shape {shape.PrimaryKey?.ToKeyString()} is stored without diagram."));
				return;
			}
			else if (!changedKeys.Contains(shape.DiagramKey) && !shape.Diagram.IsPersistent)
			{
				exceptions.Add(new InvalidOperationException($"Shape {shape.PrimaryKey?.ToKeyString()} is stored but diagram {shape.DiagramKey} is not."));
			}
		}

		/// <summary>
		/// The general and connection checks always run; the reference rules need a method. A shape
		/// without a diagram shape reference is reported, and its remaining rules are skipped.
		/// Structure-building shapes are exempt from the connection count.
		/// </summary>
		private static void CheckShapes<TEntity>(List<TEntity> changedEntities, HashSet<IPrimaryKey> changedKeys, List<Exception> exceptions, IMethod method)
			where TEntity : IEntity
		{
			foreach (var shape in changedEntities.OfType<IShape>())
			{
				CheckShapeGeneral(changedKeys, exceptions, shape);
				CheckShapeConnection(changedKeys, exceptions, shape);
				if (method != null)
				{
					var shapeReference = method.GetDiagramShapeReference(shape);
					if (shapeReference == null)
					{
						exceptions.Add(new InvalidOperationException($"Shape {shape.PrimaryKey?.ToKeyString()} without valid shape reference is stored."));
						continue;
					}
					if (shape.IsStructureBuilding(null, false)) continue;
					// A non-connection shape that is not structure building must have exactly one
					// connection in total. Example: one source shape and no target shapes gives 1
					// and passes; one of each gives 2 and is reported.
					if (shape.Item?.Kind != ItemKind.CXN
						&& shape.GetSourceShapes().Count() + shape.GetTargetShapes().Count() != 1)
					{
						exceptions.Add(new InvalidOperationException($"Not structure building shape {shape.PrimaryKey?.ToKeyString()} has not exactly one connection (Count: {shape.GetTargetShapes().Count()})."));
					}
				}
			}
		}

		#endregion Methods
	}
}
