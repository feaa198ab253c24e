/*
 * Merges several items linked to one diagram into a single master item. Settings choose which
 * types take part, which type is preferred as master, whether slave shape types are kept and which
 * slave attributes are copied onto shapes. Run picks the master with IsValidMaster in two passes:
 * first it skips items whose shapes are all interface shapes, then it allows them. Every other
 * valid linked item becomes a slave, which MapSlavesToMaster folds into the master and then
 * deletes. MapSlavesToMaster is virtual, and the protected fields are open to derived classes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	public class ConsolidateLinkedItems : CustomEntityOperationBase
	{
		/// <summary>
		/// Null when the setting is absent; when set, only linked items of these types take part.
		/// </summary>
		protected readonly HashSet<string> _consolidatableItemTypes;

		private readonly bool _preserveSlaveShapeTypes;

		private readonly HashSet<string> _setShapeAttributes;

		protected string _preferredMasterItemType;

		public ConsolidateLinkedItems(OperationSetting settings)
		{
			if (settings != null)
			{
				// ShapeAttributes defaults to an empty set, which turns off attribute copying in
				// MapShapeToMaster.
				_setShapeAttributes = (settings.TryGetValue("ShapeAttributes", out KeyValueSetting val) ? val.SplitValueToHashSet() : new HashSet<string>());
				_preserveSlaveShapeTypes = settings.TryGetValue("PreserveSlaveShapeTypes", out val) && val.ValueToBool();
				_preferredMasterItemType = (settings.TryGetValue("PreferredMasterItemType", out val) ? val.Value : null);
				_consolidatableItemTypes = (settings.TryGetValue("ConsolidatableTypes", out val) ? val.SplitValueToHashSet() : null);
				// A preferred master type outside a non-empty ConsolidatableTypes could never be
				// both master and consolidatable, so it is rejected at construction.
				if (_consolidatableItemTypes.IsNotEmpty() && !string.IsNullOrEmpty(_preferredMasterItemType) && !_consolidatableItemTypes.Contains(_preferredMasterItemType))
				{
					throw new ArgumentException("The PreferredMasterItemType needs to be in the ConsolidatableTypes!");
				}
			}
		}

		public bool IsValidMaster(IItem item, bool includeItemsWithInterfaceShapesExclusively = false)
		{
			// With neither restriction configured, any non-null item qualifies, even one with only
			// interface shapes.
			if (string.IsNullOrEmpty(_preferredMasterItemType) && _consolidatableItemTypes.IsEmpty())
			{
				return item != null;
			}
			if (item == null)
			{
				return false;
			}
			// All is true for an item with no shapes, so shapeless items are refused in this pass
			// as well.
			if (!includeItemsWithInterfaceShapesExclusively && item.GetShapes().All((IShape s) => s.IsInterfaceShape()))
			{
				return false;
			}
			if (!string.IsNullOrEmpty(_preferredMasterItemType))
			{
				// The preferred master type takes precedence over the consolidatable set.
				return _preferredMasterItemType.Equals(item.Type);
			}
			if (_consolidatableItemTypes.IsNotEmpty())
			{
				return _consolidatableItemTypes.Contains(item.Type);
			}
			return false;
		}

		public bool IsValidSlave(IItem item)
		{
			// Without a type restriction, every non-null item can be a slave.
			if (_consolidatableItemTypes.IsEmpty())
			{
				return item != null;
			}
			if (item == null)
			{
				return false;
			}
			return _consolidatableItemTypes.Contains(item.Type);
		}

		public override bool Run(IEntity entity, ConverterOptions options)
		{
			IDiagram diagram = entity as IDiagram;
			if (diagram == null)
			{
				return false;
			}
			IEnumerable<IItem> linkedItems = (_consolidatableItemTypes.IsNotEmpty() ? diagram.GetLinkedItems().Where((IItem i) => _consolidatableItemTypes.Contains(i.Type)) : diagram.GetLinkedItems());
			// Stops when OneOrEmpty holds for the candidates, and the diagram is left unchanged.
			if (linkedItems.OneOrEmpty())
			{
				return false;
			}
			IMethod method = entity.Storage.GetFromApplicationLayerStorage((ApplicationLayerStorage als) => als.Context.Method);
			ReleaseCycleBehaviourBase releaseBehavior = entity.Storage.GetFromApplicationLayerStorage((ApplicationLayerStorage als) => als.Context.Behaviours)?.ReleaseBehaviour;
			// The first pass prefers items with at least one non-interface shape; the second
			// accepts interface-only items.
			IItem master = linkedItems.FirstOrDefault((IItem x) => IsValidMaster(x));
			if (master == null)
			{
				master = linkedItems.FirstOrDefault((IItem x) => IsValidMaster(x, includeItemsWithInterfaceShapesExclusively: true));
			}
			if (master == null)
			{
				return false;
			}
			// The master is excluded by Equals, so it is never merged into itself or deleted.
			IEnumerable<IItem> slaves = linkedItems.Where((IItem x) => IsValidSlave(x) && !x.Equals(master));
			try
			{
				MapSlavesToMaster(method, releaseBehavior, master, slaves);
			}
			catch (Exception ex)
			{
				// The failure is logged with diagram details and then rethrown, so the caller
				// still sees it.
				options?.EventLog?.LogException(ex, 0);
				options?.EventLog?.LogEvent(null, TraceEventType.Error, 0, "{0} '{1}' --- for diagram '{2}' with origin key '{3}' and origin app '{4}' --- Converter implementation: '{5}'", "Unable to run converter step", "ConsolidateLinkedItems", StorageUtility.TryGetDebuggingName(diagram, true), diagram.OriginKey, diagram.OriginApp, "apply consolidation");
				throw;
			}
			// A missing linked object item after merging is logged as an error, but Run still
			// returns true.
			if (DiagramHelper.GetLinkedObjectItem(diagram) == null)
			{
				options?.EventLog?.LogEvent(null, TraceEventType.Error, 0, "{0} '{1}' --- for diagram '{2}' with origin key '{3}' and origin app '{4}' --- Converter implementation: '{5}'", "Damage of super ordinated linked item/data corruption in converter step", "ConsolidateLinkedItems", StorageUtility.TryGetDebuggingName(diagram, true), diagram.OriginKey, diagram.OriginApp, "apply consolidation");
			}
			return true;
		}

		protected virtual void MapSlavesToMaster(IMethod method, ReleaseCycleBehaviourBase releaseBehavior, IItem master, IEnumerable<IItem> slaves)
		{
			foreach (IItem slave in slaves)
			{
				foreach (IAttribute attribute in slave.GetAttributes())
				{
					// Master values win: a slave attribute is copied only when the master has none
					// for that type and culture and allows the type.
					if (master.GetAttribute(attribute.Type, attribute.Culture) == null && master.IsAttributePossible(attribute.Type))
					{
						master.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value, (HashSet<IEntity>)null);
					}
				}
				// ToList takes a copy before MapShapeToMaster moves each shape over to the master.
				foreach (IShape shape in slave.GetShapes().ToList())
				{
					MapShapeToMaster(method, master, slave, shape);
				}
				foreach (IDiagram linkedDgm in slave.GetLinkedDiagrams().ExcludeAssociationDiagrams())
				{
					// Diagrams are deduplicated by origin key, and association diagrams are not
					// carried over.
					if (!master.GetLinkedDiagrams().Any((IDiagram d) => d.OriginKey == linkedDgm.OriginKey))
					{
						master.AddLinkedDiagram(linkedDgm);
					}
				}
				// Runs once per slave, before that slave is deleted.
				releaseBehavior?.ResetAllContainerOriginKeyAttributes(master);
				// The slave is deleted only after its attributes, shapes and diagrams have been
				// moved.
				master.Storage.Delete(slave.PrimaryKey);
			}
		}

		private void MapShapeToMaster(IMethod method, IItem master, IItem slave, IShape shape)
		{
			// Unless slave shape types are preserved, the shape takes the master's interface shape
			// type for that diagram type when one exists.
			if (!_preserveSlaveShapeTypes && method.TryGetInterfaceShapeReference(master, shape.Diagram.Type, out ShapeRef shapeRef))
			{
				shape.Type = shapeRef.Key;
			}
			if (_setShapeAttributes != null && _setShapeAttributes.Count > 0)
			{
				foreach (IAttribute item in slave.GetAttributes(_setShapeAttributes))
				{
					// Only the listed slave attributes are copied, and only when the shape allows
					// the type or it is an application attribute; existing shape values are not
					// checked first.
					if (shape.IsAttributePossible(item.Type) || StorageAttributes.IsApplicationAttribute(item.Type))
					{
						shape.SetAttributeValue(item.Type, item.Culture, item.Value, (HashSet<IEntity>)null);
					}
				}
			}
			// Reassigning Item last moves the shape from the slave to the master.
			shape.Item = master;
		}
	}
}
