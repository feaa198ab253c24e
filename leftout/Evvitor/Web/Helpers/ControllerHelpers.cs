using Newtonsoft.Json;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Automation;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Models;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace Evvitor.Web.Helpers
{
    public static class ControllerHelpers
    {
        /// <summary>
        /// Converts a raw browser string into the typed value stored for the attribute type; a
        /// value that cannot be parsed yields null, and unlisted data types pass the string through
        /// unchanged.
        /// </summary>
        public static object ConvertFromWebUIValue(this string attributeValue, IAttributeType attributeType, ProxyBase proxy = null, AttributeOptions attributeOptions = null)
        {

            switch (attributeType.DataType)
            {
                case AttributeDataType.Boolean:
                    if (StorageUtility.TryToBoolean(attributeValue, out var booleanValue))
                        return booleanValue;
                    return null;

                case AttributeDataType.Integer:
                    // Integers and floats are parsed with the data culture rather than the UI
                    // culture, so decimal separators must match it.
                    if (StorageUtility.TryToInteger(ExternalServices.GetDataCulture(), attributeValue, out var integer))
                        return integer;
                    return null;

                case AttributeDataType.Float:
                    if (StorageUtility.TryToDouble(ExternalServices.GetDataCulture(), attributeValue, out var floatValue))
                        return floatValue;
                    return null;

                case AttributeDataType.Date:
                    // We have to specify kind as "Unspecified" to get value correctly converted for AzureTable. When using DateTimeKind.Local (Default) Azure table storage will 
                    // throw an exception that it only accepts local time and UTC.
                    if (DateTime.TryParseExact(attributeValue, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var value))
                    {
                        // When calling an update the attribute value of type date has to be created exactly with the selected value without any conversion to the local time.
                        // No Convert.ToLocalTime must be called. If a time shift should occur, such a mechanism must be available directly in call or the effect
                        // must be accepted or compensated by other means. Common approach is to use the platform time zone here.
                        return DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
                    }
                    return null;

                case AttributeDataType.Time:
                    // NoCurrentDateDefault sets the date part to 0001-01-01 rather than today, so
                    // only the time-of-day carries meaning before the time zone conversion.
                    if (DateTime.TryParseExact(attributeValue, "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault | DateTimeStyles.AssumeLocal, out var timeValue))
                    { 
                        // When calling an update the attribute value of type time has to be created exactly with the selected value without any conversion to the local time.
                        // No Convert.ToLocalTime must be called. If a time shift should occur, such a mechanism must be available directly in call or the effect
                        // must be accepted or compensated by other means. Common approach is to use the platform time zone here first to generate
                        // according DateTime for conversion.
                        // A one-day offset keeps the conversion within range; only the time-of-day
                        // is kept, on the date 0001-01-01.
                        var storageTime = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(timeValue.AddDays(1), DateTimeKind.Unspecified), WebApplication.Current.StorageContext.TimeZone);
                        return new DateTime(storageTime.TimeOfDay.Ticks, storageTime.Kind);
                    }
                    return null;

                case AttributeDataType.DateTime:
                    // The offset is required by the zzz pattern, for example
                    // 2024-03-01T10:00:00+01:00; input without an offset fails to parse and
                    // returns null.
                    if (DateTime.TryParseExact(attributeValue, "yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dateTimeValue))
                    {
                        // When calling an update the attribute value of type datetime has to be created exactly with the selected value without any conversion to the local time.
                        // No Convert.ToLocalTime must be called. If a time shift should occur, such a mechanism must be available directly in call or the effect
                        // must be accepted or compensated by other means. Common approach is to use the platform time zone here first to generate
                        // according DateTime for conversion.
                        return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(dateTimeValue, DateTimeKind.Unspecified), WebApplication.Current.StorageContext.TimeZone);
                    }
                    return null;

                // Only one part of the combined value is updated per call; the other part is kept
                // from the stored value on the proxy, or a fresh value is used when there is none.
                case AttributeDataType.CombinedFloatSelection:
                    if (attributeOptions == null)
                        return null;

                    // Without a proxy the untouched part starts at its default value, so the
                    // result can reset the other part.
                    var combined = proxy?.GetAttributeValue(attributeType.Name) as CombinedValue ?? new CombinedValue();

                    // Intercept special case where we want to update the float part
                    if (nameof(combined.FloatPart).Equals(attributeOptions.AttributePart, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // In case the value transfered is convertible to a float set it to the combined value
                        if (float.TryParse(attributeValue, NumberStyles.Float | NumberStyles.AllowThousands, ExternalServices.GetDataCulture(), out var floatPartValue) || attributeValue == null)
                            combined.FloatPart = attributeValue != null ? floatPartValue : default;
                    }
                    else if (nameof(combined.SelectionValuePart).Equals(attributeOptions.AttributePart, StringComparison.InvariantCultureIgnoreCase))
                    {
                        combined.SelectionValuePart = attributeValue;
                    }

                    // Return combined value in case there is a value to write to the attribute, otherwise reset the
                    // value in database by writing null
                    return combined.FloatPart != default || !string.IsNullOrEmpty(combined.SelectionValuePart) ? combined : null;

                case AttributeDataType.SelectionText:
                    // Blank or whitespace-only selection text is stored as null.
                    return !string.IsNullOrWhiteSpace(attributeValue) ? attributeValue : null;

                case AttributeDataType.MultiSingleSelection:
                    if (attributeValue == null)
                        return null;

                    // The value is expected to be a JSON array of strings, for example ["a","b"].
                    var values = attributeValue.FromJson<string[]>();
                    return values;
            }

            return attributeValue;
        }

        /// <summary>
        /// Reads the first CorrelationId header; returns null when the request, the headers or that
        /// header are absent.
        /// </summary>
        public static string GetCorrelationId(this HttpRequestMessage request)
        {
            if (request == null)
                return null;

            if (request.Headers.IsEmpty())
                return null;

            if (!request.Headers.TryGetValues("CorrelationId", out var correlationIds))
                return null;

            return correlationIds.FirstOrDefault();
        }

        /// <summary>
        /// Any non-empty item type selects the same dialog view; null or empty returns an empty
        /// string.
        /// </summary>
        public static string GetDialogViewToShow(string itemType)
        {
            var dialogViewToShow = string.Empty;
            if (!string.IsNullOrEmpty(itemType))
                dialogViewToShow = "CoronaSelectionDialog";

            return dialogViewToShow;
        }

        /// <summary>
        /// Deserializes a task file; returns null for a null stream or when deserialization fails,
        /// and the failure is logged.
        /// </summary>
        public static Tasks GetTasks(Stream stream)
        {
            if (stream == null)
                return null;

            var xmlSerializer = new XmlSerializer(typeof(Tasks));

            // Encoding can be broken, so we attempt a decode in both encodings
            var streamReader = new StreamReader(stream);
            var streamText = streamReader.ReadToEnd();

            // An embedded NUL character means the first UTF-8 read was wrong, so the stream is
            // reread as big-endian UTF-16. This needs a seekable stream.
            if (streamText.Contains("\0"))
            {
                stream.Seek(0, SeekOrigin.Begin);

                streamReader = new StreamReader(stream, Encoding.BigEndianUnicode);
                streamText = streamReader.ReadToEnd();
            }

            // Update task XML elements lacking a namespace
            if (!Regex.IsMatch(streamText, @"\<Tasks[^\>]*xmlns=[^\>]*\>"))
            {
                // Only the first attribute-free occurrence pattern is checked; every "<Tasks" text
                // gets the namespace added, so the serializer can bind to the root element.
                streamText = streamText.Replace("<Tasks", "<Tasks xmlns=\"http://schemas.configuration.example/configuration/v3\"");
            }

            try
            {
                // DTDs and external resolution are turned off while reading this XML.
                using (var stringReader = new StringReader(streamText))
                using (var xmlReader = XmlReader.Create(stringReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    return (Tasks)xmlSerializer.Deserialize(xmlReader);
                }
            }
            catch (Exception ex)
            {
                // Return null if deserialization fails
                LoggingUtility.LogException(ex, 0, null, TraceEventType.Error, false);
                return null;
            }
        }

        public static void LogWithCorrelationId(this HttpRequestMessage request, TraceEventType logLevel, string message, [System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "")
        {
            // The caller's member name is prefixed automatically, so log lines read as "Method:
            // Correlation id: id: message"; the id part is empty when there is no header.
            ExternalServices.SystemEventLog.LogEvent(ExternalServices.SystemEventLog.GetType(), logLevel, 0, $"{callerMemberName}: Correlation id: {request.GetCorrelationId()}: {message}");
        }

    }
}
