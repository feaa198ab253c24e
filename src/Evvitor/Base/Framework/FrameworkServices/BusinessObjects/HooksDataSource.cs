/*
 * Grid data source for hooks that pairs each stored item with its HookMetaData. Insert fetches the
 * metadata for the new item, and Remove deletes through that metadata when there is one, or
 * otherwise deletes the raw item from storage.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.Hooks;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  public class HooksDataSource : GridDataSource
  {
    public HooksDataSource(SettingsBase settings)
      : base(settings)
    {
    }

    public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
    {
      var result = base.Insert(token, proxy, type, title);
      HookMetaData.Get(token.Context, result.GetMappedItem());
      return result;
    }

    public override bool Remove(ContextToken token, ProxyBase proxy)
    {
      IItem item = proxy?.GetMappedItem();

      // A proxy with no mapped item reports failure instead of throwing.
      if (item == null)
      {
        return false;
      }

      HookMetaData metaData = HookMetaData.Get(token.Context, item);

      if (metaData != null)
      {
        return metaData.Delete();
      }
      else
      {
        // With no metadata, the item is deleted by primary key and success is reported
        // unconditionally.
        item.Storage.Delete(item.PrimaryKey);
        return true;
      }
    }
  }
}
