/*
 * Presents the settings of a SQL Server storage connection as typed properties over the connection
 * string held by the base StorageConnectionStringBuilder. Each property reads and writes through
 * the base GetValue and SetValue, or their encrypted variants for the two passwords, and the
 * attributes give each property a localized name, a category and its editing behavior.
 * IntegratedSecurity is computed from the credentials rather than stored, and DebuggerOutput
 * formats the non-secret values for diagnostics.
 */
using System.ComponentModel;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Plugin.DatabaseStorage.Properties;
using Method = Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.DatabaseStorage
{
    /// <summary>
    /// Строитель объекта строки подключения к хранилищу
    /// </summary>
    public class SqlServerStorageLocationConnectionStringBuilder :
        StorageConnectionStringBuilder
    {
        /// <summary>
        /// Assigning ConnectionString here loads the existing values, so the getters below read
        /// from it at once; the null default leaves a builder with no values set.
        /// </summary>
        internal SqlServerStorageLocationConnectionStringBuilder(string connectionString = null)
        {
            // задать строку подключения
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Домен имперсонализации
        /// </summary>
        [LocalizedDisplayName(typeof(Resources), "ImpersonationDomain")]
        [LocalizedCategory(typeof(Resources), "Impersonation")]
        [DataType(Method.AttributeDataType.SingleLineText)]
        [UpdateSourceTrigger(UpdateSourceTriggerAttribute.Trigger.PropertyChanged)]
        public string ImpersonationDomain
        {
            // The explicit key "common.impersonation.domain" is passed together with the property
            // expression, so getter and setter must keep the same key or a stored value will not
            // be read back.
            get { return GetValue(() => ImpersonationDomain, "common.impersonation.domain"); }
            set { SetValue(() => ImpersonationDomain, value, "common.impersonation.domain"); }
        }

        /// <summary>
        /// Пароль пользователя имперсонализации
        /// </summary>
        [LocalizedDisplayName(typeof(Resources), "ImpersonationPassword")]
        [LocalizedCategory(typeof(Resources), "Impersonation")]
        [DataType(Method.AttributeDataType.SingleLineText)]
        [UpdateSourceTrigger(UpdateSourceTriggerAttribute.Trigger.PropertyChanged)]
        [PasswordPropertyText(true)]
        public string ImpersonationPassword
        {
            // The password goes through the encrypted accessors under its own key, so it is not
            // handled as plain text like the domain and user name.
            get { return GetEncryptedValue(() => ImpersonationPassword, "common.impersonation.password"); }
            set { SetValueEncrypted(() => ImpersonationPassword, value, "common.impersonation.password"); }
        }

        /// <summary>
        /// Имя пользователя имперсонализации
        /// </summary>
        [LocalizedDisplayName(typeof(Resources), "ImpersonationUser")]
        [LocalizedCategory(typeof(Resources), "Impersonation")]
        [DataType(Method.AttributeDataType.SingleLineText)]
        [UpdateSourceTrigger(UpdateSourceTriggerAttribute.Trigger.PropertyChanged)]
        public string ImpersonationUser
        {
            // The getter and setter share the key "common.impersonation.username"; changing one
            // without the other breaks the round trip.
            get { return GetValue(() => ImpersonationUser, "common.impersonation.username"); }
            set { SetValue(() => ImpersonationUser, value, "common.impersonation.username"); }
        }

        /// <summary>
        /// Признак использования проверки подлинности Windows
        /// </summary>
        [Browsable(false)]
        public bool IntegratedSecurity
        {
            // True when either credential is null, empty or whitespace. For example, Username "sa"
            // with an empty Password still gives true. Browsable(false) keeps this derived flag
            // out of the editable list.
            get { return string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password); }
        }

        /// <summary>
        /// Пароль в хранилище
        /// </summary>
        [LocalizedDisplayName(typeof(Resources), "Password")]
        [LocalizedCategory(typeof(Resources), "Credentials")]
        [DataType(Method.AttributeDataType.SingleLineText)]
        [UpdateSourceTrigger(UpdateSourceTriggerAttribute.Trigger.PropertyChanged)]
        [PasswordPropertyText(true)]
        public string Password
        {
            // No explicit key is passed here, unlike the impersonation password.
            get { return GetEncryptedValue(() => Password); }
            set { SetValueEncrypted(() => Password, value); }
        }

        /// <summary>
        /// Имя хоста сервера хранилища
        /// </summary>
        [LocalizedDisplayName(typeof(Resources), "Server")]
        [LocalizedCategory(typeof(Resources), "Connection")]
        [DataType(Method.AttributeDataType.SingleLineText)]
        [UpdateSourceTrigger(UpdateSourceTriggerAttribute.Trigger.PropertyChanged)]
        public string Server
        {
            // The server name is stored as given, with no checks on its format.
            get { return GetValue(() => Server); }
            set { SetValue(() => Server, value); }
        }

        /// <summary>
        /// Показать разделы
        /// </summary>
        public override bool ShowCategories { get { return true; } }

        /// <summary>
        /// Имя пользователя для подключения к хранилищу
        /// </summary>
        [LocalizedDisplayName(typeof(Resources), "Username")]
        [LocalizedCategory(typeof(Resources), "Credentials")]
        [DataType(Method.AttributeDataType.SingleLineText)]
        [UpdateSourceTrigger(UpdateSourceTriggerAttribute.Trigger.PropertyChanged)]
        public string Username
        {
            // The getter reads "User Id" first and falls back to "username" only when that value
            // is null or empty, so both key spellings are accepted on read.
            get
            {
                // взять имя пользователя из памяти
                string username = GetValue(() => Username, "User Id");

                // если пустое значение
                if (string.IsNullOrEmpty(username))
                    // взять имя пользователя другим способом
                    username = GetValue(() => Username, "username");

                // вернуть значение
                return username;
            }
            // Writes go to "User Id" alone, so a value saved under "username" is read only while
            // "User Id" stays empty.
            set { SetValue(() => Username, value, "User Id"); }
        }

        /// <summary>
        /// Отладочный вывод
        /// </summary>
        public string DebuggerOutput()
        {
            // Neither password is included, so this text can be logged without exposing
            // credentials.
            return string.Format(
                "\tImpersonationDomain: {0}\n" +
                "\tImpersonationUser: {1}\n" +
                "IntegratedSecurity: {2}\n" +
                "\tServer: {3}\n" +
                "\tUsername: {4}\n",
                ImpersonationDomain,
                ImpersonationUser,
                IntegratedSecurity,
                Server,
                Username);
        }
    }
}
