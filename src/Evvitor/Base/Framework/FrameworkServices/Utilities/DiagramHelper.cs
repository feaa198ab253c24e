/*
 * Static helpers around diagrams. Shape-count checks compare a count against two settings read
 * through the service locator. Deletion collects a diagram's shapes and, under conditions, the
 * items behind them. Layouts are looked up in the context or in application-layer storage. Editor
 * markup has its shape, link and model references rewritten to element container origin keys.
 * Rendered images are stored as UTF-16 text in files whose origin keys are recorded per attribute
 * type and culture through RelatedEntitiesContext.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	public static class DiagramHelper
	{
		/// <summary>
		/// A null diagram counts as below the limit; otherwise the shape count goes to
		/// ShapeCountMaximumThresholdReached.
		/// </summary>
		public static bool DiagramMaximumThresholdReached(this IDiagram diagram)
		{
			if (diagram == null)
			{
				return false;
			}

			var count = diagram.GetShapes().Count();

			return ShapeCountMaximumThresholdReached(count);
		}

		/// <summary>
		/// Same as the maximum check, but against the plain warning threshold.
		/// </summary>
		public static bool DiagramWarningThresholdReached(this IDiagram diagram)
		{
			if (diagram == null)
			{
				return false;
			}

			var count = diagram.GetShapes().Count();

			return ShapeCountWarningThresholdReached(count);
		}

		/// <summary>
		/// Does handle ElementContainers.
		/// </summary>
		/// <remarks> the whole "content" of a deleted Diagram (i.e. the shapes) must be deleted as well, because the items 
		/// are not necessarily referenced by other diagrams. Consequent: items will be lost, because the diagram-hierarchy 
		/// is based on parent-child relations and not simply by sharing of an entity </remarks>
		public static IEnumerable<IEntity> GetDiagramContentToDelete(this IDiagram diagram)
		{
			// The set keeps each entity once and is itself the returned sequence.
			var entityToDelete = new HashSet<IEntity>();
			foreach (var shape in diagram.GetShapes())
			{
				entityToDelete.Add(shape);

				// An item is considered only when its shapes satisfy One(); otherwise only the
				// shape is collected.
				if (shape.Item != null && shape.Item.GetShapes().One())
				{
					// Items of kind CXN skip both checks below and are always collected with their
					// shape.
					if (shape.Item.Kind != ItemKind.CXN)
					{
						// Shapes that are not structure building, or that are interface shapes,
						// leave their item in place.
						if (!shape.IsStructureBuilding() || shape.IsInterfaceShape())
						{
							continue;
						}

						// If the item still has linked diagrams with any shapes, not counting
						// association and release-cycle diagrams, the item is kept.
						if (shape.Item.GetLinkedDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams().SelectMany(d => d.GetShapes()).Any())
						{
							continue;
						}
					}

					entityToDelete.Add(shape.Item);
				}
			}

			return entityToDelete;
		}

		public static Layout GetLayout(string layoutKey, IContext context)
		{
			if (context == null)
			{
				return null;
			}

			// The context's own layout config wins; the config of the application-layer storage
			// context is only the fallback.
			var layoutConfig = context.LayoutConfig ?? StorageUtility.GetFromApplicationLayerStorage(context.Storage, als => als.Context.LayoutConfig);
			if (layoutConfig == null)
			{
				return null;
			}

			// An unknown key leaves layout at null, which is then returned.
			layoutConfig.Layouts.TryGetValue(layoutKey, out var layout);
			return layout;
		}

		public static bool ShapeCountMaximumThresholdReached(int shapeCount)
		{
			// A missing settings service or a non-numeric value falls back to the defaults. With
			// threshold 1000 and range 250, the result is true from 1251 shapes on.
			var setting = ServiceLocator.Current.GetService<ISettingsService>();
			if (!int.TryParse(setting?.GetValue("Evvitor.General.NumberOfShapesWarningThreshold", "1000"), out var warningThreshold))
			{
				warningThreshold = 1000;
			}
			if (!int.TryParse(setting?.GetValue("Evvitor.General.NumberOfShapesWarningRange", "250"), out var range))
			{
				range = 250;
			}

			return shapeCount > warningThreshold + range;
		}

		public static bool ShapeCountWarningThresholdReached(int shapeCount)
		{
			// The comparison is strict, so with the default 1000, a count of 1000 gives false and
			// 1001 gives true.
			var setting = ServiceLocator.Current.GetService<ISettingsService>();
			if (!int.TryParse(setting?.GetValue("Evvitor.General.NumberOfShapesWarningThreshold", "1000"), out var warningThreshold))
			{
				warningThreshold = 1000;
			}

			return shapeCount > warningThreshold;
		}


		public static string UpdateEditorGraphicNameDisplayReferences(string xmlAttributeValue, IContext context)
		{
			// replaces all data-pz-shape-id and data-pz-link-id references with the origin key of their element container (if there is one)
			// this also affects all occurences of ATL_000001:xxx that denote model references in speech bubbles
			if (string.IsNullOrEmpty(xmlAttributeValue) || context == null)
			{
				return xmlAttributeValue;
			}

			// Both replacements rebuild each match as group 1, then =", then group 2 resolved to
			// its element container key, then a closing quote.
			var dataPzShapeIdRegex = new DataPzShapeIdRegex();
			var dataPzLinkIdRegex = new DataPzLinkIdRegex();
			// Matches attribute type keys starting with AT_, ATX_ or ATL_, followed by a colon and a
			// hexadecimal origin key with dashes.
			var modelReference = new Regex("(?<attributeType>AT[XL]?_[A-Z0-9_]+):(?<originKey>[a-fA-F0-9\\-]+)");

			// replace the data pz shape references first
			xmlAttributeValue = dataPzShapeIdRegex.Replace(xmlAttributeValue, match => (match.Groups[1].Value + "=\"" + ToElementContainerOriginKey(match.Groups[2].Value, context) + "\""));

			// then replace the link references
			xmlAttributeValue = dataPzLinkIdRegex.Replace(xmlAttributeValue, match => (match.Groups[1].Value + "=\"" + ToElementContainerOriginKey(match.Groups[2].Value, context) + "\""));

			// now replace the model references
			xmlAttributeValue = modelReference.Replace(xmlAttributeValue, match =>
				match.Groups["attributeType"].Value + ":" + ToElementContainerOriginKey(match.Groups["originKey"].Value, context));

			return xmlAttributeValue;
		}

		/// <summary>
		/// The lookup runs in order: load the entity by origin key, then ask the release behaviour
		/// for its element container. If there is no entity, no behaviour or no container, the
		/// input key comes back unchanged.
		/// </summary>
		internal static string ToElementContainerOriginKey(string originKey, IContext context)
		{
			var storable = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, originKey);
			if (storable == null)
			{
				return originKey;
			}
			var elementContainer = context.Behaviours.ReleaseBehaviour?.GetElementContainer(storable);
			if (elementContainer == null)
			{
				return originKey;
			}
			return elementContainer.OriginKey;
		}

		public static IItem GetLinkedObjectItem(this IDiagram diagram)
		{
			if (diagram == null)
			{
				return null;
			}

			// The tag-free list is kept separately because the version lookup below ignores the
			// element-type filter.
			var excludeTags = diagram.GetLinkedItems().ExcludeTags();
			var items = excludeTags;

			var ruleSet = StorageUtility.GetFromApplicationLayerStorage(diagram.Storage, s => s.Context.RuleSet);
			var elementType = ruleSet.GetElementType(diagram);
			if (elementType != null)
			{
				// Only items whose type is mapped by the diagram's element type remain; with no
				// element type, all non-tag items stay.
				items = items.Where(i => elementType.Mappings.ContainsKey(i.Type));
			}

			var releaseBehaviour = StorageUtility.GetFromApplicationLayerStorage(diagram.Storage, s => s.Context.Behaviours)?.ReleaseBehaviour;
			// Without a release behaviour, or without a release-cycle element type, the first
			// filtered item is the answer.
			if (releaseBehaviour == null)
			{
				return items.FirstOrDefault();
			}


			var elementContainerType = releaseBehaviour.GetReleaseCycleElementType(diagram);
			if (elementContainerType == null)
			{
				return items.FirstOrDefault();
			}


			// check if we have a version container to determine whether we should return an older version of the model
			if (elementContainerType.SupportsVersions && elementContainerType.IsVersionEntity(diagram))
			{
				// diagram is an object/entity
				return excludeTags.FirstOrDefault(i => i.Type == elementContainerType.ElementContainerType);
			}

			return items.FirstOrDefault();
		}

		public static string GetStringFromFileRelatedAttribute(this IDiagram diagram, string attributeType,
			CultureInfo culture)
		{
			// The file's bytes are decoded as UTF-16, matching the encoding used by
			// SetStringToFileRelatedAttribute; null is returned when no file exists.
			var originKey = RelatedEntitiesContext.GetOriginKey(diagram, attributeType, culture);
			var file = diagram.Storage.LoadByOriginKey<IFile>(originKey);

			return file == null ? null : Encoding.Unicode.GetString(file.GetData());
		}

		/// <param name="extension">load "svg" by default or "png"</param>
		public static void SetStringToFileRelatedAttribute(this IDiagram diagram, string attributeType, CultureInfo culture, string @string, string @extension = "svg")
		{
			var originKey = RelatedEntitiesContext.GetOriginKey(diagram, attributeType, culture);
			var file = diagram.Storage.LoadByOriginKey<IFile>(originKey);
			// Any existing file is removed first. Blank input therefore clears the attribute,
			// because file stays null and a null origin key is recorded.
			if (file != null)
			{
				diagram.Storage.Delete(file.PrimaryKey);
			}

			file = null;
			if (!string.IsNullOrWhiteSpace(@string))
			{
				// EnsureOriginKey gives the new file a key that can be recorded at the end.
				file = diagram.Storage.CreateTransientFile(attributeType, Encoding.Unicode.GetBytes(@string)).EnsureOriginKey();

				file.Type = "FTX_RENDERED_IMAGE";
				var method = StorageUtility.GetFromApplicationLayerStorage(diagram.Storage, s => s.Context.Method);
				// The extension is matched case-insensitively against the MIME types of the
				// FTX_RENDERED_IMAGE file type. For example, "PNG" finds a "png" entry. With no
				// match, the file is labelled svg.
				var mimeType = method.FileTypes["FTX_RENDERED_IMAGE"].MimeTypes
					.FirstOrDefault(x => x.Extension.Equals(extension, System.StringComparison.OrdinalIgnoreCase));
				if (mimeType != null)
				{
					file.Extension = mimeType.Extension;
					file.MimeType = mimeType.MimeType;
				}
				else
				{
					file.Extension = "svg";
					file.MimeType = "image/svg+xml";
				}

				diagram.Storage.StoreWithDependencies(file);
			}

			RelatedEntitiesContext.SetOriginKeys(diagram, attributeType, culture, file?.OriginKey);
		}
	}
}
