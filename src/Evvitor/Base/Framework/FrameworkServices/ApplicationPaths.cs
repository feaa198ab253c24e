namespace Evvitor.Base.Framework.FrameworkServices
{
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using Evvitor.Base.Framework.Properties;

    /// <summary />
    public static class ApplicationPaths
    {
        private const string BaseFolderName = "EvvitorSuite";
        private const string LegacyBaseFolderName = ".EvvitorSuite";
        private const string LogFolderName = "Log";
        private const string StorageFolderName = "Storage";

        /// <summary>
        /// Gets the path of the application base folder.
        /// </summary>
        /// <value>
        /// The path of the application base folder.
        /// </value>
        public static string AppBaseFolderPath => AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

        /// <summary>
        /// Gets the path of the "bin" sub-folder of the application base folder.
        /// </summary>
        /// <value>
        /// The path of the "bin" sub-folder.
        /// </value>
        public static string BinFolderPath => Path.Combine(AppBaseFolderPath, "bin");

        /// <summary>
        /// Gets the path of the folder for storing Common Application Data (this folder is usually shared by all users).<br/>
        /// </summary>
        public static string CommonAppDataFolderPath
        {
            // Synchronized so concurrent callers do not create the folder or rewrite its access
            // rules at the same time.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                  string location;
                  try
                  {
                      location = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), BaseFolderName)).FullName;

                      try
                      {
                          DirectorySecurity accessControlSettings = Directory.GetAccessControl(location);

                          AuthorizationRuleCollection rules = accessControlSettings.GetAccessRules(true, true, typeof(SecurityIdentifier));
                          foreach (AccessRule rule in rules)
                          {
                              if (rule is FileSystemAccessRule fileSystemRule)
                              {
                                  bool accessAllowed = fileSystemRule.AccessControlType == AccessControlType.Allow;
                                  bool hasFullControl = fileSystemRule.FileSystemRights == FileSystemRights.FullControl;
                                  // Rules are read as security identifiers, so the Builtin Users
                                  // group is matched by SID independent of the localized group
                                  // name.
                                  bool correctIdentity = fileSystemRule.IdentityReference.Value == new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null).Value;
                                  
                                  // if the directory has already correct access rights for the BuiltIn\Users we don't need to modify it
                                  if (accessAllowed && hasFullControl && correctIdentity)
                                  {
                                      return location;
                                  }
                              }
                          }

                          // but if not, we need to set the correct rights for the common app data folder for the BuiltIn\Users group
                          accessControlSettings.AddAccessRule(new FileSystemAccessRule(
                              new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                              FileSystemRights.FullControl,
                              InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                              PropagationFlags.InheritOnly,
                              AccessControlType.Allow));
                          Directory.SetAccessControl(location, accessControlSettings);
                      }
                      catch
                      {
                          // A failure to adjust rights is only logged; the created folder path is
                          // still returned.
                          ExternalServices.SystemEventLog.LogEvent(typeof(ApplicationPaths), TraceEventType.Warning, 0, "Error setting access rights of CommonAppDataFolderPath '{0}'.", location);
                      }
                  }
                  catch
                  {
                      ExternalServices.SystemEventLog.LogEvent(typeof(ApplicationPaths), TraceEventType.Warning, 0, "The directory '{0}' could not be created.", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), BaseFolderName));
                      // Callers combining this path with a subfolder get an exception from
                      // Path.Combine, which their own catch turns into null.
                      location = null;
                  }

                  return location;
            }
        }

        /// <summary>
        /// Gets the path of the folder that contains the configuration database or other data which must be deployed locally with the application.
        /// </summary>
        /// <value>
        /// The path of the data folder.
        /// </value>
        public static string DataFolder
        {
            get
            {
                string dataFolder = ConfigurationManager.AppSettings.Get("DataFolder");
                // A relative DataFolder setting is resolved against the application base folder;
                // an absolute one replaces it entirely.
                return Path.Combine(AppBaseFolderPath, dataFolder ?? "Data");
            }
        }

        /// <summary>
        /// Gets the path of the folder for storing Logs (folder exists in local AppData).<br/>
        /// </summary>
        [Obsolete(message: "Provided for Evvitor 3 compatibility only. New versions should use LogFolderPath instead.")]
        public static string LegacyLogFolderPath
        {
            get
            {
                try
                {
                    return Directory.CreateDirectory(Path.Combine(LegacyLocalAppDataFolderPath, LogFolderName)).FullName;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the path of the folder for storing Logs (folder exists in common app data).<br/>
        /// </summary>
        public static string LogFolderPath
        {
            get
            {
                try
                {
                    // The configured log folder is used only if it already exists; otherwise logs
                    // go below the common application data folder.
                    if (Directory.Exists(Settings.Default.LogFolder))
                    {
                        return Directory.CreateDirectory(Settings.Default.LogFolder).FullName;
                    }

                    return Directory.CreateDirectory(Path.Combine(CommonAppDataFolderPath, LogFolderName)).FullName;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the path of the folder for storing Storage files (folder exists in common app data).<br/>
        /// </summary>
        public static string StorageFolderPath
        {
            get
            {
                try
                {
                    return Directory.CreateDirectory(Path.Combine(CommonAppDataFolderPath, StorageFolderName)).FullName;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the path of the folder for storing Local Application Data (this folder is usually only accessible to the current user).<br/>
        /// </summary>
        [Obsolete(message: "Provided for Evvitor 3 compatibility only. New versions should use CommonAppDataFolderPath instead.")]
        internal static string LegacyLocalAppDataFolderPath
        {
            get
            {
                try
                {
                    return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LegacyBaseFolderName)).FullName;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the path of the folder for storing Roaming Application Data (this folder is usually accessible across a local network).
        /// </summary>
        [Obsolete(message: "Provided for Evvitor 3 compatibility only. New versions should use CommonAppDataFolderPath instead.")]
        internal static string LegacyRoamingAppDataFolderPath
        {
            get
            {
                try
                {
                    return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LegacyBaseFolderName)).FullName;
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
