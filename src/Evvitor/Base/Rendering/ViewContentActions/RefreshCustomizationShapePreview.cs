/*
 * Renders a preview PNG of a customization shape type and stores it as a link attribute on the
 * property sheet. CanExecute admits only shape-type entities with a usable name, geometry and
 * positive size. Execute deletes the previous preview file and temporarily renames the shape type
 * to a fresh STX_ name. It then configures that type and builds a transient shape, diagram and
 * item to render through RenderShapeType. Finally it deletes those transients, links the new image
 * and restores the original name when the ResetScope ends.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services.Customizations;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Method;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Canvas;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Base.Rendering.ViewContentActions
{
	public class RefreshCustomizationShapePreview : IViewContentAction
	{
		/// <summary>
		/// The renderer receives these options as named entries; Rounding comes from the diagram's
		/// CurvatureSize, while ContextToken, Log and Method come from the token.
		/// </summary>
		private static SortedDictionary<string, object> CreateRenderingOptions(IDiagram diagram, ContextToken token)
		{
			var renderingOptions = new SortedDictionary<string, object>
			{
				["BackgroundColor"] = null,
				["LaneStrokeColor"] = Color.Gray,
				["Rounding"] = diagram.CurvatureSize,
				["ContextToken"] = token,
				["NoAssignmentSymbol"] = true,
				["RelativeAssignmentSymbolPath"] = null,
				["AssignmentSymbolPixelSize"] = Size.Empty,
				["IgnoredAssignmentModelTypes"] = new string[] { "MT_FUNC_ALLOC_DGM", "MT_USE_CSE_DGM_UML" },
				["DiagramDisplayFlags"] = null,
				["CustomRenderer"] = null,
				["Log"] = token.Context.EventLog,
				["ThrowsExceptions"] = true,
				["AutoLinebreakCharacterCount"] = 0,
				["RemoveLinebreaks"] = false,
				["OpenExternalLinkInsteadOfDetailContentIfNoAssigmentExists"] = false,
				["MultiAssignmentPopupDisplayModelType"] = true,
				["Method"] = token.Context.Method
			};

			return renderingOptions;
		}

		/// <summary>
		/// The predicate shows only shapes whose OriginKey equals the requested shape's, so the
		/// generated diagram should hold just that shape; an empty array signals that it does not.
		/// </summary>
		private static byte[] RenderShapeType(IShape shape, ContextToken token)
		{
			var canvas = CanvasFactory.CreateCanvas("PNG");
			var generatedDiagram = new RenderDiagram(shape.Diagram, token.Context.Method, shape.Diagram.Type, null, (IShape s) =>
			{
				if (s.OriginKey.Equals(shape.OriginKey))
					return LayoutingHelper.RenderShapePredicate.Show;
				return LayoutingHelper.RenderShapePredicate.Hide;
			}, null, true, true);
			var shape1 = generatedDiagram.GetShapes().FirstOrDefault();
			if (shape1 == null)
				return new byte[0];

			// Guards against the first generated shape being a different one, which would
			// otherwise be rendered in its place.
			if (!shape1.OriginKey.Equals(shape.OriginKey))
				return new byte[0];

			// The lone shape is placed at the canvas origin and the diagram is flagged as laid out
			// before rendering.
			shape1.Position = new PointF(0f, 0f);
			generatedDiagram.IsLayouted = true;

			SortedDictionary<string, object> renderingOptions = CreateRenderingOptions(generatedDiagram, token);
			FontInfo font;
			// The Font exists only to derive a FontInfo and is disposed as soon as the conversion
			// is done.
			using (var defaultFont = new Font("Arial", 8))
				font = FontInfo.FromFont(defaultFont);

			IDiagramLayoutControlling result;
			var rendering = DiagramRendererFactory.CreateDiagramRenderer(null, _ => true, renderingOptions);
			rendering.Render(
			    canvas, generatedDiagram, token.Context.Method,
			    font, CultureInfo.CurrentCulture,
			    true,
			    out result,
			    false, false);

			// The canvas was created for "PNG", so these bytes are what Execute later stores as
			// preview.png with type image/png.
			var bmpMemoryStream = new MemoryStream();
			canvas.SaveImage(bmpMemoryStream, 1f, canvas.Bounds, null, true, false, generatedDiagram);
			bmpMemoryStream.Position = 0;

			return  bmpMemoryStream.ToByteArray();
		}

		/// <summary>
		/// Returns true only if the entity is a customization shape type, the name is non-blank and
		/// has an accepted form, the geometry is non-blank, and height and width are both positive.
		/// </summary>
		public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
		{
			var propSheet = selection.FacetView.DataSource.GetProxy(selection).PrimaryEntity;

			if (!"OTX_CUSTOMIZATION_SHAPE_TYPE".Equals(propSheet.Type))
				return false;

			var regEx = new ShapeTypeNameRegex();
			var name = propSheet.GetAttributeValue<string>("ATX_CUSTOMIZATION_SHAPE_TYPE");
			// A name such as "ST_BOX" passes on its prefix alone; names without the ST_ or STX_
			// prefix must match ShapeTypeNameRegex.
			if (string.IsNullOrWhiteSpace(name) || (!name.StartsWith("ST_", StringComparison.Ordinal) && !name.StartsWith("STX_", StringComparison.Ordinal) && !regEx.IsMatch(name)))
				return false;

			var geometryData = propSheet.GetAttributeValue<string>("ATX_CUSTOMIZATION_SHAPE_GEOMETRY");
			if (string.IsNullOrWhiteSpace(geometryData))
				return false;

			var height = propSheet.GetAttributeValue<float>("ATX_CUSTOMIZATION_SHAPE_HEIGHT");
			var width = propSheet.GetAttributeValue<float>("ATX_CUSTOMIZATION_SHAPE_WIDTH");

			// float.Epsilon is the smallest positive float, so a width of 0 or any negative value
			// fails while 0.5 passes.
			return height >= float.Epsilon && width >= float.Epsilon;
		}

		public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
		{
			var proxy = selection.FacetView.DataSource.GetProxy(selection);

			var shapeTypeName = proxy.PrimaryEntity.GetAttributeValue<string>("ATX_CUSTOMIZATION_SHAPE_TYPE");

			ShapeTypeCustomization customization = new ShapeTypeCustomization();

			// The scope holds a callback that writes the original name back, and the using block
			// disposes it when the block is left.
			using (new ResetScope(() => proxy.PrimaryEntity.SetAttributeValue("ATX_CUSTOMIZATION_SHAPE_TYPE", shapeTypeName)))
			{
				// Release unused linked image from propertysheet
				var links = proxy.PrimaryEntity.GetAttributeValue<LinksValue>("ATX_CUSTOMIZATION_SHAPE_PREVIEW") ?? new LinksValue();
				// Only the first link is removed, and its file is deleted only if storage finds
				// one under the link's Locator.
				Link oldImageLink = new Link();
				if (links.Links.IsNotEmpty())
				{
					oldImageLink = links.Links.First();

					links.RemoveLink(oldImageLink.FileProtocolKey, oldImageLink.Locator, oldImageLink.Title);

					var oldFile = selection.Token.Context.Storage.LoadByOriginKey<IFile>(oldImageLink.Locator);

					if (oldFile != null)
						selection.Token.Context.Storage.Delete(oldFile.PrimaryKey);
				}

				// Render image
				var imageBytes = new byte[0];

				// To avoid conflicts, create a new shape type name
				var shapeTypeNameHelper = "STX_" + Guid.NewGuid().ToString().ToUpper();
				// Each call uses a new GUID-based name, and Configure registers the customization
				// under that name rather than the original one.
				proxy.PrimaryEntity.SetAttributeValue("ATX_CUSTOMIZATION_SHAPE_TYPE", shapeTypeNameHelper);

				// If Configure returns false, nothing is rendered, imageBytes stays empty, and the
				// links are saved without the old preview.
				if (customization.Configure(selection.Token.Context, proxy.PrimaryEntity))
				{
					// Create transient shape that will show the new shape type

					var shape = selection.Token.Context.Storage.CreateTransientShape();
					shape.Type = shapeTypeNameHelper;

					// If created transient and empty symbol-assignmented entities are deleted during render progress, they are stored anyway.

					IDiagram diagram = selection.Token.Context.Storage.CreateTransientDiagram();
					// Uses the first diagram type key, or an empty string when the method defines
					// none.
					diagram.Type = selection.Token.Context.Method.DiagramTypes.Keys.FirstOrDefault() ?? string.Empty;

					IItem item = selection.Token.Context.Storage.CreateTransientItem(ItemKind.OBJ);
					// When no item type has DefaultKind OBJ, FirstOrDefault yields a default pair
					// whose Key is null, hence the empty-string fallback.
					item.Type = selection.Token.Context.Method.ItemTypes.FirstOrDefault(t => t.Value.DefaultKind == ItemKind.OBJ).Key ?? string.Empty;

					shape.Diagram = diagram;
					shape.Item = item;
					MethodHelper.SetShapeFromShapeType(selection.Token.Context.Method, shape);

					var shapeType = MethodHelper.GetShapeType(selection.Token.Context.Method, shapeTypeNameHelper);

					// Shape must show something (e.g. assignment text)
					foreach (var attributeDisplay in shapeType.DefaultAttributeDisplay)
						item.SetTransientAttributeValue(attributeDisplay.Type, (_) => attributeDisplay.Type);

					// By now each default attribute display has been given its own type name as
					// its value, so the shape has text to show.
					imageBytes = RenderShapeType(shape, selection.Token);

					// Now clean up
					selection.Token.Context.Storage.Delete(shape.PrimaryKey);
					selection.Token.Context.Storage.Delete(diagram.PrimaryKey);
					// All three transients are deleted after rendering.
					selection.Token.Context.Storage.Delete(item.PrimaryKey);

					(selection.Token.Context.Method as Evvitor.Base.Framework.FrameworkServices.Configuration.Method.Method).OrderedShapeTypes.Remove(shapeType as ShapeType);
				}

				// Set new image as propertysheet-attribute value

				if ((imageBytes?.Length ?? 0) > 0)
				{
					// A file is created only when rendering produced bytes, so an empty render
					// leaves the entity with no preview link.
					var file = selection.Token.Context.Storage.CreateTransientFile("preview.png", imageBytes);
					file.Type = "FTX_IMAGE";
					selection.Token.Context.Storage.StoreWithDependencies(file);

					selection.Token.Context.FileProtocols.TryGetProtocol("Storage", out IFileProtocol fileProtocol);
					// The locator is the file's origin key, which is how the removal step above
					// finds the old file to delete on the next run.
					links.AddLink(fileProtocol, "preview", file.EnsureOriginKey().OriginKey, "image/png");
				}

				// Written back in every case, so the removal of the old link persists even when no
				// new image was added.
				proxy.PrimaryEntity.SetAttributeValue("ATX_CUSTOMIZATION_SHAPE_PREVIEW", links);
			}

			// The current selection is passed twice via YieldThis.
			return new ViewContentActionResult(
				selection.YieldThis(),
				selection.YieldThis(),
				null, null,
				false, null, false, false, null);
		}
	}
}
