/*
 * Removes folders while keeping their content. Before a folder is deleted, its child diagrams,
 * folders and items are detached by clearing Parent. The entity Run targets the child folders of a
 * folder, or the parent folder of an item or diagram. The storage Run targets every folder in the
 * storage. PerformDrop runs the nested OrderedEntries on each folder first, then lets Mode and
 * their result decide whether the delete happens.
 */
using System.Linq;
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
	/// <summary>Converter mapping class</summary>
	public class DropFolder : ConverterEntry, IConverterBox
	{
		public DropFolder()
		{
			Mode = ConversionMode.RunAfterNestedOperations;
		}

		[XmlAttribute]
		[DefaultValue(ConversionMode.RunAfterNestedOperations)]
		public ConversionMode Mode { get; set; }

		[XmlElement(typeof(AmlOperation), ElementName = "AmlEntityOperation")]
		[XmlElement(typeof(ConversionGroup), ElementName = "ConversionGroup")]
		[XmlElement(typeof(ConvertDiagram), ElementName = "ConvertDiagram")]
		[XmlElement(typeof(ConvertItem), ElementName = "ConvertItem")]
		[XmlElement(typeof(CustomOperation), ElementName = "CustomEntityOperation")]
		[XmlElement(typeof(DropDiagram), ElementName = "DropDiagram")]
		[XmlElement(typeof(DropFolder), ElementName = "DropFolder")]
		[XmlElement(typeof(DropItem), ElementName = "DropItem")]
		[XmlElement(typeof(SelectItem), ElementName = "SelectItem")]
		[XmlElement(typeof(SelectWithAttribute), ElementName = "SelectWithAttribute")]
		[XmlElement(typeof(SelectDiagram), ElementName = "SelectDiagram")]
		public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

		public override bool Run(IEntity context, ConverterOptions options)
		{
			var relevantFolders = Enumerable.Empty<IFolder>();

			// A folder context drops its subfolders, not itself. An item or diagram drops the
			// folder that holds it, while other entities or a missing parent give false.
			if (context is IFolder)
			{
				relevantFolders = ((IFolder)context).GetChildFolders();
			}
			else
			{
				var parent = (IFolder)null;
				if (context is IItem)
					parent = ((IItem)context).Parent;
				else if (context is IDiagram)
					parent = ((IDiagram)context).Parent;

				if (parent != null)
				{
					relevantFolders = parent.YieldThis();
				}
			}

			if (relevantFolders.Count() == 0)
			{
				return false;
			}

			// The targets are copied into a list before any folder is changed or deleted.
			foreach (var f in relevantFolders.ToList())
			{
				PerformDrop(f, options);
			}

			// True is returned as soon as targets exist, even when Mode kept every folder.
			return true;
		}

		public override bool Run(IStorage context, ConverterOptions options)
		{
			var folders = context.FindEntities(new[] { typeof(IFolder) }, null, null, null, null, null, null, null, null, LastVersionStrategy.DetectFromRole, PermissionType.None)
				.OfType<IFolder>()
				.ToList();
			if (folders.Count() == 0)
			{
				return false;
			}

			foreach (var f in folders)
			{
				PerformDrop(f, options);
			}

			return true;
		}

		/// <summary>
		/// Returns nothing, so neither Run can tell whether a folder was actually deleted.
		/// </summary>
		private void PerformDrop(IFolder entity, ConverterOptions options)
		{
			bool nestedOpResult = false;

			foreach (var innerEntry in OrderedEntries)
			{
				if (innerEntry.Run(entity, options))
				{
					nestedOpResult = true;
				}
			}

			if (
				Mode.In(new[] { ConversionMode.RunAfterNestedOperations, ConversionMode.RunBeforeNestedOperations}) || //shall be executed always
				(Mode == ConversionMode.RequireNestedOperationResults && nestedOpResult) || //shall only execute if some of the inner conversions are done
				(Mode == ConversionMode.NoneNestedOperationResults && !nestedOpResult)   //shall only execute if none of the inner conversions are done
				)
			{
				// Children are detached rather than deleted, so they stay in the storage with no
				// parent.
				foreach (var diag in entity.GetChildDiagrams())
				{
					diag.Parent = null;
				}
				foreach (var fold in entity.GetChildFolders())
				{
					fold.Parent = null;
				}
				foreach (var item in entity.GetChildItems())
				{
					item.Parent = null;
				}

				entity.Storage.Delete(entity.PrimaryKey);
			}
		}
	}
}
