/*
 * Turns objects into XML text and back with DataContractSerializer, building a new serializer on
 * each call. When RootName is not blank, both reading and writing use RootName and XmlNamespace as
 * the root element name and namespace, so text written with one pair of settings must be read with
 * the same pair. Null objects write as null.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Evvitor.Base.Framework.FrameworkServices.Serialization
{
    internal class DotNetDataContractSerializer : Evvitor.Base.Framework.Serialization.ISerializer
    {
        /// <summary>
        /// Left null or blank, the data contract's own root element name and namespace are used.
        /// </summary>
        public string RootName { get; set; }
        /// <summary>
        /// Read only when RootName is set; null then means the empty namespace.
        /// </summary>
        public string XmlNamespace { get; set; }

        public object Deserialize(string value, Type valueType)
        {
            if (valueType == null)
            {
                throw new ArgumentNullException(nameof(valueType));
            }
            // Blank text reads as null; the generic overload turns that into the default of T.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var serializer = GetSerializer(valueType);

            using (var stringReader = new StringReader(value))
            using (var xml = XmlReader.Create(stringReader))
            {
                // Throws a SerializationException when the root element or contract in the text
                // does not match the requested type.
                return serializer.ReadObject(xml);
            }
        }

        public T Deserialize<T>(string value)
        {
            var result = Deserialize(value, typeof(T));
            // A null read becomes default of T, e.g. 0 for int.
            return result == null ? default(T) : (T)result;
        }

        public string Serialize(object obj)
        {
            if (obj == null)
            {
                return null;
            }

            // Uses the runtime type, so a derived object is written under its own contract and
            // must be read back with that type.
            var serializer = GetSerializer(obj.GetType());

            var result = new StringBuilder();
            using (var stringWriter = new StringWriter(result))
            using (var xmlWriter = XmlWriter.Create(stringWriter))
            {
                // The writers must be disposed before the builder is read, so that buffered XML is
                // flushed; that is why ToString comes after the using blocks.
                serializer.WriteObject(xmlWriter, obj);
            }

            return result.ToString();
        }

        public string Serialize<T>(T obj)
        {
            if (obj == null)
            {
                return null;
            }

            // Uses the static type T, so a derived instance must be a known type of T or
            // WriteObject throws.
            var serializer = GetSerializer(typeof(T));

            var result = new StringBuilder();
            using (var stringWriter = new StringWriter(result))
            using (var xmlWriter = XmlWriter.Create(stringWriter))
            {
                serializer.WriteObject(xmlWriter, obj);
            }

            return result.ToString();
        }

        private DataContractSerializer GetSerializer(Type type)
        {
            return !string.IsNullOrWhiteSpace(RootName)
                ? new DataContractSerializer(type, RootName, XmlNamespace == null ? "" : XmlNamespace)
                : new DataContractSerializer(type);
        }
    }
}
