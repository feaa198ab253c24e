/*
 * Table data source that lists the shapes of the diagram mapped to a proxy. It keeps only
 * structure-building shapes that are not connections, sorted in diagram order. Each shape is
 * stamped with its 1-based position under the StructureShapeIndex custom data key before its proxy
 * is selected.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.BusinessObjects;
using System.Linq;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class SubProcessManualDataSource : TableEditorDataSource
    {
        public SubProcessManualDataSource(SettingsBase settings) : base(settings)
        {
        }

        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter,
            LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            ValidateToken(token);

            var diagram = proxy?.GetMappedDiagram();
            // A null proxy, or one with no mapped diagram, yields an empty list rather than an
            // error.
            if (diagram == null)
                return Enumerable.Empty<ProxyBase>();

            var shapes = diagram.GetShapes()
                .Where(s => ShapeUtility.IsStructureBuilding(s) && s.Item.Kind != ItemKind.CXN)
                .ToList();

            var sorter = new DiagramShapesSorter(diagram, true);
            // Sorting must come before numbering, since the stored index follows list order.
            shapes.Sort(sorter);

            for (var i = 0; i < shapes.Count; i++)
            {
                // Both the add and the update callbacks return i + 1, so an existing value is
                // overwritten with the new position.
                shapes[i].AddOrUpdateCustomData("StructureShapeIndex", _ => i + 1, (_, __) => i + 1);
            }

            return shapes.Select(s => SelectProxy(token, s));
        }
    }
}
