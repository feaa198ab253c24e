using System.IO;
using System.Linq;
using Markdig;
using Markdig.Renderers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	/// <summary>
	/// Turns markdown text (as attribute values were written before they were kept as Html) into Html.
	/// </summary>
	public static class MarkdownUtility
	{
		/// <summary>
		/// Links and images are kept, Html written into the text is passed on.
		/// </summary>
		public static string TransformMarkdown(string text)
		{
			return TransformMarkdown(text, false, false, true);
		}

		public static string TransformMarkdown(string text, bool ignoreImages, bool isHtmlMode)
		{
			return TransformMarkdown(text, false, ignoreImages, isHtmlMode);
		}

		/// <summary>
		/// ignoreLinks keeps only the text of a link, ignoreImages drops images; outside Html mode Html
		/// written into the text is escaped and shows as text. Null text gives null.
		/// </summary>
		public static string TransformMarkdown(string text, bool ignoreLinks, bool ignoreImages, bool isHtmlMode)
		{
			if (text == null)
			{
				return null;
			}

			var builder = new MarkdownPipelineBuilder().UseAdvancedExtensions();
			if (!isHtmlMode)
			{
				builder.DisableHtml();
			}

			var pipeline = builder.Build();
			var document = Markdown.Parse(text, pipeline);
			foreach (var link in document.Descendants<LinkInline>().ToList())
			{
				if (link.IsImage ? ignoreImages : ignoreLinks)
				{
					// A link leaves its text in its place; an image leaves nothing.
					var child = link.IsImage ? null : link.FirstChild;
					while (child != null)
					{
						var next = child.NextSibling;
						child.Remove();
						link.InsertBefore(child);
						child = next;
					}

					link.Remove();
				}
			}

			using (var writer = new StringWriter())
			{
				var renderer = new HtmlRenderer(writer);
				pipeline.Setup(renderer);
				renderer.Render(document);
				writer.Flush();
				return writer.ToString();
			}
		}
	}
}
