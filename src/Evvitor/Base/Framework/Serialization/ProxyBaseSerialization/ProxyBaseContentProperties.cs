/*
 * Extends shape properties with the predecessors of the proxy's defining shape, meaning the
 * connected source shapes that build structure. Each predecessor is serialized as a nested adapter
 * under the original token with empty settings. That nested adapter carries only a shape ID, so
 * predecessors are not expanded further.
 */
namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization
{
    using System.Collections.Generic;
    using System.Linq;
    using FrameworkServices.Configuration.Rules;
    using Newtonsoft.Json;
    using BusinessObjects;
    using FrameworkServices.Utilities;
    using Method;
    using Evvitor;
    public class ProxyBaseContentProperties : ProxyBaseShapeProperties
    {
        public ProxyBaseContentProperties(ProxyBaseJsonAdapter adapter)
            : base(adapter)
        {
            var shape = adapter.Proxy.DefiningShape;
            if (shape != null)
            {
                // Predecessors stays null when the proxy has no defining shape. The query is
                // deferred, so it runs again each time the property is enumerated, such as during
                // serialization.
                this.Predecessors = shape.GetConnectedSourceShapes(shapeType: null, edgeType: null)
                    .Where((IShape targetShape) => targetShape.IsStructureBuilding(method: null))
                    .Select((IShape sourceShape) =>
                    {
                        IEntity item = sourceShape.Item;
                        var releaseBehaviour = adapter.ExpandedToken.Context.Behaviours.ReleaseBehaviour;
                        // An item under version management that is not itself a version entity is
                        // replaced by its version entity, resolved with the expanded token's role
                        // and user.
                        if (releaseBehaviour.IsUnderVersionManagement(item) && !releaseBehaviour.IsVersionEntity(item))
                        {
                            item = releaseBehaviour.GetVersionEntity(item, adapter.ExpandedToken.Role, adapter.ExpandedToken.User);
                        }

                        return new ProxyBaseJsonAdapter<ProxyBaseShapeProperties>(
                            token: adapter.OriginalToken,
                            proxy: ProxyBase.Get(
                                context: adapter.OriginalToken.Context,
                                entity: item,
                                givenShape: sourceShape),
                            settings: adapter.EmptySettings,
                            resolveProperties: (ProxyBaseJsonAdapter p) => new ProxyBaseShapeProperties(p));
                    });
            }
        }

        [JsonProperty]
        public IEnumerable<ProxyBaseJsonAdapter<ProxyBaseShapeProperties>> Predecessors { get; set; }
    }
}
