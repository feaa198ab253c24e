/*
 * Storage conversion operation that rewrites link calls embedded in stored diagram SVG text. It
 * finds entities whose configured attribute, by default the Fixed rendered-SVG type, contains the
 * DiagramEditor_LinkClick call. For each of their diagrams it runs a regex replacement over that
 * attribute's values. Each match names a target entity by origin key. If the diagram shows that
 * entity, the match becomes a shape-click call; otherwise it becomes a permalink to the viewer
 * facet of the entity or its container; in any other case the match text stays as it was.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Base.Rendering.Converter
{
    [Obsolete("Old converter should not be used anymore")]
    public class SetVersionIndependentLinksInFixedGraphics : CustomStorageOperationBase
    {
        private const string ACTION_ID = "Index";
        private const string AREA_ID = "BasePlugin";
        private const string CONTROLLER_ID = "Facet";
        private const string ROLE_ID = "viewer";

        // ReSharper disable FieldCanBeMadeReadOnly.Local
        private readonly string _attributeType;

        private readonly IContext _context;
        private readonly Regex _replaceRegex = new ReplaceDiagramEditorLinkClickRegex();

        // ReSharper restore FieldCanBeMadeReadOnly.Local

        public SetVersionIndependentLinksInFixedGraphics(IContext context, OperationSetting settings)
        {
            _context = context;

            KeyValueSetting setting;

            _attributeType =
                settings.TryGetValue("AttributeType", out setting) ? setting.Value : "application/x-attribute.rendered-svg.Fixed";
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // The search is ordered by the attribute and filtered to values containing the
            // link-click text; ToList fixes the result because it is enumerated again for the
            // return value.
            var result = storage.FindEntities(new OrderByAttribute(_attributeType, true).YieldThis(), attributeFilter: new ViewAttributeFilter(_attributeType, "javascript:parent.DiagramEditor_LinkClick",
                ViewAttributeFilter.ViewAttributeFilterOperator.Contains))
                .ToList();

            foreach(IDiagram diagram in result.OfType<IDiagram>())
            {
                foreach(IAttribute attribute in diagram.GetAttributes(_attributeType.YieldThis(), null))
                {
                    var text = attribute.Value?.ToString();
                    // An attribute with a null value is skipped.
                    if(text == null)
                        continue;

                    text = _replaceRegex.Replace(text,
                        m =>
                        {
                            var originKey = m.Groups["originkey"].Value;
                            IEntity foundEntity = storage.LoadByOriginKey<IEntity>(originKey);
                            // An origin key that loads no entity keeps the original match text.
                            if(foundEntity is null)
                            {
                                return m.Value;
                            }

                            // When the target's item has several shapes on this diagram, the first
                            // one is used; the shape's origin key is written between &quot;
                            // entities rather than literal quotes.
                            IShape shape = diagram.GetShapesOf(foundEntity.GetItemOfEntity()).FirstOrDefault();
                            if(shape != null)
                                return string.Format("javascript:parent.DiagramEditor_ShapeClick(&quot;{0}&quot;)", shape.OriginKey);

                            string relatedFacetTypeName;
                            string relatedDefaultViewName;

                            IEntity owner =
                                _context.Behaviours.ReleaseBehaviour.GetElementContainer(foundEntity);

                            // When the release behaviour reports a container, the link and its
                            // context key point to the container instead of the element.
                            if(owner != null)
                            {
                                foundEntity = owner;
                            }

                            var relatedFacet = ProxyBase.Get(_context, foundEntity);
                            relatedFacetTypeName = relatedFacet.FacetType?.Name;
                            relatedDefaultViewName = relatedFacet.FacetType?.DefaultViewName;

                            // A facet type that has no name or no default view leaves the match
                            // unchanged.
                            if(!string.IsNullOrEmpty(relatedFacetTypeName) && !string.IsNullOrEmpty(relatedDefaultViewName))
                            {
                                // The match is replaced by the permalink URL itself, built for the
                                // viewer role with no version or selection key and
                                // LinkToLatestVersion false.
                                return
                                    PermaLinkUtility.GetOrCreatePermaLink(_context, new PermaLinkProperties
                                    {
                                        RoleId = ROLE_ID,
                                        AreaId = AREA_ID,
                                        ControllerId = CONTROLLER_ID,
                                        ActionId = ACTION_ID,
                                        FacetTypeName = relatedFacetTypeName,
                                        ContextKey = foundEntity.OriginKey,
                                        VersionKey = null,
                                        SelectionKey = null,
                                        LinkToLatestVersion = false
                                    })
                                        .GetPermaLinkUrlString();
                            }

                            return m.Value;
                        }
                    );

                    // The value is written back even when no match changed.
                    attribute.Value = text;
                }
            }

            // True whenever the search found any entity, whether or not a replacement happened or
            // the entity was a diagram.
            return result.IsNotEmpty();
        }
    }
}
