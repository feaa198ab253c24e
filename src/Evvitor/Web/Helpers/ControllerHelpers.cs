/*
 * Helpers for controllers: they convert attribute values posted by the web UI into typed values,
 * read a correlation id from HTTP request headers and write log lines that carry it, and
 * deserialize an automation Tasks document from a stream. ConvertFromWebUIValue dispatches on the
 * attribute's data type and hands combined values to GetCombinedValue, which merges one part into
 * the proxy's current value. A value that fails to parse gives null rather than an exception.
 */
namespace Evvitor.Web.Helpers
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Xml;
    using System.Xml.Serialization;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Automation;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Utilities;
    using Evvitor.Base.WebUtilities;
    using Evvitor.Web.Models;

    public static class ControllerHelpers
    {
        /// <summary>
        /// Each data type has its own parser. A failed parse returns null instead of throwing, and
        /// unlisted types return the input string unchanged, so null means both "no value" and
        /// "unparsable".
        /// </summary>
        public static object ConvertFromWebUIValue(this string attributeValue, IAttributeType attributeType, ProxyBase proxy = null, AttributeOptions attributeOptions = null)
        {
            switch (attributeType.DataType)
            {
                case AttributeDataType.Boolean:
                    var boolValue = false;
                    if (StorageUtility.TryToBoolean(attributeValue, out boolValue))
                    {
                        return boolValue;
                    }
                    return null;

                case AttributeDataType.Integer:
                    var intValue = 0;
                    // Integers and floats are read in the data culture, so decimal and group
                    // separators follow that culture rather than the server's current culture.
                    if (StorageUtility.TryToInteger(ExternalServices.GetDataCulture(), attributeValue, out intValue))
                    {
                        return intValue;
                    }
                    return null;

                case AttributeDataType.Float:
                    var decimalValue = 0.0;
                    if (StorageUtility.TryToDouble(ExternalServices.GetDataCulture(), attributeValue, out decimalValue))
                    {
                        return decimalValue;
                    }
                    return null;

                case AttributeDataType.Date:
                    DateTime dateTime;
                    // Only the exact form yyyy-MM-dd is accepted; the result is midnight of that
                    // day with Kind set to Unspecified, so no time zone conversion is applied to
                    // dates.
                    if (DateTime.TryParseExact(attributeValue, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dateTime))
                    {
                        return DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified);
                    }
                    return null;

                case AttributeDataType.Time:
                    DateTime time;
                    if (DateTime.TryParseExact(attributeValue, "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.NoCurrentDateDefault, out time))
                    {
                        // The value is marked Unspecified and then converted with the storage
                        // context's time zone. A one-day offset keeps the conversion within range,
                        // and only the time of day is kept, on the date 0001-01-01.
                        var storageTime = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.AddDays(1), DateTimeKind.Unspecified), WebApplication.Current.StorageContext.TimeZone);
                        return new DateTime(storageTime.TimeOfDay.Ticks, storageTime.Kind);
                    }
                    return null;

                case AttributeDataType.Timestamp:
                    DateTime utcDateTime;
                    // With the zzz offset present, parsing adjusts the value to the server's local
                    // time. ConvertTime then treats the Unspecified value as local and moves it
                    // into the storage context's time zone.
                    if (DateTime.TryParseExact(attributeValue, "yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out utcDateTime))
                    {
                        return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(utcDateTime, DateTimeKind.Unspecified), WebApplication.Current.StorageContext.TimeZone);
                    }

                    // Deserialization from UI might not always specify a TimeZone
                    if (DateTime.TryParseExact(attributeValue, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out utcDateTime))
                    {
                        return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(utcDateTime, DateTimeKind.Unspecified), WebApplication.Current.StorageContext.TimeZone);
                    }
                    return null;

                case AttributeDataType.CombinedValue:
                    return GetCombinedValue(attributeValue, attributeType, proxy, attributeOptions);

                case AttributeDataType.LinksValue:
                    // Blank or whitespace-only link text is treated as no value.
                    if (!string.IsNullOrWhiteSpace(attributeValue))
                    {
                        return attributeValue;
                    }
                    return null;

                case AttributeDataType.StringCollection:
                    // Null stays null; any other text is read as a JSON string array.
                    if (attributeValue == null)
                    {
                        return null;
                    }
                    return attributeValue.FromJson<string[]>();

                default:
                    return attributeValue;
            }
        }

        /// <summary>
        /// Looks for the header "CorrelationId" first and falls back to "x-correlation-id",
        /// returning the first value found. A null request, no headers, or neither header gives
        /// null.
        /// </summary>
        public static string GetCorrelationId(this HttpRequestMessage request)
        {
            if (request == null)
            {
                return null;
            }

            if (request.Headers.IsEmpty())
            {
                return null;
            }

            if (!request.Headers.TryGetValues("CorrelationId", out var headerValues) &&
                !request.Headers.TryGetValues("x-correlation-id", out headerValues))
            {
                return null;
            }

            return headerValues.FirstOrDefault();
        }

        /// <summary>
        /// Any non-empty item type yields the same dialog view name; null or empty yields an empty
        /// string.
        /// </summary>
        public static string GetDialogViewToShow(string itemType)
        {
            string dialogView = string.Empty;

            if (!string.IsNullOrEmpty(itemType))
            {
                dialogView = "CoronaSelectionDialog";
            }

            return dialogView;
        }

        /// <summary>
        /// Reads the whole stream as text. If that text contains a NUL character, the stream is
        /// rewound and read again as big-endian UTF-16, so the stream must be seekable for that
        /// path.
        /// </summary>
        public static Tasks GetTasks(Stream stream)
        {
            if (stream == null)
            {
                return null;
            }

            var serializer = new XmlSerializer(typeof(Tasks));
            var tasksAsString = new StreamReader(stream).ReadToEnd();

            if (tasksAsString.Contains("\0"))
            {
                stream.Seek(0, SeekOrigin.Begin);
                tasksAsString = new StreamReader(stream, System.Text.Encoding.BigEndianUnicode).ReadToEnd();
            }

            // If the tasks file didn't specify a namespace, we need to correct for the correct XML parsing
            // to account for both scenarios we simply use a prefix match
            if (!System.Text.RegularExpressions.Regex.IsMatch(tasksAsString, @"\<Tasks[^\>]*xmlns=[^\>]*\>"))
            {
                tasksAsString = tasksAsString.Replace(
                    "<Tasks",
                    "<Tasks xmlns=\"http://schemas.vendor.example/configuration/v3\"");
            }

            try
            {
                using (var reader = new StringReader(tasksAsString))
                using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    return (Tasks)serializer.Deserialize(xmlReader);
                }
            }
            catch (Exception e)
            {
                e.LogException();
                return null;
            }
        }

        /// <summary>
        /// Builds the line as caller, then "Correlation id:", the id, and the message. For example,
        /// a call from Post with id "abc" and message "done" logs "Post: Correlation id: abc:
        /// done"; a missing id leaves an empty gap. The event id is always 0.
        /// </summary>
        public static void LogWithCorrelationId(this HttpRequestMessage request, System.Diagnostics.TraceEventType logLevel, string message, [System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "")
        {
            ExternalServices.SystemEventLog.LogEvent(ExternalServices.SystemEventLog.GetType(), logLevel, 0, callerMemberName + ": Correlation id: " + request.GetCorrelationId() + ": " + message);
        }

        /// <summary>
        /// Updates one part of a combined value: it starts from the proxy's current CombinedValue,
        /// or a new one, and changes only the part named by AttributePart. Without options it
        /// returns null.
        /// </summary>
        private static object GetCombinedValue(string attributeValue, IAttributeType attributeType, ProxyBase proxy, AttributeOptions attributeOptions)
        {
            if (attributeOptions == null)
            {
                return null;
            }

            // The as cast gives null when the proxy has no value or holds another type, and a
            // fresh CombinedValue is then used.
            var value = proxy?.GetAttributeValue(attributeType.Name) as CombinedValue;

            if (value == null)
            {
                value = new CombinedValue();
            }

            if ("FloatPart".Equals(attributeOptions.AttributePart, StringComparison.InvariantCultureIgnoreCase))
            {
                // A null input resets FloatPart to 0. Text that is not a number leaves FloatPart
                // unchanged. The number is read in the data culture, as in the Float case.
                if (float.TryParse(attributeValue, NumberStyles.Float | NumberStyles.AllowThousands, ExternalServices.GetDataCulture(), out var floatValue) || attributeValue == null)
                {
                    value.FloatPart = attributeValue == null ? 0 : floatValue;
                }
            }
            else if ("SelectionValuePart".Equals(attributeOptions.AttributePart, StringComparison.InvariantCultureIgnoreCase))
            {
                // The selection part is taken as given, null included.
                value.SelectionValuePart = attributeValue;
            }

            // The result is null when both parts are empty. For example, FloatPart "0" with no
            // selection gives null, while "2.5" gives a value whose FloatPart is 2.5.
            if (value.FloatPart != 0 || !string.IsNullOrEmpty(value.SelectionValuePart))
            {
                return value;
            }

            return null;
        }
    }
}
