/*
 * Holds favorite-link data: a link pairs a perma link with the shape that carries it, and a group
 * holds its diagram. Static fields name the shape, diagram and user attribute types involved.
 */
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Web
{
    public class FavoriteLink
    {
        public PermaLink PermaLink { get; internal set; }

        public IShape Shape { get; internal set; }

        public static readonly string ShapeType = "STX_FAVORITE_LINK";
    }

    public class FavoriteLinkGroup 
    {
        public IDiagram Diagram { get; internal set; }

        public static readonly string DiagramType = "MTX_FAVORITES";
        public static readonly string GroupDiagramType = "MTX_FAVORITE_GROUP";

        public static readonly string UserRelatedEntitiesAttributeType = "ATX_PROFILE_FAVORITES";
    }

}
