/*
 * Binds a configured data service to one proxy. The custom service is resolved once, in the
 * constructor. Each read of Data or IsValid calls that service again with the current service
 * settings, so neither result is cached.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Base
{
  public class DataServiceContext
  {
    private readonly ICustomDataService _dataService;
    private readonly ProxyBase _proxy;
    private readonly DataService _service;

    public DataServiceContext(DataService service, ProxyBase proxy)
    {
      _service = service;
      _proxy = proxy;
      _dataService = service.GetService();
    }

    public object Data => _dataService.GetData(_service.Settings, _proxy, ExternalServices.SystemEventLog);

    public bool IsValid => _dataService.IsValid(_service.Settings);
  }
}
