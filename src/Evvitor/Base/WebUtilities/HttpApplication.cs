/*
 * Runs the application's one-time setup: a flag checked before and inside a lock on this instance
 * means only the first successful Init does the work. If the system-administration storage is not
 * loaded yet, a located storage-selection service creates it and gives it an InstanceId when that
 * value is blank. Errors are logged, then rethrown as ApplicationException.
 */
namespace Evvitor.Base.WebUtilities
{
	using System;
	using System.Diagnostics;
	using System.Web;
	using Evvitor.Base.Framework;
	using Evvitor.Base.Framework.FrameworkServices.Services;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services;

	/// <summary> The Evvitor HTTP application class. </summary>
	/// <seealso cref="HttpApplication" />
	public class HttpApplication : System.Web.HttpApplication
	{
		private bool _initialized;

		/// <summary>
		/// Loads storage for system administration, if it's not already loaded.
		/// </summary>
		public override void Init()
		{
			if (_initialized)
			{
				return;
			}

			lock (this)
			{
				// Checked again because another thread may have finished Init while this one
				// waited for the lock.
				if (_initialized)
				{
					return;
				}

				if (WebApplication.SysAdminApplication.StorageContext is null || WebApplication.SysAdminApplication.StorageContext.Storage is null)
				{
					try
					{
						var service = ServiceLocator.Current.GetService<IStorageSelectionService>();

						if (service is null)
						{
							// Returns without calling base.Init or setting the flag, so a later
							// Init call tries again.
							return;
						}

						if (!service.TryCreateSysAdmin(out var storageProvider, out var adminStorage))
						{
							return;
						}

						if (string.IsNullOrWhiteSpace(StorageUtility.GetObject<string>(adminStorage, "InstanceId")))
						{
							StorageUtility.SetObject(adminStorage, "InstanceId", string.Format("{0}", Guid.NewGuid()));
						}
					}
					catch (Exception ex)
					{
						WebApplication.Current.EventLog.LogEvent(GetType(), TraceEventType.Error, 0, "Error loading storage for system administration. Fore more information about connection details have a look to the web.config. {0}.", ex.Message);
						WebApplication.SysAdminApplication.EventLog.LogEvent(GetType(), TraceEventType.Verbose, 0, "{0}", ex.StackTrace);
						throw new ApplicationException("Error in initializing Evvitor Web", ex);
					}
				}

				base.Init();

				// Set last, so an exception leaves the flag false.
				_initialized = true;
			}
		}
	}
}
