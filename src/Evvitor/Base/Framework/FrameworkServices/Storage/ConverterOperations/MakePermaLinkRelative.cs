/*
 * Rewrites permalinks embedded in an entity's attribute text into the form produced by
 * PermaLink.GetPermaLinkUrlString. The attributes come from the types named in the AttributeTypes
 * setting. Related SVG and editor-XML attributes are read and written through the diagram's
 * file-related attributes, and all others through their value. The run reports true when any
 * attribute text changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	public class MakePermaLinkRelative : CustomEntityOperationBase
	{
        #region Fields

        private readonly Regex _permaLinkRegex = new PermaLinkRegex();
        private readonly HashSet<string> _attributeTypes;
        #endregion

        #region Constructor
        public MakePermaLinkRelative(OperationSetting settings)
		{
			_attributeTypes = settings.TryGetValue("AttributeTypes", out var setting)
								? setting.SplitValueToHashSet()
								: null;
		}
		#endregion

		#region Methods

		#region Overriden

		#region Run from CustomEntityOperation
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			if (entity == null) {
				return false;
			}

			var permaLinks = new Dictionary<string, PermaLink>();
			return ReplacePermaLinksInAttributes(entity, permaLinks);
		}
		#endregion

		#endregion

		#region Private

		#region ReplacePermaLinksInAttributes
		bool ReplacePermaLinksInAttributes(IEntity entity, Dictionary<string, PermaLink> permaLinks)
		{
			var result = false;

			foreach (var attribute in entity.GetAttributes(_attributeTypes)) {
				var isRelated = attribute.Type.StartsWith("application/x-attribute.rendered-svg.related.")
								|| attribute.Type.Equals("application/x-attribute.related.editor-xml");

				// Related attributes are reachable only through IDiagram, so on other entities
				// they are skipped.
				if (!(entity is IDiagram) && isRelated) { continue; }

				// Interpolating the value turns a null into an empty string, so Replace always
				// gets text.
				var svg = isRelated
							? ((IDiagram)entity).GetStringFromFileRelatedAttribute(attribute.Type, attribute.Culture)
							: $"{attribute.Value}";

				// Each match keeps its pre group and is rebuilt as pre=" followed by the URL built
				// from the id group and a closing quote; for example, a match whose pre group is
				// href becomes href= with the new URL in quotes.
				var newSvg = _permaLinkRegex.Replace(svg, match => {
					return $"{match.Groups["pre"].Value}=\"{new PermaLink { Id = match.Groups["id"].Value }.GetPermaLinkUrlString()}\"";
				});

				// An attribute is written back only when its text actually differs.
				if (!svg.Equals(newSvg)) {
					result = true;
					if (isRelated) {
						((IDiagram)entity).SetStringToFileRelatedAttribute(attribute.Type, attribute.Culture, newSvg, "svg");
					} else {
						attribute.Value = newSvg;
					}
				}
			}

			// The result is true when at least one attribute was rewritten.
			return result;
		}
        #endregion

        #endregion

		#endregion
	}
}
