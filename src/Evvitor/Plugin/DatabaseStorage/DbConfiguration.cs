using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using static Evvitor.Base.Framework.FrameworkServices.ExternalServices;

namespace Evvitor.Plugin.DatabaseStorage {

    /// <summary>
    /// Represents the configuration of a DbStorage.
    /// </summary>
    public class DbConfiguration {

        /// <summary>
        /// Used to indicate that we are either looking for existing instance storage or that we are trying to create an instance database.
        /// </summary>
        public static readonly string USE_INSTANCE_STORAGE = "UseInstanceStorage=True";

        private
            const
            string COMMONPREFIX = "common.";

        ///<summary>
        ///  The domain name to impersonate when connecting to a storage.
        ///</summary>
        public const string IMPERSONATEDOMAIN = "common.impersonation.domain";

        private
            const string IMPERSONATEDOMAINNAME = "impersonation.domain";

        ///<summary>
        ///  The password to impersonate when connecting to a storage.
        ///</summary>
        public const string IMPERSONATEPWD = "common.impersonation.password";

        private
            const string IMPERSONATEPWDNAME = "impersonation.password";

        ///<summary>
        ///  The username to impersonate when connecting to a storage.
        ///</summary>
        public const string IMPERSONATEUSER = "common.impersonation.username";

        private
            const string IMPERSONATEUSERNAME = "impersonation.username";

        private readonly string _impersonationUser;
        private readonly string _systemSpecificConnectionString;

        /// <summary>
        /// Initializes a new DbConfiguration.
        /// </summary>
        /// <param name="storageProvider">The storage provider.</param>
        /// <param name="connectionString">The connectionstring.</param>
        /// <param name="mode">Looks for the database or creates a database.</param>
        /// <exception cref="ParameterException">Thrown when any argument is invalid.</exception>
        /// <exception cref="StorageException">Thrown when the mode is set to create and the database cannot be created.</exception>
        public DbConfiguration(DbStorageProvider storageProvider, string connectionString, Mode mode = Mode.InfoOnly) {
            // An empty or whitespace-only connection string is rejected before the provider is
            // checked, so it produces the connectionString error even when the provider is also
            // null.
            if (string.IsNullOrWhiteSpace(connectionString)) {
                throw new ParameterException("connectionString", ".ctor");
            }

            StorageProvider = storageProvider ?? throw new ParameterException("storageProvider", ".ctor");
            ConnectionString = connectionString;
            // The parsed details are wrapped as read-only, so the common and system-specific views
            // derived below stay consistent with them.
            ConnectionDetails = new ReadOnlyDictionary<string, string>(CommonUtility.ParseConnectionString(ConnectionString));
            // A missing impersonation key gives an empty string, never null, so callers can test
            // these values with a length check.
            _impersonationUser = GetCommonProperty(IMPERSONATEUSERNAME, string.Empty);
            ImpersonationPassword = GetCommonProperty(IMPERSONATEPWDNAME, string.Empty);
            ImpersonationDomain = GetCommonProperty(IMPERSONATEDOMAINNAME, string.Empty);
            // The prefix test ignores case, so a key such as "Common.Impersonation.Domain" is also
            // left out of the system-specific part. The resulting dictionary also looks up keys
            // without regard to case.
            SystemSpecificConnectionDetails = ConnectionDetails.Where(d => !d.Key.StartsWith(COMMONPREFIX, StringComparison.InvariantCultureIgnoreCase))
                                                               .ToDictionary(d => d.Key, d => d.Value, StringComparer.OrdinalIgnoreCase).AsReadOnly();

            // Decryption runs only on the rebuilt connection string without the common keys, so
            // the impersonation values keep exactly the form they had in the original connection
            // string.
            _systemSpecificConnectionString = CryptoUtility.TryDecrypt(CommonUtility.BuildConnectionString((IDictionary<string, string>)SystemSpecificConnectionDetails));

            // Creation comes last because CreateDatabase receives this instance, and every
            // property must already be set by then.
            if (mode == Mode.Create) {
                if (!StorageProvider.CreateDatabase(this)) {
                    // The decrypted string is parsed only when creation fails, and only to put the
                    // database name (InitialCatalog) into the error message.
                    var builder = new SqlConnectionStringBuilder(_systemSpecificConnectionString);
                    throw new StorageException("The storage '{0}' could not be created. Please check the ConnectionString.", builder.InitialCatalog);
                }
            }
        }

        ///<summary>
        ///  The mode to use to connect to the database.
        ///</summary>
        public enum Mode {
            ///<summary>
            ///  Only the connection information is used.
            ///</summary>
            InfoOnly,

            ///<summary>
            ///  The database is to be opened.
            ///</summary>
            Open,

            ///<summary>
            ///  The database is to be created.
            ///</summary>
            Create,

            ///<summary>
            ///  The schema of an existing database is brought up to date as usual.
            ///</summary>
            Normal,

