/*
 * Contains two converter operations. RelateDefaultPermaLinks records on entities which permalink
 * is their default. If the storage reports support for IRelateDefaultPermaLinksCommand, the work
 * is delegated to that command. Otherwise every permalink is read, and for each origin key it
 * references, both the entity and its element container are checked. The default-permalink
 * attribute is set only where it is empty and where the permalink's properties are equivalent to
 * the defaults for that kind. ConvertDiagramWidgetConfiguration runs the base related-item
 * conversion on "OTX_WIDGET_DIAGRAM" entities. It then stores the facet of the related entity and
 * fills in a missing render mode from the layouts available for that entity's type.
 */
using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class RelateDefaultPermaLinks : CustomStorageOperationBase
    {
        private readonly IContext _context;

        public RelateDefaultPermaLinks(IContext context, OperationSetting settings)
        {
            _context = context;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var querySupport = new EntityQuerySupport();
            // The support query must itself succeed before its list of supported command types is
            // trusted.
            if (storage.Execute(querySupport) && querySupport.SupportedCommandTypes.Contains(typeof(IRelateDefaultPermaLinksCommand)))
            {
                var cmd = new RelateDefaultPermaLinksCommand();
                bool changed = storage.Execute(cmd);
                // A change is reported only if the command ran and actually changed at least one
                // entity.
                return changed && cmd.ChangedEntitiesCount > 0;
            }
            else
            {
                bool changed = false;
                var permaLinks = storage.UseViewArgs().WithTypeStrings(PermaLink.ItemType).Execute();

                foreach (var permaLink in permaLinks)
                {
                    var permaLinkProperties = PermaLinkProperties.Create(StorageUtility.GetAttributeValue<string>(permaLink, PermaLink.LinkPropertiesAttributeType, null));
                    // Permalinks whose properties cannot be parsed are skipped.
                    if (permaLinkProperties == null) continue;

                    foreach (string originKey in RelatedEntitiesContext.GetOriginKeys(permaLink, PermaLink.OriginKeys))
                    {
                        // versioned
                        var entity = storage.LoadByOriginKey<IEntity>(originKey);
                        // Using |= means the element container below is still processed when the
                        // versioned entity already changed.
                        changed |= Perform(entity, permaLink.OriginKey, permaLinkProperties, isVersioned: true);
                        
                        // release
                        var element = _context.Behaviours.ReleaseBehaviour.GetElementContainer(entity);
                        changed |= Perform(element, permaLink.OriginKey, permaLinkProperties, isVersioned: false);
                    }
                }
                return changed;
            }
        }

        private bool Perform(IEntity entity, string permalLinkOriginKey, PermaLinkProperties permaLinkProperties, bool isVersioned)
        {
            if (entity == null) return false;

            // An entity that already has a default permalink is never overwritten. When two
            // equivalent permalinks point at one entity, the first one processed wins.
            if (RelatedEntitiesContext.GetOriginKeys(entity, "application/x-attribute.default-perma-link").IsNotEmpty()) return false;

            // The defaults depend on isVersioned, so the same permalink can match a version but
            // not its container, or the reverse.
            var defaultPermaLinkProperties = PermaLinkUtility.GetDefaultPermaLinkProperties(ProxyBase.Get(_context, entity), isVersioned);
            if (!permaLinkProperties.IsEquivalent(defaultPermaLinkProperties)) return false;

            RelatedEntitiesContext.SetOriginKeys(entity, "application/x-attribute.default-perma-link", permalLinkOriginKey.YieldThis());
            return true;
        }
    }

    /// <summary>
    /// Configures the base class to handle only diagram widget entities and to use
    /// "ATX_RELATED_ENTITY" as the relation attribute.
    /// </summary>
    public class ConvertDiagramWidgetConfiguration : ConnectedItemsToAttribute
    {
        private const string _facetAttribute = "ATX_WIDGET_DIAGRAM_FACET";
        private const string _renderMode = "ATX_WIDGET_DIAGRAM_RENDER_MODE";
        private const string _widgetType = "OTX_WIDGET_DIAGRAM";

        public ConvertDiagramWidgetConfiguration(IContext context, OperationSetting settings) : base(context, settings)
        {
            _entityTypes = _widgetType.YieldThis();
            _relationAttribute = "ATX_RELATED_ENTITY";
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // The render mode is read before the base conversion runs, so the value used later is
            // the one the widget had on entry.
            string renderMode = entity.GetAttributeValue<string>(_renderMode, CultureInfo.InvariantCulture);
            if (!base.Run(entity, options)) return false;

            var originKey = RelatedEntitiesContext.GetOriginKey(entity, _relationAttribute);
            // The conversion stops when the base step leaves no related origin key, when the
            // related entity cannot be loaded, or when no facet exists for its type.
            if (string.IsNullOrEmpty(originKey)) return false;

            var facetEntity = _context.Storage.LoadByOriginKey<IEntity>(originKey);
            if (facetEntity == null) return false;

            var facet = _context.Rules.DetermineFacetByEntityType(facetEntity.Type);
            if (facet == null) return false;

            // Layout shall not be sharpened off if it is there, and the render mode shall not be sharpened off to the default state.
            if (string.IsNullOrEmpty(renderMode))
            {
                var layoutConfig = _context.LayoutConfig;
                if (layoutConfig != null && layoutConfig.Types.TryGetValue(facetEntity.Type, out var layoutType))
                {
                    // The token is built for the facet with an empty set of extended filters and
                    // is used only to select the valid layouts.
                    var contextToken = ContextToken.CreateContextTokenWithExtendedFilters(ContextToken.CreateContextToken(facet, _context), Array.Empty<string>());
                    var availableLayouts = layoutType.OrderedLayouts.GetValid(contextToken, false, false, true);
                    // A layout keyed "Fixed" is preferred, then the default layout. If neither
                    // exists, the render mode stays null.
                    renderMode = availableLayouts.FirstOrDefault(l => l.Key == "Fixed")?.Key ?? availableLayouts.FirstOrDefault(l => l.IsDefault)?.Key;
                }
            }

            // Writes the facet's type name, sets the relation to the loaded entity's origin key,
            // and then stores the kept or chosen render mode.
            entity.SetAttributeValue(_facetAttribute, CultureInfo.InvariantCulture, facet.Type.Name);
            RelatedEntitiesContext.SetOriginKeys(entity, _relationAttribute, facetEntity.OriginKey.YieldThis());
            entity.SetAttributeValue(_renderMode, CultureInfo.InvariantCulture, renderMode);
            return true;
        }
    }
}
