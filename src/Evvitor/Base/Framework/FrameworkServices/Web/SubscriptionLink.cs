/*
 * Holds subscription-link data: a link pairs a perma link with the shape that carries it, and a
 * group holds its diagram. Static fields name the shape type, the diagram type and two attribute
 * types, one on the user side and one on the diagram side.
 */
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Web
{
    public class SubscriptionLink
    {
        public PermaLink PermaLink { get; internal set; }

        public IShape Shape { get; internal set; }

        public static readonly string ShapeType = "STX_SUBSCRIPTION_LINK";
    }

    public class SubscriptionLinkGroup
    {
        /// <summary>
        /// The diagram pointed to by the subscription link
        /// </summary>
        public IDiagram Diagram { get; internal set; }

        public static readonly string DiagramType = "MTX_SUBSCRIPTIONS";

        public static readonly string UserRelatedEntitiesAttributeType = "ATX_PROFILE_SUBSCRIPTIONS";

        public static readonly string DiagramRelatedUserAttributeType = "ATX_SUBSCRIPTION_USER";
    }
}
