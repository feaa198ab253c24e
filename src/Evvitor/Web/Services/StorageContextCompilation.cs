/*
 * Reacts to context compilation. Once a StorageContext has compiled, it reprocesses the
 * application's client processor and stamps the configuration with a fresh compilation id, while
 * storage maintenance runs in parallel. The other three lifecycle hooks do nothing.
 */
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities;
using System;
using System.Threading.Tasks;
using SBF = Evvitor.Base.Framework;
using SBW = Evvitor.Base.WebUtilities;

namespace Evvitor.Web.Services
{
  public class StorageContextCompilation : SBF.Services.IContextCompilation
  {
    public void OnCompiled(IContext context)
    {
      // Contexts other than StorageContext are ignored.
      if (!(context is StorageContext current))
        return;
      // Blocks until both tasks finish; a failure in either surfaces as an AggregateException from
      // WaitAll.
      Task.WaitAll(
        Task.Factory.StartNew(() =>
        {
          var application = current.Application;
          if (application != null)
            application.ReprocessClientProcessor();
          if (current.Configuration != null)
            current.Configuration.CompilationId = Guid.NewGuid().ToString();
        }),
        Task.Factory.StartNew(() =>
        {
          // Uses the context parameter, which is the same object as current.
          context.Storage.Maintain();
        }));
    }
    public void OnCompiling(IContext context) { }
    public void OnConfigured(IContext context) { }
    public void OnConfiguring(IContext context) { }
  }
}
