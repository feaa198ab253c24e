using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  public class ContainedSubProcessesDataSource : ElementsDataSource
  {
    private readonly AnalysisMode _mode;

    public ContainedSubProcessesDataSource(SettingsBase settings)
      : base(settings)
    {
      // The mode is fixed here, so the hierarchy-based branch is never taken by this class.
      this._mode = AnalysisMode.DiagramBased;
    }

    public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging)
    {
      bool IsRelevantElementType(ProxyBase p) => p?.ElementType?.Key == "SubProcessDiagram" || p?.ElementType?.Key == "SubProcessContainer";

      var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
      var proxies = this.GetProxies(token, proxy, paging).Where(IsRelevantElementType);

      // we can use the release information to find the other versions of
      // the sub processes that are contained in the given process.
      IEnumerable<ProxyBase> GetContainingSubProcesses(ProxyBase p)
      {
        yield return p;

        if (releaseBehaviour == null)
        {
          yield break;
        }

        IEntity container = null;
        var pe = p.PrimaryEntity;

        if (releaseBehaviour.IsElementContainer(pe))
        {
          container = releaseBehaviour.GetVersionEntity(pe, token.Role, token.User);
        }
        else if (releaseBehaviour.IsVersionEntity(pe))
        {
          container = releaseBehaviour.GetElementContainer(pe);
        }

        if (container != null)
        {
          yield return ProxyBase.Get(token.Context, container);
        }
      }

      // we can use the diagram shapes to analyze the sub processes.
      IEnumerable<IShape> GetDiagramShapes()
        => proxy?.GetMappedDiagram()?.GetShapes().Where(s => s.Type == "STX_SUB_PROCESS" || s.Type == "STX_SUB_PROCESS_IF")
          ?? Enumerable.Empty<IShape>();

      // The parameter is ignored; shapes are always read from the outer proxy's diagram, and
      // shapes with no item are dropped.
      IEnumerable<ProxyBase> GetDiagramSubProcesses(ProxyBase _) =>
        GetDiagramShapes()
          .Select(s => new
          {
            Shape = s,
            Item = s.Item
          })
          .Where(t => t.Item != null)
          .Select(t => ProxyBase.Get(token.Context, t.Item, t.Shape));

      return this._mode switch
      {
        AnalysisMode.HierarchyBased =>
          // in the hierarchy based mode, the given process is expected to always
          // contain all relevant processes directly, as well as all releases of these
          // processes.
          proxies,
        AnalysisMode.DiagramBased =>
          // in the diagram based mode, we check if there are "Sub Process" shapes in the
          // given process's diagram that represent a relevant type and if the sub
          // process is contained in the hierarchy as well. This means, that the sub
          // process has to be drawn into the diagram and placed within the given process.
          GetDiagramSubProcesses(proxy).SelectMany(GetContainingSubProcesses).Where(IsRelevantElementType).Intersect(proxies),
        _ => Enumerable.Empty<ProxyBase>(),
      };
    }

    /// <summary>
    /// Results are derived from the diagram and releases, so the grid allows no edits or inserts.
    /// </summary>
    public override bool IsReadOnly(ContextToken token, ProxyBase proxy) => true;

    public override bool IsReadOnlyCollection(ContextToken token, ProxyBase proxy) => true;

    private enum AnalysisMode
    {
      HierarchyBased,
      DiagramBased,
    }
  }
}
