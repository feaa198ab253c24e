/*
 * Builds a read-only list of employee-type items with RASIC indicator attributes for a process.
 * GetRootProxies resolves the incoming proxy to a diagram and collects process-step shapes, either
 * from that one diagram or from the whole sub-process hierarchy via
 * GetProcessStepShapesFromCompleteHierarchy. It then gathers the "ST_EMPL_TYPE" items connected to
 * those steps and maps each connection type to a letter code. It yields one proxy per distinct
 * item, wrapping a synthetic RenderShape whose attributes mark each code with "X". GetValues reads
 * values through that RenderShape.
 */
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Rendering.DataSources
{
    public class AggregatedRolesOfProcessDataSource : ElementsDataSource
    {
        /// <summary>
        /// Chooses between scanning one diagram and walking the sub-process hierarchy. The
        /// one-argument constructor sets it to true, and SetUseFlatEvaluationForTesting can change
        /// it later.
        /// </summary>
        private bool _useFlatEvaluation;

        public AggregatedRolesOfProcessDataSource(SettingsBase settings) : this(settings, true) { }

        public AggregatedRolesOfProcessDataSource(SettingsBase settings, bool useFlatEvaluation) : base(settings)
        {
            _useFlatEvaluation = useFlatEvaluation;
        }

        /// <summary>
        /// The check is an ordinal, case-sensitive substring test on the concatenated codes. "Ra"
        /// therefore never matches "A", because its second letter is lowercase.
        /// </summary>
        private static string GetIndicatorFor(string rasic, string component)
        {
            return rasic.Contains(component) ? "X" : String.Empty;
        }

        /// <summary>
        /// Unknown connection types return null and are dropped before the codes are concatenated.
        /// </summary>
        private static string? GetRasic(string cxnType)
        {
            switch (cxnType)
            {
                case "CT_EXEC_2":
                    return "Rp";
                case "CTX_EXEC_3":
                    return "Ra";
                case "CT_IS_TECH_RESP_3":
                    return "A";
                case "CT_CONTR_TO_2":
                    return "C";
                case "CT_MUST_BE_INFO_ABT_2":
                    return "I";
                case "CT_IS_TECH_SUPP_3":
                    return "S";
                default:
                    return null;
            }
        }

        private static bool IsDataRelevantProcessStepShape(IShape s)
        {
            return s.Type == "STX_SUB_PROCESS" || s.Type == "STX_SUB_PROCESS_IF" || s.Type == "ST_FUNC" || s.Type == "STX_FUNC_IF";
        }

        private static bool IsRelevantElementType(ProxyBase p)
        {
            return p?.ElementType?.Key == "SubProcessDiagram" || p?.ElementType?.Key == "SubProcessContainer";
        }

        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging)
        {
            if (token == null) throw new ParameterException(nameof(token), nameof(GetRootProxies));
            if (proxy == null) throw new ParameterException(nameof(proxy), nameof(GetRootProxies));

            var rcb = token.Context.Behaviours.ReleaseBehaviour;
            // A container is swapped for its version entity for the current role and user; if
            // there is none, the original proxy is kept.
            if (rcb.IsContainer(proxy.PrimaryEntity))
            {
                var v = rcb.GetVersionEntity(proxy.PrimaryEntity, token.Role, token.User);
                if (v != null) proxy = ProxyBase.Get(token.Context, v);
            }

            var diagram = proxy?.GetMappedDiagram();
            IShape? selectedShape = null;
            // When no diagram is mapped, the defining or hierarchical shape is used instead, and
            // evaluation is limited to its diagram.
            if (diagram == null)
            {
                selectedShape = proxy.DefiningShape ?? proxy.HierarchicalShape;
                if (selectedShape == null) yield break;
                if (selectedShape.Diagram == null) yield break;
                diagram = selectedShape.Diagram;
            }

            // In flat mode with a selected shape, only that shape is evaluated; otherwise every
            // process-step shape is. Hierarchy mode ignores the selected shape and starts from the
            // whole diagram.
            var raciTuples = _useFlatEvaluation ? diagram.GetShapes()
                .Where(s => selectedShape?.Equals(s) ?? IsDataRelevantProcessStepShape(s))
                .SelectMany(s => s.GetViaShapesConnectedItemTuples(new HashSet<string> { "ST_EMPL_TYPE" }, new HashSet<string>()))
            : GetProcessStepShapesFromCompleteHierarchy(token, StorageUtility.YieldThis(diagram).ToList(), new HashSet<string>())
                    .SelectMany(s => s.GetViaShapesConnectedItemTuples(new HashSet<string> { "ST_EMPL_TYPE" }, new HashSet<string>()));

            // Grouping by the connected item's OriginKey merges an item reached from several steps
            // into one row, keeping each connection's type.
            var lookup = raciTuples.ToLookup(t => t.Item3.OriginKey, t => (t.Item3, t.Item2.Type));
            // The first item of each group stands for the row. Its distinct connection types
            // become codes, for example CT_EXEC_2 and CT_CONTR_TO_2 give "Rp" and "C".
            var data = lookup.Select(l => (l.First().Item1, l.Select(t => t.Item2).Distinct().Select(GetRasic).Where(r => r != null)));

            // A single render diagram and shape map host every synthetic shape produced in the
            // loop.
            RenderDiagram d = new RenderDiagram(diagram, token.Context.Method, diagram.Type, token, null, _ => false, false, false);
            var shapeMap = new Dictionary<IPrimaryKey, RenderShape>();
            foreach (var dt in data.ToList())
            {
                var i = dt.Item1;
                var raci = dt.Item2;
                var resultItem = i;
                // The shape shows the version entity of a container item, but the yielded proxy is
                // still built from the original item.
                if (rcb?.IsContainer(i) ?? false) resultItem = rcb.GetVersionEntity(i, token.Role, token.User) as IItem ?? i;
                // Sorted codes are joined, so {"Rp","C","A"} becomes "ACRp". That string gives "X"
                // for A, C and R, and empty for the rest.
                var r = String.Concat(raci.OrderBy(c => c));
                var rs = new RenderShape(null, d, shapeMap) { Item = resultItem, Type = "ST_EMPL_TYPE" };
                rs.EnsureOriginKey();
                rs.SetAttributeValue("ATX_RASIC_R", CultureInfo.InvariantCulture, GetIndicatorFor(r, "Rp"));
                rs.SetAttributeValue("ATX_RASIC_R_ALT", CultureInfo.InvariantCulture, GetIndicatorFor(r, "Ra"));
                rs.SetAttributeValue("ATX_RASIC_A", CultureInfo.InvariantCulture, GetIndicatorFor(r, "A"));
                rs.SetAttributeValue("ATX_RASIC_S", CultureInfo.InvariantCulture, GetIndicatorFor(r, "S"));
                rs.SetAttributeValue("ATX_RASIC_I", CultureInfo.InvariantCulture, GetIndicatorFor(r, "I"));
                rs.SetAttributeValue("ATX_RASIC_C", CultureInfo.InvariantCulture, GetIndicatorFor(r, "C"));
                yield return ProxyBase.Get(token.Context, i, rs);
            }
        }

        public override IDictionary<string, object?> GetValues(ContextToken token, ProxyBase proxy, string? groupKey = null, bool extendedInfo = false)
        {
            // For rows built above, values come from a proxy over the RenderShape so the RASIC
            // attributes are included, while "__Info" still comes from the original proxy.
            if (proxy.DefiningShape is RenderShape rs)
            {
                var r = base.GetValues(token, ProxyBase.Get(token.Context, rs), groupKey, extendedInfo);
                r["__Info"] = proxy.GetInfo(token);
                return r;
            }

            return base.GetValues(token, proxy, groupKey, extendedInfo);
        }

        /// <summary>
        /// Rows are computed from connections, so neither items nor the collection can be edited.
        /// </summary>
        public override bool IsReadOnly(ContextToken token, ProxyBase proxy)
        {
            return true;
        }

        public override bool IsReadOnlyCollection(ContextToken token, ProxyBase proxy)
        {
            return true;
        }

        public void SetUseFlatEvaluationForTesting(bool useFlatEvaluation)
        {
            _useFlatEvaluation = useFlatEvaluation;
        }

        /// <summary>
        /// Recurses level by level. The visited set of diagram OriginKeys is shared across calls,
        /// so a diagram is expanded at most once and cycles end.
        /// </summary>
        private IEnumerable<IShape> GetProcessStepShapesFromCompleteHierarchy(ContextToken token, List<IDiagram>? diagrams, HashSet<string> visited)
        {
            // Null or empty input ends the recursion.
            if (diagrams?.IsEmpty() != false) return Enumerable.Empty<IShape>();

            var shapes = diagrams.Where(d => !visited.Contains(d.OriginKey)).SelectMany(d => d.GetShapes()).Where(IsDataRelevantProcessStepShape).ToList();
            diagrams.ForEach(d => visited.Add(d.OriginKey));

            // Steps whose version has an association diagram pull in that diagram's steps as well;
            // these diagrams are marked visited but not recursed into.
            var subDiagrams = shapes.Select(s => ProxyBase.Get(token.Context, s)).Select(p => GetVersion(token, p)?.AssociationDiagram).ExcludeNullValues().ToList();
            var additionalShapes = subDiagrams.Where(d => !visited.Contains(d.OriginKey)).SelectMany(d => d.GetShapes()).Where(IsDataRelevantProcessStepShape).ToList();
            // Union drops shapes already collected.
            shapes = shapes.Union(additionalShapes).ToList();
            subDiagrams.ForEach(d => visited.Add(d.OriginKey));

            // The next level is found from the elements each diagram's default atomic facet view
            // lists. Only sub-process diagrams or containers count, and only their unvisited
            // mapped diagrams are kept.
            var subElements = diagrams.Select(d => ProxyBase.Get(token.Context, d)).SelectMany(p => p.FacetType.DefaultAtomicFacetView.DataSource.GetProxies(token, p)).Where(IsRelevantElementType).Select(p => p.GetMappedDiagram()).ExcludeNullValues().Where(d => !visited.Contains(d.OriginKey)).ToList();

            return shapes.Union(GetProcessStepShapesFromCompleteHierarchy(token, subElements, visited));
        }
    }
}
