/*
 * Turns marked folders in a storage into grouping diagrams and places them under a root diagram.
 * Run checks the configured types, picks the root diagram and walks the child folders of every
 * root folder. Each marked folder goes to ProcessFolderTree, which creates a grouping diagram with
 * a linked item and places a shape for that item on the parent diagram. It then places shapes for
 * the folder's auto-mount diagrams on the new grouping diagram and recurses into marked
 * sub-folders, passing the new diagram as their parent, so the nesting of grouping diagrams
 * follows the nesting of marked folders. Settings are read once in the constructor into read-only
 * fields that all steps share.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
	internal class CreateGroupingDiagramFromMarkedFolder : CustomStorageOperationBase
	{
		/// <summary>
		/// Report groups: the first heads information entries and every event-log message, the
		/// second heads the warning entry written when a child diagram is left unmounted.
		/// </summary>
		private const string GROUP__CREATE_GROUPING_DIAGRAM_FROM_MARKED_FOLDER            = "Create grouping diagram(s) from marked folder(s)";
		private const string GROUP__REJECT_MOUNTING_CHILD_DIAGRAM                         = "Reject mounting child diagram of marked folder to new grouping diagram to prevent multiple anchor points.";

		/// <summary>
		/// Arguments are the child diagram, the folder and the grouping diagram names, in that
		/// order; the next message takes only the folder name.
		/// </summary>
		private const string MESSAGE__MOUNT_CHILD_DIAGRAM                                 = "Mount child diagram '{0}' of marked folder '{1}' within new grouping diagram '{2}'.";
		private const string MESSAGE__PREPARE_NEW_GROUPING_DIAGRAM                        = "Create of new grouping diagram from marked folder '{0}'.";

		/// <summary>
		/// Missing keys fall back to the shown defaults, or to null for the origin key and the flag
		/// attribute. If settings itself is null, only the cultures and release behaviour are set,
		/// so Run stops at its first parameter check.
		/// </summary>
		public CreateGroupingDiagramFromMarkedFolder(IContext context, AmlOperationSetting settings)
		{
			if (settings != null)
			{
				KeyValueSetting setting;
				_rootDiagramType         = (settings.TryGetValue("RecognizeRootDiagramByType", out setting)    ? setting.Value             : "MTX_PROCESS_HOUSE");
				_rootDiagramOriginKey    = (settings.TryGetValue("RecognizeRootDiagramByOriginKey", out setting)  ? setting.Value             : null);
				_flagAttribute           = (settings.TryGetValue("RecognizeMarkedFolderByAttribute", out setting)  ? setting.Value             : null);
				_groupingDiagramType     = (settings.TryGetValue("GroupingDiagramType", out setting)              ? setting.Value             : "MTX_SUB_CATEGORY");
				_groupingItemType        = (settings.TryGetValue("GroupingItemType", out setting)                 ? setting.Value             : "OTX_SUB_CATEGORY");
				// Split() without arguments splits on whitespace, so "A B" yields two types; a
				// missing key becomes an empty array on the next line, and then no child diagram
				// matches for mounting.
				_autoMountDiagramTypes   = (settings.TryGetValue("AutoMountDiagramTypes", out setting)            ? setting.Value.Split()     : null);

				_autoMountDiagramTypes   = _autoMountDiagramTypes ?? new string[0];
			}

			// Marker lookups search the context's data cultures together with the invariant
			// culture.
			_cultures                    = context.DataCultures.AppendUnique(CultureInfo.InvariantCulture);
			_releaseBehaviour            = context.Behaviours.ReleaseBehaviour;
		}

		/// <summary>
		/// Places a shape for the grouping item on the parent diagram. The new shape's UID is the
		/// parent's current shape count plus one, e.g. 4 shapes give UID 5. Without a shape type
		/// for the pair of parent diagram type and item type, it only warns and returns, leaving
		/// the grouping diagram stored but not placed on the parent.
		/// </summary>
		private static void AddMountToGroupingDiagram(IStorage storage, ConverterOptions options, IMethod method, IDiagram parentDiagram, IDiagram catDiagram, IItem catDgmItem)
		{
			// parent diagram might change during iteration!
			int nMaxMountUID = parentDiagram.GetShapes().Count();

			IShapeType parentToCatDgmShapeType = method.GetShapeType(parentDiagram.Type, catDgmItem.Type);
			if (parentToCatDgmShapeType == null)
			{
				if (options != null)
					options.EventLog?.LogWarning(0, $"{GROUP__CREATE_GROUPING_DIAGRAM_FROM_MARKED_FOLDER}.  Unable to determine shape type for new grouping diagram from marked folder '{catDiagram.TryGetDebuggingName()}' of type '{catDiagram.Type}' with linked item '{catDgmItem.TryGetDebuggingName()}' of type '{catDgmItem.Type}'! Skip mounting to parent diagram '{parentDiagram.TryGetDebuggingName()}' of type '{parentDiagram.Type}'.");
				return;
			}

			// Only the IShape results of the creation are kept, and they are stored in one call
			// together with the parent diagram.
			IShape[] newShapeMap = method.CreateTransientNewShape(storage, parentToCatDgmShapeType, parentDiagram, ++nMaxMountUID, catDgmItem).OfType<IShape>().ToArray();
			storage.StoreWithDependencies(newShapeMap.Union<IStorable>(parentDiagram.YieldThis()));
		}

		/// <summary>
		/// Writes one report entry for a child diagram of a folder: a warning under the rejection
		/// group when reject is true, otherwise information. The properties describe the grouping
		/// diagram first, then the child diagram under the Linked names.
		/// </summary>
		private static void ReportDiagramToMount(ConverterOptions options, IFolder folder, IDiagram catDiagram, IDiagram childDgm, bool rejectToPreventMultipleAnchors)
		{
			options?.ReportLog?.Log(rejectToPreventMultipleAnchors ? ReportLogType.Warning : ReportLogType.Information, rejectToPreventMultipleAnchors ? GROUP__REJECT_MOUNTING_CHILD_DIAGRAM : GROUP__CREATE_GROUPING_DIAGRAM_FROM_MARKED_FOLDER, string.Format(MESSAGE__MOUNT_CHILD_DIAGRAM, childDgm.GetDebuggingName(), folder.GetDebuggingName(), catDiagram.GetDebuggingName()),
										new[]
										{
											new ReportLogMessageProperty("Classification",               "MountChildDiagram"),
											new ReportLogMessageProperty("RunTimeType",                  catDiagram.GetEntityTypeDebuggingName()),
											new ReportLogMessageProperty("EntityType",                   catDiagram.Type),
											new ReportLogMessageProperty("OriginKey",                    catDiagram.OriginKey),
											new ReportLogMessageProperty("OriginApp",                    catDiagram.OriginApp),
											new ReportLogMessageProperty("Name",                         catDiagram.TryGetDebuggingName()),
											new ReportLogMessageProperty("Diagram path",                 MountUnallocatedProcess.Path(folder)),

											new ReportLogMessageProperty("LinkedDiagramType",            childDgm.Type),
											new ReportLogMessageProperty("LinkedDiagramOriginKey",       childDgm.OriginKey),
											new ReportLogMessageProperty("LinkedDiagramOriginApp",       childDgm.OriginApp),
											new ReportLogMessageProperty("LinkedDiagramName",            childDgm.TryGetDebuggingName()),
											new ReportLogMessageProperty("LinkedDiagram path",           MountUnallocatedProcess.Path(childDgm)),
										});
		}

		/// <summary>
		/// Returns false with a logged error when a required type is blank or no root diagram is
		/// found. Otherwise it returns true only if at least one top-level marked folder was
		/// processed.
		/// </summary>
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			// The method supplies the shape types and the shape creation used by both mount steps.
			IMethod method = storage.GetFromApplicationLayerStorage<IMethod>(als => als.Context.Method);

			IDiagram catDiagram = null;
			if (string.IsNullOrWhiteSpace(_rootDiagramType))
			{
				options?.EventLog?.LogError(0, $"{GROUP__CREATE_GROUPING_DIAGRAM_FROM_MARKED_FOLDER}.  Parameter 'RootDiagramType' not maintained.");
				return false;
			}
			if (string.IsNullOrWhiteSpace(_groupingDiagramType))
			{
				options?.EventLog?.LogError(0, $"{GROUP__CREATE_GROUPING_DIAGRAM_FROM_MARKED_FOLDER}.  Parameter 'GroupingDiagramType' not maintained.");
				return false;
			}
			if (string.IsNullOrWhiteSpace(_groupingItemType))
			{
				options?.EventLog?.LogError(0, $"{GROUP__CREATE_GROUPING_DIAGRAM_FROM_MARKED_FOLDER}.  Parameter 'GroupingItemType' not maintained.");
				return false;
			}

			// Candidates are all diagrams of the root type. With no origin key configured the
			// first is taken; otherwise only one whose OriginKey equals the key is taken. For
			// example, key "K2" picks the candidate with OriginKey "K2", and no match leaves
			// catDiagram null.
			var rootDiagrams = storage.FindEntities(typeof(IDiagram).YieldThis(), null, _rootDiagramType.YieldThis()).OfType<IDiagram>();
			if (string.IsNullOrWhiteSpace(_rootDiagramOriginKey))
				catDiagram = rootDiagrams.FirstOrDefault();
			else if (rootDiagrams.IsNotEmpty())
				catDiagram = rootDiagrams.FirstOrDefault(d => d.OriginKey == _rootDiagramOriginKey);

			if (catDiagram == null)
			{
				options?.EventLog?.LogError(0, $"{GROUP__CREATE_GROUPING_DIAGRAM_FROM_MARKED_FOLDER}.  Unable to determine the root diagram of type '{_rootDiagramType}'. This can be a subsequent defect, triggered by a failed call of 'CreateProcessHouseAndCategories'");
				return false;
			}

			bool modified = false;

			// iterate into any sub process folder
			foreach (IFolder folder in storage.GetRootFolders().SelectMany(f => f.GetChildFolders()))
			{
				// if the folder is marked, process grouping of any sub process into it
				bool isFolderMarked = !string.IsNullOrWhiteSpace(folder.GetAttributes(_flagAttribute.YieldThis(), _cultures).FirstOrDefault()?.Value?.ToString());
				// A folder counts as marked when the first value found for the flag attribute is
				// non-blank text. Only direct children of root folders are tested here. Deeper
				// folders are reached only through a marked ancestor, so a marked folder below an
				// unmarked one is never processed.
				if (isFolderMarked)
					modified |= ProcessFolderTree(storage, options, method, catDiagram, folder);
			}

			return modified;
		}

		/// <summary>
		/// Returns true whenever both arguments are non-null, even if a mount step below only
		/// warned and skipped.
		/// </summary>
		private bool ProcessFolderTree(IStorage storage, ConverterOptions options, IMethod method, IDiagram parentDiagram, IFolder folder)
		{
			if (parentDiagram == null || folder == null)
				return false;

			// The three following calls all use the diagram and item created here, and the
			// recursion uses catDiagram as the parent for marked sub-folders, so this call must
			// come first.
			CreateGroupingDiagram(storage, options, folder, out IDiagram catDiagram, out IItem catDgmItem);
			AddMountToGroupingDiagram(storage, options, method, parentDiagram, catDiagram, catDgmItem);
			AddMountsToChildDiagrams(storage, options, method, folder, catDiagram);
			EvaluateChildFolders(storage, options, method, folder, catDiagram);

			return true;
		}

		/// <summary>
		/// Creates a grouping diagram under the folder and an item linked to it, and returns both
		/// through the out parameters after storing them.
		/// </summary>
		private void CreateGroupingDiagram(IStorage storage, ConverterOptions options, IFolder folder, out IDiagram catDiagram, out IItem catDgmItem)
		{
			// create a new diagram instance as a transient
			catDiagram = storage.CreateTransientDiagram().EnsureOriginKey();
			// The type is set before the attribute copy, since the copy keeps only attributes the
			// diagram allows.
			catDiagram.Type = _groupingDiagramType;

			// fill it with some entity attributes of the folder consistent with the diagram type
			foreach (IAttribute attribute in folder.GetAttributes())
			{
				if (catDiagram.IsAttributePossible(attribute.Type))
					catDiagram.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
			}

			// ...and make it visible
			catDiagram.SetAttributeValue("AT_STATE_1", "AVTX_SHOW");

			// finally mount it to the folder
			catDiagram.Parent = folder;

			options?.ReportLog?.Log(ReportLogType.Information, GROUP__CREATE_GROUPING_DIAGRAM_FROM_MARKED_FOLDER, string.Format(MESSAGE__PREPARE_NEW_GROUPING_DIAGRAM, folder.GetDebuggingName()),
									new[]
									{
										new ReportLogMessageProperty("Classification",        "PrepareNewGroupingDiagram(s)"),
										new ReportLogMessageProperty("RunTimeType",           catDiagram.GetEntityTypeDebuggingName()),
										new ReportLogMessageProperty("EntityType",            catDiagram.Type),
										new ReportLogMessageProperty("OriginKey",             catDiagram.OriginKey),
										new ReportLogMessageProperty("OriginApp",             catDiagram.OriginApp),
										new ReportLogMessageProperty("Name",                  catDiagram.TryGetDebuggingName()),
										new ReportLogMessageProperty("Diagram path",          MountUnallocatedProcess.Path(catDiagram)),
				                    });

			// create a grouping diagram item as a transient
			catDgmItem = storage.CreateTransientItem(ItemKind.OBJ).EnsureOriginKey();
			// The item is linked and filled only after the diagram is complete, so it receives the
			// folder's attributes and the AT_STATE_1 value wherever its own type allows them.
			catDgmItem.Type = _groupingItemType;

			// fill it with some entity attributes of the grouping diagram consistent with the item type
			catDgmItem.AddLinkedDiagram(catDiagram);
			foreach (IAttribute attribute in catDiagram.GetAttributes())
			{
				if (catDgmItem.IsAttributePossible(attribute.Type))
					catDgmItem.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
			}

			// Diagram and item are stored together in one call.
			storage.StoreWithDependencies(new IStorable[] { catDiagram, catDgmItem });
		}

		/// <summary>
		/// Gives each auto-mount diagram in the folder a container item and places that item as a
		/// shape on the grouping diagram. Shape UIDs continue from the grouping diagram's shape
		/// count, one per created shape; e.g. from 0 shapes, the first two mounts get UIDs 1 and 2.
		/// </summary>
		private void AddMountsToChildDiagrams(IStorage storage, ConverterOptions options, IMethod method, IFolder folder, IDiagram catDiagram)
		{
			// catDiagram might change during iteration!
			int nMaxMountUID = catDiagram.GetShapes().Count();

			// Candidates are the folder's direct child diagrams without association and release
			// cycle diagrams, limited to the configured auto-mount types; an empty type list
			// leaves no candidates.
			var containedDgms = folder.GetChildDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams()
											.Where(d => _autoMountDiagramTypes.Contains(d.Type));
			foreach (IDiagram dgm in containedDgms)
			{
				ReportDiagramToMount(options, folder, catDiagram, dgm, false);

				// find its item of the container type
				string elementContainerType = _releaseBehaviour.GetReleaseCycleElementType(dgm)?.ElementContainerType;
				// Without a container type from the release behaviour, MT_VAL_ADD_CHN_DGM diagrams
				// use OTX_MAIN_PROCESS and all other types use OTX_SUB_PROCESS.
				if (string.IsNullOrWhiteSpace(elementContainerType))
				{
					if (dgm.Type == "MT_VAL_ADD_CHN_DGM")
						elementContainerType	= "OTX_MAIN_PROCESS";
					else
						elementContainerType	= "OTX_SUB_PROCESS";
				}

				// find linked item of the container type
				var linkedItems = dgm.GetLinkedItems().Where(d => d.Type == elementContainerType);
				// Count and FirstOrDefault each enumerate the query; with several matches only a
				// warning is written and the first item is used.
				if (linkedItems.Count() > 1 && options != null)
					options.EventLog?.LogWarning(0, $"{GROUP__CREATE_GROUPING_DIAGRAM_FROM_MARKED_FOLDER}.  Folder contained diagram to mount '{dgm.TryGetDebuggingName()}' has more than one linked element container item! Use first.");
				IItem elementItem = linkedItems.FirstOrDefault();

				// With no linked container item, a new one is created, linked, typed, filled with
				// the diagram's permitted attributes and stored right away.
				if (elementItem == null)
				{
					elementItem = storage.CreateTransientItem(ItemKind.OBJ).EnsureOriginKey();
					elementItem.AddLinkedDiagram(dgm);
					elementItem.Type = elementContainerType;
					foreach (IAttribute attribute in dgm.GetAttributes())
					{
						if (elementItem.IsAttributePossible(attribute.Type))
							elementItem.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
					}

					storage.StoreWithDependencies(elementItem);
				}
				else
					elementItem.EnsureOriginKey();

				// An item with any CTX_CONTAINS source item counts as already mounted and gets no
				// new shape, so the diagram keeps a single anchor point. The rejection warning
				// follows the information entry written earlier only when the item also has
				// shapes.
				bool isAlreadyMounted = elementItem.GetSourceItems(new[] { "CTX_CONTAINS" }).IsNotEmpty();
				if (isAlreadyMounted)
				{
					if (elementItem.GetShapes().IsNotEmpty())
						ReportDiagramToMount(options, folder, catDiagram, dgm, true);
				}
				else
				{
					// get possible shape type to any child diagram element
					IShapeType catDiagramToChildItemShapeType = method.GetShapeType(catDiagram.Type, elementItem.Type);
					// A missing shape type skips just this diagram; the loop goes on with the
					// rest.
					if (catDiagramToChildItemShapeType == null)
					{
						if (options != null)
							options.EventLog?.LogWarning(0, $"{GROUP__CREATE_GROUPING_DIAGRAM_FROM_MARKED_FOLDER}.  Unable to determine shape type for folder contained diagram to mount '{dgm.TryGetDebuggingName()}' of type '{dgm.Type}' with linked item '{elementItem.TryGetDebuggingName()}' of type '{elementItem.Type}'! Skip mounting to parent diagram '{catDiagram.TryGetDebuggingName()}' of type '{catDiagram.Type}'.");
						continue;
					}

					// A shape of this type whose diagram has the grouping diagram's OriginKey
					// blocks a duplicate mount.
					IShape alreadyMountedShape = elementItem.GetShapes(catDiagramToChildItemShapeType.Name).FirstOrDefault(s => s.Diagram.OriginKey == catDiagram.OriginKey);
					if (alreadyMountedShape == null)
					{
						// The pre-increment gives each new shape the next UID.
						IShape[] newShapeMap = method.CreateTransientNewShape(storage, catDiagramToChildItemShapeType, catDiagram, ++nMaxMountUID, elementItem).OfType<IShape>().ToArray();
						storage.StoreWithDependencies(newShapeMap.Union<IStorable>(catDiagram.YieldThis()));
					}
				}
			}
		}

		/// <summary>
		/// Repeats the marker test for each direct sub-folder and recurses into marked ones. Their
		/// results are ignored, so only top-level folders decide what Run returns.
		/// </summary>
		private void EvaluateChildFolders(IStorage storage, ConverterOptions options, IMethod method, IFolder folder, IDiagram catDiagram)
		{
			// iterate into any sub process folder
			foreach (IFolder subFolder in folder.GetChildFolders())
			{
				// if the folder is marked, process grouping of any sub process into it
				bool isFolderMarked = !string.IsNullOrWhiteSpace(subFolder.GetAttributes(_flagAttribute.YieldThis(), _cultures).FirstOrDefault()?.Value?.ToString());
				if (isFolderMarked)
					ProcessFolderTree(storage, options, method, catDiagram, subFolder);
			}
		}

		/// <summary>
		/// Name of the attribute whose non-blank value marks a folder.
		/// </summary>
		private readonly string   _flagAttribute;
		private readonly string   _rootDiagramType;
		/// <summary>
		/// Optional key used to choose one diagram among several of the root type.
		/// </summary>
		private readonly string   _rootDiagramOriginKey;
		private readonly string   _groupingDiagramType;
		private readonly string   _groupingItemType;

		/// <summary>
		/// Diagram types whose diagrams are placed on a folder's grouping diagram.
		/// </summary>
		private readonly string[] _autoMountDiagramTypes;

		private readonly IEnumerable<CultureInfo>   _cultures;

		/// <summary>
		/// Supplies the container item type for each child diagram before the fallback types apply.
		/// </summary>
		private readonly ReleaseCycleBehaviourBase  _releaseBehaviour;
	}
}
