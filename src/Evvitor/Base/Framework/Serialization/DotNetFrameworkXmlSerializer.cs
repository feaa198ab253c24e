/*
 * Converts objects to and from XML text with XmlSerializer, building a new serializer for the type
 * on every call. When created with validateSchema, Deserialize checks the input against the .xsd
 * files loaded at type initialization and turns all schema and read errors into one
 * XmlValidationException. After a read, an object that implements IAfterDeserialization gets its
 * AfterDeserialization call before it is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Exceptions;
namespace Evvitor.Base.Framework.Serialization
{
	public class DotNetFrameworkXmlSerializer : ISerializer
	{
		/// <summary>
		/// Runs once per process. It looks in the parent of the assembly's folder for folders whose
		/// names end in Data, and adds each .xsd file under them, at any depth, to the shared
		/// schema set.
		/// </summary>
		static DotNetFrameworkXmlSerializer()
		{
			XmlSchemaSet = new XmlSchemaSet();

			DirectoryInfo base_directory = new FileInfo(typeof(DotNetFrameworkXmlSerializer).Assembly.Location).Directory.Parent;

            foreach (DirectoryInfo data_directory in base_directory.GetDirectories("*Data"))
            {
                foreach (var file in data_directory.GetFiles("*.xsd", SearchOption.AllDirectories))
                {
                    using (var stream = file.OpenRead())
                    {
                        using (var reader = XmlReader.Create(stream))
                        {
                            XmlSchemaSet.Add(null, reader);
                            continue;
                        }
                    }
                }
            }
        }

		public DotNetFrameworkXmlSerializer(bool validateSchema = false)
		{
			_validateSchema = validateSchema;
		}

					bool _validateSchema = false;
		public static XmlSchemaSet XmlSchemaSet { get; private set; }

		public object? Deserialize(string? value, Type? valueType)
		{
			if (valueType == null) throw new ParameterException("valueType", "Deserialize");

			if (string.IsNullOrWhiteSpace(value))
				return null;

			XmlSerializer serializer = new XmlSerializer(valueType);

			using (StringReader reader = new StringReader(value))
			{
				object? result = null;

				// Validation problems and any exception from Deserialize land in one list, so a
				// run that reports errors throws even when an object was produced.
				if (_validateSchema)
				{
					List<Exception> validationExceptions = new List<Exception>();

                    using (XmlReader validationReader = XmlReader.Create(reader, CreateReaderSettings(valueType, validationExceptions)))
					{
						try
						{
							result = serializer.Deserialize(validationReader);
						}
						catch (Exception ex)
						{
							validationExceptions.Add(ex);
						}
					}
					if (validationExceptions.Count > 0)
						throw XmlValidationException.Create(valueType, validationExceptions);
				}
				else
				{
					result = serializer.Deserialize(reader);
				}

				
				if (result != null)
				{
					if (result is IAfterDeserialization afterDeserializationObject)
						afterDeserializationObject.AfterDeserialization();
				}

				return result;
            }
		}

		public T Deserialize<T>(string? value) 
		{
			return (T)this.Deserialize(value, typeof(T));
		}

		public string? Serialize(object? obj)
		{
			if (obj == null)
				return null;

			XmlSerializer serializer = new XmlSerializer(obj.GetType());

			StringBuilder builder = new StringBuilder();

			using (StringWriter writer = new StringWriter(builder))
				serializer.Serialize(writer, obj);

			return builder.ToString();
		}

		/// <summary>
		/// Uses the static type T for the XML mapping, whereas Serialize(object) uses the runtime
		/// type.
		/// </summary>
		public string? Serialize<T>(T obj)
		{
			if (obj == null)
				return null;

			XmlSerializer serializer = new XmlSerializer(typeof(T));

			StringBuilder builder = new StringBuilder();

			using (StringWriter writer = new StringWriter(builder))
				serializer.Serialize(writer, obj);

			return builder.ToString();
		}

		private XmlReaderSettings CreateReaderSettings(Type valueType, List<Exception> errors)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.Schemas.Add(XmlSchemaSet);
			settings.ValidationType = ValidationType.Schema;
            // The handler collects errors instead of throwing them, so reading continues past the
            // first problem.
            settings.ValidationEventHandler += (sender, e) => errors.Add(e.Exception);

            return settings;
		}
	}
}
