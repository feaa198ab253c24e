/*
 * Elements data source for free text that treats a diagram proxy as no parent when inserting or
 * checking insertability, and records the inserting proxy's id as the origin key.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  public class FreeTextElementsDataSource : ElementsDataSource
  {
    public FreeTextElementsDataSource(SettingsBase settings)
      : base(settings)
    {
    }

    /// <summary>
    /// No permission is required to insert.
    /// </summary>
    protected override PermissionType RequiredInsertPermission => PermissionType.None;

    public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
    {
      // A diagram proxy is replaced by null as parent. The originkey attribute still stores the
      // original proxy's id, written with the invariant culture.
      var result = base.Insert(token, proxy?.PrimaryEntity is IDiagram ? null : proxy, type, title);
      result?.SetAttributeValue("application/x-attribute.originkey", System.Globalization.CultureInfo.InvariantCulture, proxy?.Id);
      return result;
    }

    protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type) =>
      base.CanInsertInternal(token, proxy?.PrimaryEntity is IDiagram ? null : proxy, type);

    /// <summary>
    /// Any diagram proxy counts as contained, matching the substitution used in Insert and
    /// CanInsertInternal.
    /// </summary>
    protected override bool IsContainedInThisInternal(ContextToken token, ProxyBase proxy)
      => proxy?.PrimaryEntity is IDiagram || base.IsContainedInThisInternal(token, proxy);
  }
}
