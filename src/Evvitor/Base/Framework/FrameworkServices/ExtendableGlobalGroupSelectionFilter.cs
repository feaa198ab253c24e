/*
 * Narrows the inherited global group selection to groups marked extendable and shows each group by
 * its localized display name from the given storage.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using IStorage = Evvitor.Base.Framework.IStorage;

namespace Evvitor.Base.Framework.FrameworkServices
{
  public class ExtendableGlobalGroupSelectionFilter : GlobalGroupSelectionFilter
  {
    #region Methods

    /// <inheritdoc />
    protected override bool FilterGroup(GroupDefinition group)
    {
      return group.IsExtendable;
    }

    /// <inheritdoc />
    protected override string GetDisplayName(GroupDefinition group, IStorage storage)
    {
      return group.GetLocalizedDisplayName(storage);
    }

    #endregion
  }
}
