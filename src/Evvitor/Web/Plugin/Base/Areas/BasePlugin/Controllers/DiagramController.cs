namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
	using Evvitor.Base.Canvas;
	using Evvitor.Base.Framework;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Storage;
	using Evvitor.Base.Framework.Utilities;
	using Evvitor.Base.Rendering;
	using Evvitor.Base.WebUtilities;
	using System;
	using System.Drawing.Imaging;
	using System.Globalization;
	using System.IO;
	using System.Web;
	using System.Web.Mvc;

	/// <summary>
	/// Renders the diagram of a selection and hands out stored or rendered SVG graphics, as SVG or
	/// converted to the requested image type. Other controllers create it for the current request
	/// (REST rendering, the diagram editing operations).
	/// </summary>
	public class DiagramController : Controller
	{
		/// <summary>
		/// The diagram of the selected element, or null when the selection has none.
		/// </summary>
		public static IDiagram GetDiagram(FacetViewSelection selection)
		{
			return selection?.FacetView?.DataSource?.GetProxy(selection)?.GetMappedDiagram();
		}

		/// <summary>
		/// The graphic stored for a layout of the diagram (in the culture, else culture invariant),
		/// or null when none is stored. <paramref name="attributeType"/> is the attribute that holds it.
		/// </summary>
		public static string GetStoredSVG(IContext context, bool isPublicRequest, IDiagram diagram, string layoutKey, CultureInfo culture, out string attributeType)
		{
			attributeType = StorageAttributes.SAVED_DIAGRAM_SVG_RELATED_PREFIX + layoutKey;
			if (context == null || diagram == null || string.IsNullOrWhiteSpace(layoutKey))
			{
				return null;
			}

			return diagram.GetStringFromFileRelatedAttribute(attributeType, culture ?? CultureInfo.InvariantCulture)
				?? diagram.GetStringFromFileRelatedAttribute(attributeType, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Renders the diagram of the selection with the layout <paramref name="renderMode"/> (the
		/// diagram's default layout when none is given) into the format <paramref name="render"/>.
		/// </summary>
		public ActionResult Diagram(FacetViewSelection selection, string render, string renderMode)
		{
			var diagram = GetDiagram(selection);
			if (diagram == null)
			{
				return HttpNotFound();
			}

			var canvas = CanvasFactory.CreateCanvas(string.IsNullOrWhiteSpace(render) ? "svg" : render);
			using (Stream outputStream = LayoutingHelper.RenderToStream(new LayoutingHelper.RenderParams
				{
					extension = string.IsNullOrWhiteSpace(render) ? "svg" : render,
					diagram = diagram,
					culture = CultureInfo.CurrentUICulture,
					canvas = canvas,
					render = string.IsNullOrWhiteSpace(renderMode) ? null : renderMode,
					token = selection.Token,
					usePrepare = false,
					saveImage = WebApplication.Current.SaveImage,
					properties = WebApplication.Current.Properties,
					eventLog = WebApplication.Current.EventLog
				},
				selection.Token.Context.Method,
				out var _))
			{
				if (outputStream == null)
				{
					return new HttpStatusCodeResult(500, "There was an error in rendering the diagram!");
				}

				if (canvas.HasBinaryResult)
				{
					return new FileContentResult(StreamUtility.ToByteArray(outputStream), canvas.ContentType);
				}

				using (var reader = new StreamReader(outputStream))
				{
					// A request of the access role or of an unknown role (no user) is not public, as for the REST rendering.
					return GetSVGImage(!CommonUtility.In<Role>(selection.Token.Role, Role.Access, Role.Unknown), reader.ReadToEnd(), canvas.ContentType, CultureInfo.CurrentUICulture, diagram, selection.Token);
				}
			}
		}

		/// <summary>
		/// The SVG as a result of the content type; an empty SVG gives a 404 result.
		/// </summary>
		public ActionResult GetSVGImage(bool isPublicRequest, string svg, string contentType, CultureInfo culture, IDiagram diagram, ContextToken token)
		{
			return TryGetSVGImage(isPublicRequest, svg, contentType, culture, diagram, token, out var result) ? result : HttpNotFound();
		}

		/// <summary>
		/// Gives the SVG as it is for an SVG content type, otherwise drawn into an image of the
		/// content type (PNG, JPEG, GIF, BMP). A public request may be cached by proxies, any other
		/// only by the browser. False for an empty SVG.
		/// </summary>
		public bool TryGetSVGImage(bool isPublicRequest, string svg, string contentType, CultureInfo culture, IDiagram diagram, ContextToken token, out ActionResult result)
		{
			result = null;
			if (string.IsNullOrWhiteSpace(svg))
			{
				return false;
			}

			Response?.Cache.SetCacheability(isPublicRequest ? HttpCacheability.Public : HttpCacheability.Private);

			if (string.IsNullOrEmpty(contentType) || contentType.StartsWith("image/svg", StringComparison.OrdinalIgnoreCase))
			{
				result = Content(svg, "image/svg+xml");
				return true;
			}

			var format = contentType.EndsWith("jpeg", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Jpeg
				: contentType.EndsWith("gif", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Gif
				: contentType.EndsWith("bmp", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Bmp
				: ImageFormat.Png;

			using (var bitmap = Svg.SvgDocument.FromSvg<Svg.SvgDocument>(svg).Draw())
			using (var stream = new MemoryStream())
			{
				bitmap.Save(stream, format);
				result = File(stream.ToArray(), contentType);
			}

			return true;
		}
	}
}
