/*
 * Extends the Brotli provider so that a diagram's SVG is rewritten for viewing before it is
 * compressed. TryUpdateValue resolves the diagram's facet and the current user, strips
 * foreign-object fallback texts and localizes the XML for the viewer role. It then runs three
 * rewrites in order. First, image sources and data-pz ids are mapped to versioned origin keys.
 * Second, relative links are expanded to the web app URL. Third, app hyperlinks are tagged with a
 * permalink context key. All three rewrites share one viewer ContextToken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	public class EditorSvgBrotliCompressedAttributeValueProvider : BrotliCompressionAttributeValueProvider
	{
		public EditorSvgBrotliCompressedAttributeValueProvider(SettingsBase settings) : base(settings)
		{
		}

		/// <summary>
		/// Only elements that have an xlink:href and no data-pz-link-id yet are visited, so a
		/// second run adds no duplicate attributes.
		/// </summary>
		private static string AddLinkIdToXml(string input, IStorage storage, ContextToken token)
		{
			var xmlDocument = new XmlDocument();
			// A null resolver stops LoadXml from fetching external DTDs or entities.
			xmlDocument.XmlResolver = null;
			xmlDocument.LoadXml(input);

			var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
			nsmgr.AddNamespace("xlink", "http://www.w3.org/1999/xlink");
			var shapes = xmlDocument.SelectNodes("//*[@xlink:href and not(@data-pz-link-id)]", nsmgr);
			foreach (XmlNode shape in shapes)
			{
				var href = shape.Attributes.GetNamedItem("xlink:href");
				// Links that do not point into this web app are left untouched.
				if (href == null || string.IsNullOrEmpty(href.Value) || href.Value.Contains(token.Context.EvvitorWebAppUrl) == false)
				{
					continue;
				}

				var tenantRegex = new Regex(@"http.*?/go/(\w*)");
				var tenantMatches = tenantRegex.Matches(href.Value);
				if (tenantMatches.Count == 0)
				{
					continue;
				}
				var permaLink = PermaLinkUtility.GetPermaLink(storage, tenantMatches[0].Groups[1].Value);
				if (permaLink != null)
				{
					var newAttribute = xmlDocument.CreateAttribute("data-pz-link-id");
					newAttribute.Value = permaLink.Properties.ContextKey;
					shape.Attributes.Append(newAttribute);
				}
				else
				{
					// An app link with no matching permalink is neutralised so that it cannot be
					// followed.
					href.Value = "javascript:void(0)";
				}
			}

			return xmlDocument.InnerXml;
		}

		/// <summary>
		/// Maps an origin key to the version the viewer should see through the release behaviour.
		/// The key comes back unchanged when there is no context, no entity or no mapped version.
		/// For shape ids it instead returns the origin key of a diagram: either the mapped entity
		/// itself, or, under a hierarchical layout with a matching facet type, its mapped diagram.
		/// When neither applies it returns ((no-diagram)).
		/// </summary>
		private static string FindCorrectVersion(string originKey, ContextToken token, bool isShapeId)
		{
			if (token?.Context == null)
			{
				return originKey;
			}

			var entity = StorageUtility.LoadByOriginKey<IEntity>(token.Context.Storage, originKey);
			if (entity == null)
			{
				return originKey;
			}

			var mappedEntity = token.Context.Behaviours.ReleaseBehaviour?.GetVersionEntity(entity, token.Role, token.User);
			if (mappedEntity == null)
			{
				return originKey;
			}

			if (isShapeId == true)
			{
				// The origin typing is considered only when the mapped version differs from the
				// loaded entity.
				var originTyping = entity != mappedEntity ? token.Context.RuleSet.GetElementType(entity) : null;
				var targetTyping = token.Context.RuleSet.GetElementType(mappedEntity);

				var layouts = new HashSet<string>();
				if (originTyping?.LayoutName != null)
				{
					layouts.Add(originTyping.LayoutName);
				}

				if (targetTyping?.LayoutName != null)
				{
					layouts.Add(targetTyping.LayoutName);
				}

				IDiagram targetDiagram = mappedEntity as IDiagram;

				if (targetDiagram == null && layouts.Intersect(RuleSetHelper.HIERARCHICAL_LAYOUTS).IsNotEmpty())
				{
					if (targetTyping?.FacetType?.Name == token.Facet.Type.Name)
					{
						targetDiagram = mappedEntity.GetMappedDiagram(token.Context);
					}
				}

				return targetDiagram?.OriginKey ?? "((no-diagram))";
			}

			return mappedEntity.OriginKey;
		}

		private static string ReplaceRelativeImageProperties(string input, ContextToken token)
		{
			var replacedImages = token.ReplaceHtmlImagesForImageCacheRelativeToApp(input);

			// A null result from the image rewrite skips the id rewrites.
			if (replacedImages == null)
			{
				return replacedImages;
			}

			var shapeIdRegex = new DataPzShapeIdRegex();
			var modelUriIdRegex = new DataPzLinkIdRegex();

			replacedImages = shapeIdRegex.Replace(replacedImages, match =>
			{
				// Each match is rebuilt as name="key", using the captured attribute name and the
				// key returned by FindCorrectVersion.
				return match.Groups[1].Value + "=\"" + FindCorrectVersion(match.Groups[2].Value, token, true) + "\"";
			});

			replacedImages = modelUriIdRegex.Replace(replacedImages, match =>
			{
				return match.Groups[1].Value + "=\"" + FindCorrectVersion(match.Groups[2].Value, token, false) + "\"";
			});

			return replacedImages;
		}

		private static string ReplaceRelativeLinks(string input, ContextToken token)
		{
			if (string.IsNullOrWhiteSpace(input))
			{
				return input;
			}

			// Expands the relative placeholder prefix to the absolute web app URL, so that links
			// resolve outside the app.
			return input.Replace("~/{storagecollection}/{tenant}/", token.Context.EvvitorWebAppUrl);
		}

		protected override bool TryUpdateValue(IContext context, IEntity entity, CultureInfo culture, string actualValue, out string updatedValue)
		{
			updatedValue = null;

			if (context == null)
			{
				return false;
			}

			if (entity is not IDiagram diagram)
			{
				// No valid diagram
				return false;
			}

			if (string.IsNullOrEmpty(actualValue))
			{
				return false;
			}

			// Determine default facet
			if (!context.Rules.TryDetermineFacet(diagram, out var facet))
			{
				return false;
			}

			var user = context.Storage.CurrentUserEntity;
			if (user == null)
			{
				return false;
			}

			// A failure while removing fallback texts is logged, and the unmodified SVG continues
			// through the pipeline.
			try
			{
				actualValue = DiagramUtility.RemoveForeignObjectsFallbackTexts(actualValue);
			}
			catch (Exception e)
			{
				e.LogException();
			}

			// Create view context
			var token = ContextToken.CreateContextToken(
				facet,
				context,
				Role.Viewer,
				user,
				facet.DefaultFacetView);

			// Replace inappropriate items content.
			// Replace image src and link href whit full url. This leads that image is download directly from image server (not from the evvitor web API)

			var localizedRawViewSvg = diagram.LocalizeXml(actualValue, true, Role.Viewer, context, user, culture);

			// The order matters. Links are made absolute before AddLinkIdToXml runs, because that
			// step only tags hrefs that contain the web app URL.
			updatedValue = ReplaceRelativeImageProperties(localizedRawViewSvg, token);

			updatedValue = ReplaceRelativeLinks(updatedValue, token);

			updatedValue = AddLinkIdToXml(updatedValue, context.Storage, token);

			return true;
		}
	}
}
