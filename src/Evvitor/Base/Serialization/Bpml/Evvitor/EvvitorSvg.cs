/*
 * Renders a diagram to SVG text and carries that text as the content of an extension element. The
 * constructor drives LayoutingHelper with an SVG canvas and passes SaveImage as the image-writing
 * callback. It reads the resulting stream into Content and keeps the layouted diagram for the
 * caller, though that layout object is not serialized.
 */
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml.Serialization;

using Evvitor.Base.Canvas;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Rendering;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.Serialization.Bpml.Bpml;

namespace Evvitor.Base.Serialization.Bpml.Evvitor
{
	[XmlType(Namespace = Namespaces.SYMEXT)]
	[XmlRoot("evvitorSvg", Namespace = Namespaces.SYMEXT, IsNullable = true)]
	[DotNetFrameworkXmlSerializer(true)]
	public class EvvitorSvg : BpmlExtensionElement
	{
		/// <summary>
		/// Used by XmlSerializer, and Content starts as null.
		/// </summary>
		public EvvitorSvg()
		{
			this.Content = null;
		}

		public EvvitorSvg(ContextToken token, IDiagram diagram, string renderMode, CultureInfo culture, LegacyProperties props, IEventLog log )
		{
			var canvas = CanvasFactory.CreateCanvas("SVG");

			Stream svg;
			IDiagramLayoutControlling ldia;

			// The stream is disposed when this block ends, so its text has to be read to the end
			// inside it.
			using (svg = LayoutingHelper.RenderToStream(new LayoutingHelper.RenderParams() { extension = "SVG", diagram = diagram, culture = culture, canvas = canvas, render = renderMode, token = token, usePrepare = false,
			                                                    saveImage = SaveImage, properties = props, eventLog = log }, token.Context.Method, out ldia))
			{
				this.Content = new StreamReader(svg).ReadToEnd();

				this.LayoutedDiagram = ldia;
			}

		}

		[XmlText]
		public string Content { get; set; }

		[XmlIgnore]
		public IDiagramLayoutControlling LayoutedDiagram { get; set; }

		/// <summary>
		/// Widens the clip area to at least 100 by 100 before saving. For example, a 40 by 250 area
		/// becomes 100 by 250, while larger sizes pass through unchanged. RectangleF is a struct,
		/// so only this local copy changes.
		/// </summary>
		private void SaveImage(ICanvas canvas, Stream stream, float scaling, RectangleF clipBounds, IDiagram referenceDiagram, CultureInfo referenceCulture, SortedDictionary<string,object> options)
		{
			var opts = DiagramRendererFactory.CreateDiagramRendererOptions(null, options);

			clipBounds.Width  = clipBounds.Width  < 100 ? 100 : clipBounds.Width;
			clipBounds.Height = clipBounds.Height < 100 ? 100 : clipBounds.Height;

			StandardDiagramRenderer.SaveImage(canvas, stream, scaling, clipBounds, referenceDiagram, referenceCulture, opts);
		}
	}
}
