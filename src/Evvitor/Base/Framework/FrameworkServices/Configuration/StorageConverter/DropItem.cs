/*
 * Deletes items of a given Type together with their shapes and, on request, their source and
 * target items. The entity Run collects items from the passed entity, and the storage Run queries
 * every item of the Type. Each item goes to PerformDrop, which runs the nested OrderedEntries on
 * it first. Mode and the combined nested result then decide whether it is deleted. The result is
 * true when any item was deleted.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
	/// <summary>Converter mapping class</summary>
	public class DropItem : ConverterEntry, IConverterBox
	{
		/// <summary>
		/// Same default as the DefaultValue attribute on Mode.
		/// </summary>
		public DropItem()
		{
			Mode = ConversionMode.RunAfterNestedOperations;
		}

		[XmlAttribute]
		[DefaultValue(false)]
		public bool DeleteConnections { get; set; }

		[XmlAttribute]
		[DefaultValue(ConversionMode.RunAfterNestedOperations)]
		public ConversionMode Mode { get; set; }

		[XmlAttribute]
		public string Type { get; set; }

		[XmlElement(typeof(AmlOperation), ElementName = "AmlEntityOperation")]
		[XmlElement(typeof(ConversionGroup), ElementName = "ConversionGroup")]
		[XmlElement(typeof(ConvertDiagram), ElementName = "ConvertDiagram")]
		[XmlElement(typeof(EnsureDiagram), ElementName = "EnsureDiagram")]
		[XmlElement(typeof(CustomOperation), ElementName = "CustomEntityOperation")]
		[XmlElement(typeof(DropDiagram), ElementName = "DropDiagram")]
		[XmlElement(typeof(SelectDiagram), ElementName = "SelectDiagram")]
		[XmlElement(typeof(SelectShape), ElementName = "SelectShape")]
		[XmlElement(typeof(SelectRelated), ElementName = "SelectRelated")]
		public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

		public override bool Run(IEntity entity, ConverterOptions options)
		{
			var relevantItems = Enumerable.Empty<IItem>();

			// An item stands for itself, a shape for its underlying item, a diagram for its linked
			// items and a folder for its child items. Any other entity yields nothing, so the
			// result is false.
			if (entity is IItem)
				relevantItems = ((IItem)entity).YieldThis();
			else if (entity is IShape)
				relevantItems = ((IShape)entity).Item. YieldThis();
			else if (entity is IDiagram)
				relevantItems = ((IDiagram)entity).GetLinkedItems();
			else if (entity is IFolder)
				relevantItems = ((IFolder)entity).GetChildItems();

			// With a null Type every item matches. Otherwise only items whose Type equals it
			// match, and a null item counts as having an empty type.
			var matchingItems = relevantItems.Where(x => (Type == null) || (x?.Type ?? string.Empty) == Type).ToList();
			if (matchingItems.IsEmpty())
			{
				return false;
			}

			bool ret = false;
			foreach (var item in matchingItems)
			{
				if (PerformDrop(item, options)) ret = true;
			}

			return ret;
		}

		public override bool Run(IStorage storage, ConverterOptions options)
		{
			// A null Type leaves the query's type filter off, so every item in the storage is
			// taken.
			var entitiesInStorage = storage.FindEntities(new[] { typeof(IItem) }, null, this.Type == null ? null : this.Type.YieldThis().ToArray(), null, null, null, null, null, null, LastVersionStrategy.DetectFromRole, PermissionType.None)
				.OfType<IItem>()
				.ToList();
			if (entitiesInStorage.IsEmpty())
			{
				return false;
			}

			bool ret = false;
			foreach (var entity in entitiesInStorage)
			{
				if (PerformDrop(entity, options))
					ret = true;
			}

			return ret;
		}

		private bool PerformDrop(IItem item, ConverterOptions options)
		{
			bool conversionDone = false;

			foreach (var innerEntry in OrderedEntries)
			{
				if (innerEntry.Run(item, options))
				{
					conversionDone = true;
				}
			}

			if (
				Mode.In(new[] { ConversionMode.RunAfterNestedOperations, ConversionMode.RunBeforeNestedOperations}) || //shall be executed always
				(Mode == ConversionMode.RequireNestedOperationResults && conversionDone) || //shall only execute if some of the inner conversions are done
				(Mode == ConversionMode.NoneNestedOperationResults && !conversionDone)   //shall only execute if none of the inner conversions are done
				)
			{
				// A set gathers everything to delete, so an entity reached twice is listed once,
				// and all of it goes to storage in a single Delete call. The item's shapes are
				// always included.
				var entitiesToDelete = new HashSet<IEntity>();
				entitiesToDelete.UnionWith(item.GetShapes());
				// Source and target items are added only when DeleteConnections is set and the
				// item itself is not of kind CXN.
				if (item.Kind != ItemKind.CXN && DeleteConnections)
				{
					entitiesToDelete.UnionWith(item.GetSourceItems());
					entitiesToDelete.UnionWith(item.GetTargetItems());
				}

				entitiesToDelete.Add(item);

				item.Storage.Delete(entitiesToDelete);
				return true;
			}
			else
			{
				//do not delete, as either some of the inner conversions have to be performaed or nono of the inner conversions hat to be performed for this case
				return false;
			}
		}
	}
}
