/*
 * Adapts the web application's state to the framework context service; each property reads
 * WebApplication at call time, so nothing is cached and the values follow whichever application
 * and request are current.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.WebUtilities {
	public class StorageContextService : NotifyPropertyChangedBase, IContextService {
        public IContext Current {
            get {
                // Yields null rather than throwing when no web application is current.
                return WebApplication.Current?.StorageContext;
            }
        }

        public Role CurrentRole {
            get {
                return WebApplication.CurrentRole;
            }
        }

        public int Sequence {
            get {
                return 100;
            }
        }

        public string ServiceName {
            get {
                return "Context Service";
            }
        }

        public ISysAdminContext SysAdminContext {
            get {
                // The cast throws if the sysadmin context is not an ISysAdminContext.
                return (ISysAdminContext) WebApplication.SysAdminApplication.StorageContext;
            }
        }
    }
}
