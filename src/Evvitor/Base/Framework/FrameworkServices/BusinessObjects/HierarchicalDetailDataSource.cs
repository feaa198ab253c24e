/*
 * Detail data source that differs from its base only by reporting IsHierarchical as true.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  public class HierarchicalDetailDataSource : DetailDataSource
  {
    public HierarchicalDetailDataSource(SettingsBase settings)
      : base(settings)
    {
    }

    public override bool IsHierarchical => true;
  }
}
