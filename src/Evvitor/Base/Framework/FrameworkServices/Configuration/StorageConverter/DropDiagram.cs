/*
 * Deletes diagrams of a given Type, optionally together with the connection items that appear only
 * on them. The entity Run finds diagrams related to the passed entity, while the storage Run
 * queries every matching diagram in the storage. Both hand each diagram to PerformDrop, which
 * first runs the nested OrderedEntries on it. Mode and the combined nested result then decide
 * whether the diagram is deleted. The result is true when at least one diagram was deleted.
 */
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
	public class DropDiagram : ConverterEntry, IConverterBox
	{
		/// <summary>
		/// Sets the same default as the DefaultValue attribute on Mode, so a Mode omitted from the
		/// XML and the serializer's notion of the default agree.
		/// </summary>
		public DropDiagram()
		{
			Mode = ConversionMode.RunAfterNestedOperations;
		}

		[XmlAttribute]
		[DefaultValue(false)]
		public bool DeleteUnusedConnectionItems { get; set; }

		[XmlAttribute]
		[DefaultValue(ConversionMode.RunAfterNestedOperations)]
		public ConversionMode Mode { get; set; }

		[XmlAttribute]
		public string Type { get; set; }

		[XmlElement(typeof(AmlOperation), ElementName = "AmlEntityOperation")]
		[XmlElement(typeof(ConversionGroup), ElementName = "ConversionGroup")]
		[XmlElement(typeof(ConvertItem), ElementName = "ConvertItem")]
		[XmlElement(typeof(EnsureItem), ElementName = "EnsureItem")]
		[XmlElement(typeof(CustomOperation), ElementName = "CustomEntityOperation")]
		[XmlElement(typeof(DropItem), ElementName = "DropItem")]
		[XmlElement(typeof(DropShape), ElementName = "DropShape")]
		[XmlElement(typeof(SelectItem), ElementName = "SelectItem")]
		[XmlElement(typeof(SelectWithAttribute), ElementName = "SelectWithAttribute")]
		[XmlElement(typeof(SelectShape), ElementName = "SelectShape")]
		public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

		public override bool Run(IEntity entity, ConverterOptions options)
		{
			var relevantDiagrams = Enumerable.Empty<IDiagram>();

			// Items give their linked diagrams, shapes their own diagram and folders their child
			// diagrams. Any other entity leaves the sequence empty, so the result is false.
			if (entity is IItem)
				relevantDiagrams = ((IItem)entity).GetLinkedDiagrams();
			else if (entity is IShape)
				relevantDiagrams = ((IShape)entity).Diagram. YieldThis();
			else if (entity is IDiagram)
				relevantDiagrams = ((IDiagram)entity).YieldThis();
			else if (entity is IFolder)
				relevantDiagrams = ((IFolder)entity).GetChildDiagrams();

			// A null Type matches every diagram, and a null diagram is compared as having an empty
			// type.
			var matchingDiagrams = relevantDiagrams.Where(x => (Type == null) || (x?.Type ?? string.Empty) == Type).ToList();
			if (matchingDiagrams.IsEmpty())
			{
				return false;
			}

			bool ret = false;
			foreach (var diagram in matchingDiagrams)
			{
				// The |= keeps going over all diagrams instead of stopping after the first drop.
				ret |= PerformDrop(diagram, options);
			}

			return ret;
		}

		public override bool Run(IStorage storage, ConverterOptions options)
		{
			var entitiesInStorage = storage.FindEntities(new[] { typeof(IDiagram) }, null, Type == null ? null : Type.YieldThis(), null, null, null, null, null, null, LastVersionStrategy.DetectFromRole, PermissionType.None)
				.OfType<IDiagram>()
				.ToList();
			if (entitiesInStorage.IsEmpty())
			{
				return false;
			}

			bool ret = false;
			foreach (var entity in entitiesInStorage)
			{
				ret |= PerformDrop(entity, options);
			}

			return ret;
		}

		private bool PerformDrop(IDiagram entity, ConverterOptions options)
		{
			bool conversionDone = false;

			// Nested entries always run on the diagram before the delete decision, whatever the
			// Mode.
			foreach (var innerEntry in OrderedEntries)
			{
				conversionDone |= innerEntry.Run(entity, options);
			}

			if (
				Mode.In(new[] { ConversionMode.RunAfterNestedOperations, ConversionMode.RunBeforeNestedOperations}) || //shall be executed always
				(Mode == ConversionMode.RequireNestedOperationResults && conversionDone) || //shall only execute if some of the inner conversions are done
				(Mode == ConversionMode.NoneNestedOperationResults && !conversionDone)   //shall only execute if none of the inner conversions are done
				)
			{
				//Delete all unused connectionItems according to relationMethod
				if (DeleteUnusedConnectionItems)
				{
					// The items selected are those of kind CXN behind this diagram's shapes whose
					// every shape lies on a diagram with this diagram's OriginKey. They are
					// deleted before the diagram itself.
					entity.Storage.Delete(entity.GetShapes()
						.Select(s => s.Item)
						.Where(i => i.Kind == ItemKind.CXN && i.GetShapes().All(s => entity.OriginKey.Equals(s.Diagram.OriginKey)))
						.ToList()
					);
				}

				entity.Storage.Delete(entity.PrimaryKey);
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
