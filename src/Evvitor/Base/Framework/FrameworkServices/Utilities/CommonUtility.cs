using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Utilities;
using Newtonsoft.Json;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// General helpers: connection strings ("key=value;" lists), hashes, type and value helpers,
    /// and SQL execution with the wait-and-retry policies.
    /// </summary>
    public static class CommonUtility
    {
        /// <summary>
        /// The prefix of the connection string keys that are meant for the storage itself, not for
        /// the database server (e.g. "common.tenant").
        /// </summary>
        private const string COMMON_PREFIX = "common.";

        /// <summary>
        /// SQL Server error numbers that are worth another attempt: deadlock victim, timeout,
        /// lost or refused connections and the throttling errors of Azure SQL.
        /// </summary>
        private static readonly HashSet<int> _transientSqlErrors = new HashSet<int>
        {
            -2, 20, 64, 233, 1205, 4060, 10053, 10054, 10060, 10928, 10929, 40143, 40197, 40501, 40613, 49918, 49919, 49920
        };

        #region Connection strings

        /// <summary>
        /// Splits a connection string into its parts. Keys are lower-cased and looked up without
        /// regard to case; quoted values lose their quotes. Null or blank gives an empty
        /// dictionary.
        /// </summary>
        public static Dictionary<string, string> ParseConnectionString(this string connectionString)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return result;
            }

            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            foreach (string key in builder.Keys)
            {
                result[key.ToLowerInvariant()] = Convert.ToString(builder[key], CultureInfo.InvariantCulture);
            }

            return result;
        }

        /// <summary>
        /// Joins the parts to a connection string, quoting values where needed; the reverse of
        /// ParseConnectionString.
        /// </summary>
        public static string BuildConnectionString(this IDictionary<string, string> parts)
        {
            if (parts == null)
            {
                throw new ParameterException(nameof(parts), nameof(BuildConnectionString));
            }

            var builder = new DbConnectionStringBuilder();
            foreach (var part in parts)
            {
                builder[part.Key] = part.Value;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// The connection string for the database server alone: the "common." keys are left out
        /// and an encrypted value is decrypted.
        /// </summary>
        public static string BuildSystemConnectionString(IDictionary<string, string> parts)
        {
            if (parts == null)
            {
                throw new ParameterException(nameof(parts), nameof(BuildSystemConnectionString));
            }

            var systemParts = parts.Where(p => !p.Key.StartsWith(COMMON_PREFIX, StringComparison.InvariantCultureIgnoreCase))
                                   .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);

            return CryptoUtility.TryDecrypt(BuildConnectionString(systemParts));
        }

        /// <summary>
        /// The value of key, or null if the dictionary or the key is missing.
        /// </summary>
        public static TValue GetValue<TKey, TValue>(IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
        {
            if (dictionary == null || key == null)
            {
                return default(TValue);
            }

            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        #endregion

        #region Hashes

        /// <summary>
        /// The SHA-512 hash of the UTF-8 text as lower-case hex; null counts as the empty text.
        /// </summary>
        public static string GetSHA512Hash(this string value)
        {
            using (var sha = SHA512.Create())
            {
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)));
            }
        }

        /// <summary>
        /// The hash of the values' texts in their order, each ended by a line break.
        /// </summary>
        public static string GetSHA512Hash<T>(this IEnumerable<T> values)
        {
            var text = new StringBuilder();
            foreach (var value in values ?? Enumerable.Empty<T>())
            {
                text.Append(Convert.ToString(value, CultureInfo.InvariantCulture)).Append('\n');
            }

            return GetSHA512Hash(text.ToString());
        }

        /// <summary>
        /// The hash of the value's invariant text (e.g. a number or a StringBuilder's content).
        /// </summary>
        public static string GetSHA512Hash(this object value)
        {
            return GetSHA512Hash(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The MD5 hash of the UTF-8 text as lower-case hex (the form Gravatar expects).
        /// </summary>
        public static string GetMD5Hash(this string value)
        {
            using (var md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)));
            }
        }

        /// <summary>
        /// PBKDF2 with HMAC-SHA512 and 10000 iterations over the password and salt; 64 bytes,
        /// Base64 encoded. Any salt length is accepted.
        /// </summary>
        public static string GetPBKDF2Hash(this string password, byte[] salt)
        {
            if (password == null)
            {
                throw new ParameterException(nameof(password), nameof(GetPBKDF2Hash));
            }
            if (salt == null)
            {
                throw new ParameterException(nameof(salt), nameof(GetPBKDF2Hash));
            }

            const int iterations = 10000;
            const int length = 64;
            using (var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(password)))
            {
                var result = new byte[length];
                var blockSalt = new byte[salt.Length + 4];
                Buffer.BlockCopy(salt, 0, blockSalt, 0, salt.Length);
                var offset = 0;
                for (var block = 1; offset < length; block++)
                {
                    blockSalt[salt.Length] = (byte)(block >> 24);
                    blockSalt[salt.Length + 1] = (byte)(block >> 16);
                    blockSalt[salt.Length + 2] = (byte)(block >> 8);
                    blockSalt[salt.Length + 3] = (byte)block;

                    var u = hmac.ComputeHash(blockSalt);
                    var t = (byte[])u.Clone();
                    for (var i = 1; i < iterations; i++)
                    {
                        u = hmac.ComputeHash(u);
                        for (var j = 0; j < t.Length; j++)
                        {
                            t[j] ^= u[j];
                        }
                    }

                    var count = Math.Min(t.Length, length - offset);
                    Buffer.BlockCopy(t, 0, result, offset, count);
                    offset += count;
                }

                return Convert.ToBase64String(result);
            }
        }

        private static string ToHex(byte[] bytes)
        {
            var text = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }

            return text.ToString();
        }

        #endregion

        #region Values and types

        /// <summary>
        /// True if value equals one of values.
        /// </summary>
        public static bool In<T>(this T value, params T[] values)
        {
            return In(value, (IEnumerable<T>)values);
        }

        public static bool In<T>(this T value, IEnumerable<T> values)
        {
            return values != null && values.Contains(value);
        }

        /// <summary>
        /// The selector's result for a value that is not null, otherwise defaultValue.
        /// </summary>
        public static TResult TryGet<T, TResult>(this T value, Func<T, TResult> selector, TResult defaultValue = default(TResult))
        {
            if (selector == null)
            {
                throw new ParameterException(nameof(selector), nameof(TryGet));
            }

            return value == null ? defaultValue : selector(value);
        }

        /// <summary>
        /// The getter's result, or the default value if the getter throws.
        /// </summary>
        public static T TryGetValue<T>(Func<T> getter)
        {
            try
            {
                return getter();
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// The value as T, or defaultValue if it is not a T.
        /// </summary>
        public static T TryCast<T>(this object value, T defaultValue = null) where T : class
        {
            return value as T ?? defaultValue;
        }

        /// <summary>
        /// True if the value is null or its type's default (0, Guid.Empty, ...).
        /// </summary>
        public static bool IsDefault<T>(this T value)
        {
            return EqualityComparer<T>.Default.Equals(value, default(T));
        }

        /// <summary>
        /// True if the enum value has at least one bit of any of the flags.
        /// </summary>
        public static bool HasAnyFlag<T>(T value, params T[] flags) where T : struct
        {
            var bits = ToBits(value);
            return flags != null && flags.Any(f => (bits & ToBits(f)) != 0);
        }

        private static ulong ToBits(object value)
        {
            switch (Convert.GetTypeCode(value))
            {
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                    return unchecked((ulong)Convert.ToInt64(value, CultureInfo.InvariantCulture));
                default:
                    return Convert.ToUInt64(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Equal if both are null, or neither is and every selector gives equal values.
        /// </summary>
        public static bool Equals<T>(T self, T other, params Func<T, object>[] selectors) where T : class
        {
            if (ReferenceEquals(self, other))
            {
                return true;
            }
            if (ReferenceEquals(self, null) || ReferenceEquals(other, null))
            {
                return false;
            }

            return selectors.All(s => object.Equals(s(self), s(other)));
        }

        /// <summary>
        /// The value rounded to the nearest int and held within the int range, so the open limits
        /// of an attribute type (float.MinValue, float.MaxValue) give int.MinValue and int.MaxValue.
        /// </summary>
        public static int ToInt(this float value)
        {
            if (value <= int.MinValue)
            {
                return int.MinValue;
            }
            if (value >= int.MaxValue)
            {
                return int.MaxValue;
            }

            return (int)Math.Round(value);
        }

        /// <summary>
        /// The value converted to T; null gives the default, enums are parsed from their names or
        /// numbers, and a Nullable target takes its underlying type.
        /// </summary>
        public static T ChangeType<T>(this object value)
        {
            var result = ChangeType(value, typeof(T));
            return result == null ? default(T) : (T)result;
        }

        public static object ChangeType(this object value, Type type)
        {
            if (type == null)
            {
                throw new ParameterException(nameof(type), nameof(ChangeType));
            }
            if (value == null || value is DBNull)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }

            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsEnum)
            {
                return value is string text ? Enum.Parse(target, text, true) : Enum.ToObject(target, value);
            }
            if (target == typeof(Guid))
            {
                return Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The type of the (assembly-qualified or full) name, searched in the loaded assemblies
        /// too; null if there is none.
        /// </summary>
        public static Type LoadType(this string typeName)
        {
            TryGetType(typeName, out var type, false);
            return type;
        }

        public static bool TryGetType(string typeName, out Type type, bool ignoreCase)
        {
            type = null;
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return false;
            }

            type = Type.GetType(typeName, false, ignoreCase);
            if (type == null)
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(typeName, false, ignoreCase);
                    if (type != null)
                    {
                        break;
                    }
                }
            }

            return type != null;
        }

        /// <summary>
        /// The items of a non-generic collection as a typed sequence.
        /// </summary>
        public static IEnumerable<T> AsEnumerable<T>(this IEnumerable items)
        {
            return items == null ? Enumerable.Empty<T>() : items.Cast<T>();
        }

        /// <summary>
        /// The items of a sequence as a non-generic list (the form the document templates work on).
        /// </summary>
        public static ArrayList ToArrayList<T>(this IEnumerable<T> items)
        {
            return items == null ? new ArrayList() : new ArrayList(items.ToList());
        }

        public static IEnumerable<SqlParameter> AsEnumerable(this SqlParameterCollection parameters)
        {
            return AsEnumerable<SqlParameter>(parameters);
        }

        /// <summary>
        /// The current time in the given time zone (local time without a zone).
        /// </summary>
        public static DateTime TimeZoneNow(TimeZoneInfo timeZone)
        {
            return timeZone == null ? DateTime.Now : TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
        }

        /// <summary>
        /// The words of the text, each starting upper case, joined without separators, e.g.
        /// "my new attribute" gives "MyNewAttribute".
        /// </summary>
        public static string ToPascalCase(this string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var result = new StringBuilder(text.Length);
            var startOfWord = true;
            foreach (var c in text)
            {
                if (!char.IsLetterOrDigit(c))
                {
                    startOfWord = true;
                    continue;
                }

                result.Append(startOfWord ? char.ToUpperInvariant(c) : c);
                startOfWord = false;
            }

            return result.ToString();
        }

        /// <summary>
        /// The upper-case letters of the text, e.g. "Business Process" gives "BP".
        /// </summary>
        public static string ExtractCapitals(string text)
        {
            return text == null ? null : new string(text.Where(char.IsUpper).ToArray());
        }

        #endregion

        #region Copies

        /// <summary>
        /// A deep copy made by a JSON round trip, so only what JSON carries is copied.
        /// </summary>
        public static T Clone<T>(T source)
        {
            if (source == null)
            {
                return default(T);
            }

            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            return (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(source, source.GetType(), settings), source.GetType(), settings);
        }

        /// <summary>
        /// A deep copy made by an XML serialization round trip, so only what the XML carries is
        /// copied.
        /// </summary>
        public static T CloneFromXML<T>(T source)
        {
            if (source == null)
            {
                return default(T);
            }

            var serializer = new XmlSerializer(source.GetType());
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, source);
                stream.Position = 0;
                return (T)serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// Copies every public instance property that source's type can read and target can
        /// write; indexers are skipped.
        /// </summary>
        public static void CopyProperties(object source, object target)
        {
            if (source == null)
            {
                throw new ParameterException(nameof(source), nameof(CopyProperties));
            }
            if (target == null)
            {
                throw new ParameterException(nameof(target), nameof(CopyProperties));
            }

            var targetType = target.GetType();
            foreach (var property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                var targetProperty = targetType.GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance);
                if (targetProperty == null || !targetProperty.CanWrite || targetProperty.GetSetMethod() == null
                    || !targetProperty.PropertyType.IsAssignableFrom(property.PropertyType))
                {
                    continue;
                }

                targetProperty.SetValue(target, property.GetValue(source));
            }
        }

        #endregion

        #region SQL

        /// <summary>
        /// Runs the command with the default wait-and-retry policy and returns the affected rows.
        /// </summary>
        public static int ExecuteNonQuery(SqlCommand command)
        {
            return ExecuteNonQuery(command, WaitAndRetry.Default);
        }

        /// <summary>
        /// Runs the command; a transient SQL error is retried after the policy's wait time, up to
        /// its retry count. With warningThreshold (milliseconds) a slower run is traced as a
        /// warning.
        /// </summary>
        public static int ExecuteNonQuery(this SqlCommand command, WaitAndRetry waitAndRetry, int? warningThreshold = null)
        {
            if (command == null)
            {
                throw new ParameterException(nameof(command), nameof(ExecuteNonQuery));
            }

            return Execute(command, waitAndRetry, warningThreshold, () => command.ExecuteNonQuery());
        }

        /// <summary>
        /// Reads every row of every result set through select, which gets the reader and the
        /// result set's index. The rows are read completely before they are returned.
        /// </summary>
        public static IEnumerable<T> ExecuteReader<T>(this SqlCommand command, Func<SqlDataReader, T> select, WaitAndRetry waitAndRetry)
        {
            if (select == null)
            {
                throw new ParameterException(nameof(select), nameof(ExecuteReader));
            }

            var result = new List<T>();
            ExecuteReader(command, (reader, resultSetIndex) => result.Add(select(reader)), result.Clear, waitAndRetry);
            return result;
        }

        /// <summary>
        /// Hands each row of every result set, with the result set's index, to readMethod.
        /// Before a retry onRestartReaderMethod is called, so rows gathered by the failed attempt
        /// can be dropped.
        /// </summary>
        public static void ExecuteReader(this SqlCommand command, Action<SqlDataReader, int> readMethod, Action onRestartReaderMethod, WaitAndRetry waitAndRetry)
        {
            if (command == null)
            {
                throw new ParameterException(nameof(command), nameof(ExecuteReader));
            }
            if (readMethod == null)
            {
                throw new ParameterException(nameof(readMethod), nameof(ExecuteReader));
            }

            var attempt = 0;
            Execute(command, waitAndRetry, null, () =>
            {
                if (attempt++ > 0)
                {
                    onRestartReaderMethod?.Invoke();
                }

                using (var reader = command.ExecuteReader())
                {
                    var resultSetIndex = 0;
                    do
                    {
                        while (reader.Read())
                        {
                            readMethod(reader, resultSetIndex);
                        }

                        resultSetIndex++;
                    }
                    while (reader.NextResult());
                }

                return 0;
            });
        }

        /// <summary>
        /// Runs the command under the wait-and-retry policy and returns the first column of the
        /// first row (null when there is none).
        /// </summary>
        public static object ExecuteScalar(this SqlCommand command, WaitAndRetry waitAndRetry)
        {
            if (command == null)
            {
                throw new ParameterException(nameof(command), nameof(ExecuteScalar));
            }

            object result = null;
            Execute(command, waitAndRetry, null, () =>
            {
                result = command.ExecuteScalar();
                return 0;
            });
            return result;
        }

        private static int Execute(SqlCommand command, WaitAndRetry waitAndRetry, int? warningThreshold, Func<int> execute)
        {
            for (var retry = 0; ; retry++)
            {
                var watch = Stopwatch.StartNew();
                try
                {
                    var result = execute();
                    if (warningThreshold.HasValue && watch.ElapsedMilliseconds > warningThreshold.Value)
                    {
                        Trace.TraceWarning("SQL command took {0} ms (threshold {1} ms): {2}", watch.ElapsedMilliseconds, warningThreshold.Value, command.CommandText);
                    }

                    return result;
                }
                catch (SqlException ex) when (retry < waitAndRetry.RetryCount && IsTransient(ex) && !IsTransactionLost(command))
                {
                    Thread.Sleep(waitAndRetry.WaitTime);
                }
            }
        }

        private static bool IsTransient(SqlException exception)
        {
            return exception.Errors.Cast<SqlError>().Any(e => _transientSqlErrors.Contains(e.Number));
        }

        /// <summary>
        /// A command whose transaction was rolled back by the server (its Connection is gone)
        /// cannot be repeated.
        /// </summary>
        private static bool IsTransactionLost(SqlCommand command)
        {
            return command.Transaction != null && command.Transaction.Connection == null;
        }

        #endregion
    }
}