            ///<summary>
            ///  The database is connected to with leave to change it.
            ///</summary>
            AllowModifications,

            ///<summary>
            ///  The schema of a newly created database is created or upgraded.
            ///</summary>
            AllowSchemaUpgrade,

            ///<summary>
            ///  The schema is only applied to a database that is being opened.
            ///</summary>
            ApplyOnly
        }

        /// <summary>
        /// Gets the connectiondetails of the database.
        /// </summary>
        public ReadOnlyDictionary<string, string> ConnectionDetails {
            get;
        }

        /// <summary>
        /// Gets the connectionstring.
        /// </summary>
        public string ConnectionString {
            get;
        }

        /// <summary>
        /// Gets the impersonation domain.
        /// </summary>
        public string ImpersonationDomain {
            get;
        }

        /// <summary>
        /// Gets the impersonation password.
        /// </summary>
        public string ImpersonationPassword {
            get;
        }

        /// <summary>
        /// Gets the name of the user when using impersonation.
        /// </summary>
        public string ImpersonationUser => _impersonationUser;

        /// <summary>
        /// Gets the storageProvider for this configuration.
        /// </summary>
        public DbStorageProvider StorageProvider {
            get;
        }

        /// <summary>
        /// Gets the only system specific part of the connectionstring.
        /// </summary>
        public ReadOnlyDictionary<string, string> SystemSpecificConnectionDetails {
            get;
        }

        /// <summary>
        /// Gets the system specific part of the connectionstring decrypted.
        /// </summary>
        public string SystemSpecificConnectionString => _systemSpecificConnectionString;

        /// <summary>
        /// Example: "impersonation.domain" becomes "common.impersonation.domain".
        /// </summary>
        public static string ToCommonPropertyName(string name) {
            return string.Format("{0}{1}", COMMONPREFIX, name);
        }

        /// <summary>
        /// Gets a ConnectionDetail.
        /// </summary>
        /// <param name="key">The key for the detail (looked up as lowerInvariant).</param>
        /// <returns><see langword="null"/> when the key is not found; otherwise the detail requested.</returns>
        public string ConnectionDetail(string key) {
            // The key is lowercased before the lookup, so callers may pass any casing.
            if (ConnectionDetails.TryGetValue(key.ToLowerInvariant(), out var value)) {
                return value;
            }

            return null;
        }

        /// <summary>
        /// Gets the all common properties as a dictionary.
        /// </summary>
        /// <returns>A IDictionary with the common properties.</returns>
        public IDictionary<string, string> GetCommonProperties() {
            // The returned keys have the prefix removed, so "common.impersonation.username" is
            // returned as "impersonation.username". The prefix test here uses the default string
            // comparison.
            return ConnectionDetails.Where(d => d.Key.StartsWith(COMMONPREFIX)).ToDictionary(d => d.Key.Replace(COMMONPREFIX, string.Empty), d => d.Value);
        }

        /// <summary>
        /// Gets a common property with a specific name.
        /// </summary>
        /// <typeparam name="T">The expected type of the property value.</typeparam>
        /// <param name="name">The name / key .</param>
        /// <returns>The common property or <see langword="null"/>.</returns>
        public T GetCommonProperty<T>(string name) {
            // When the key is missing, this returns null for reference types and zero or the empty
            // value for value types.
            return GetCommonProperty(name, default(T));
        }

        /// <summary>
        /// Gets the common property.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns> The common property or <see langword="null"/>.</returns>
        public string GetCommonProperty(string name) {
            return GetCommonProperty<string>(name, null);
        }

        /// <summary>
        /// Gets the common property with a default value.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>The common property.</returns>
        public string GetCommonProperty(string name, string defaultValue) {
            // The name is passed without the prefix. For example, "impersonation.username" is
            // looked up as "common.impersonation.username".
            var realName = DbConfiguration.ToCommonPropertyName(name);
            // The raw string is returned as stored. It is not deserialized, unlike the generic
            // overload.
            if (!ConnectionDetails.ContainsKey(realName)) {
                return defaultValue;
            }
            return ConnectionDetails[realName];
        }

        /// <summary>
        /// Gets the common property with the default value specified by defaultValue.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <typeparam name="T">The expected type of the property.</typeparam>
        /// <returns>The property itself or <see langword="null"/>.</returns>
        public T GetCommonProperty<T>(string name, T defaultValue) {
            var realName = DbConfiguration.ToCommonPropertyName(name);

            // The default value is returned as it is when the key is missing. Deserialization
            // happens only for keys that are present.
            if (!ConnectionDetails.ContainsKey(realName)) {
                return defaultValue;
            }

            var value = ConnectionDetails[realName];

            // A stored value that is present but does not fit T fails inside the Serializer, not
            // here.
            return Serializer.Deserialize<T>(value);
        }
    }
}
