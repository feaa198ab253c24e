/*
 * Reads and writes method definitions as XML with XmlSerializer. LoadMxml validates the input
 * against DotNetFrameworkXmlSerializer's schema set while it deserializes. It gathers every
 * validation error and exception in one list and throws a single XmlValidationException if that
 * list is not empty; otherwise it runs AfterDeserialization and returns the method. Unknown
 * attributes, elements and nodes do not stop loading; they are logged at Verbose level. SaveMxml
 * and ToXml serialize in the other direction, and SaveMxml reports failure by logging and
 * returning false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;


namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	internal static class MethodLoader
	{
		/// <summary>
		/// Validation errors do not stop the read. They are gathered together with any thrown
		/// exception, so the caller sees all problems at once. For example, two schema errors and
		/// no exception still cause a throw that carries both errors.
		/// </summary>
		public static Method LoadMxml(string methodXml)
		{
			var method = (Method)null;
			var errors = new List<Exception>();
			var readerSettings = CreateReaderSettings(errors);
			try
			{
				using (var reader = XmlReader.Create(new System.IO.StringReader(methodXml), readerSettings))
				{
					method = LoadMxml(reader);
				}
			}
			catch (Exception e)
			{
				errors.Add(e);
			}
			if (errors.Count > 0)
			{
				// Any collected error causes a throw, even if deserialization produced a method,
				// so a document with schema errors never yields a result.
				throw XmlValidationException.Create(typeof(IMethod), errors);
			}
			return method;
		}

		/// <summary>
		/// Returns true on success. Any exception is logged to the system event log and reported as
		/// false instead of being thrown.
		/// </summary>
		public static bool SaveMxml(Method method, Stream methodStream, bool readCompressed)
		{
			try
			{
				var serializer = CreateXmlSerializer();
				using (XmlWriter.Create(methodStream))
				{
					serializer.Serialize(methodStream, method);
				}
				return true;
			}
			catch (Exception e)
			{
				Evvitor.Base.Framework.FrameworkServices.Utilities.LoggingUtility.LogException(ExternalServices.SystemEventLog, e);
				return false;
			}
		}

		/// <summary>
		/// Because a ValidationEventHandler is attached, the reader reports schema errors to it
		/// instead of throwing. The handler adds them to the caller's list, which LoadMxml checks
		/// afterwards.
		/// </summary>
		private static XmlReaderSettings CreateReaderSettings(List<Exception> errors)
		{
			var readerSettings = new XmlReaderSettings();
			readerSettings.Schemas.Add(DotNetFrameworkXmlSerializer.XmlSchemaSet);
			readerSettings.ValidationType = ValidationType.Schema;
			readerSettings.ValidationEventHandler += delegate(object sender, ValidationEventArgs e)
			{
				errors.Add(e.Exception);
			};
			return readerSettings;
		}

		private static XmlWriterSettings CreateWriterSettings()
		{
			return new XmlWriterSettings();
		}

		/// <summary>
		/// Creates a new serializer on each call. Its handlers log unknown XML content at Verbose
		/// level instead of failing.
		/// </summary>
		private static XmlSerializer CreateXmlSerializer()
		{
			var xmlSerializer = new XmlSerializer(typeof(Method));
			xmlSerializer.UnknownAttribute += delegate(object sender, XmlAttributeEventArgs e) { ExternalServices.SystemEventLog.LogEvent(xmlSerializer, TraceEventType.Verbose, 0, "The attribute {0} is unknown. Expected was {1} (Line: {2}, Position: {3}, Type: {4}", e.Attr.Name, e.ExpectedAttributes, e.LineNumber, e.LinePosition, e.ObjectBeingDeserialized.GetType().Name); };
			xmlSerializer.UnknownElement += delegate(object sender, XmlElementEventArgs e) { ExternalServices.SystemEventLog.LogEvent(xmlSerializer, TraceEventType.Verbose, 0, "The element {0} is unknown. Expected was {1} (Line: {2}, Position: {3}, Type: {4}", e.Element.Name, e.ExpectedElements, e.LineNumber, e.LinePosition, e.ObjectBeingDeserialized.GetType().Name); };
			xmlSerializer.UnknownNode += delegate(object sender, XmlNodeEventArgs e) { ExternalServices.SystemEventLog.LogEvent(xmlSerializer, TraceEventType.Verbose, 0, "The node {0} is unknown. (Line: {1}, Position: {2}, Type: {3}", e.Name, e.LineNumber, e.LinePosition, e.ObjectBeingDeserialized.GetType().Name); };
			return xmlSerializer;
		}

		/// <summary>
		/// AfterDeserialization runs only after the whole object graph has been read. Anything it
		/// throws is caught by the public LoadMxml and added to its error list.
		/// </summary>
		private static Method LoadMxml(XmlReader methodReader)
		{
			var xmlSerializer = CreateXmlSerializer();
			var method = (Method)xmlSerializer.Deserialize(methodReader);
			method.AfterDeserialization();
			return method;
		}

		/// <summary>
		/// Serializes into a StringBuilder. The writer is disposed before the builder is read, so
		/// all buffered output has been flushed. With default settings and a StringWriter, the XML
		/// declaration states UTF-16 encoding.
		/// </summary>
		internal static string ToXml(Method method)
		{
			var serializer = CreateXmlSerializer();
			var writerSettings = CreateWriterSettings();
			var stringBuilder = new StringBuilder();
			using (var writer = XmlWriter.Create(new StringWriter(stringBuilder), writerSettings))
			{
				serializer.Serialize(writer, method);
			}
			return stringBuilder.ToString();
		}
	}
}
