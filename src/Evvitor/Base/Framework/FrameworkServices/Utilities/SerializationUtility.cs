/*
 * Extension methods that turn objects into binary (BinaryFormatter), JSON
 * (DataContractJsonSerializer over UTF-8) and XML (XmlSerializer), and back again. A null object
 * or blank input gives null, or default in TryFromJson, rather than an exception. The overloads
 * that take a type name resolve it in Deserialize and then call the matching Type overload.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static class SerializationUtility
    {
        public static object FromBinary(this byte[] data)
        {
            if (data == null)
                return null;

            var bf = new BinaryFormatter();
            using (var m = new MemoryStream(data))
            {
                return bf.Deserialize(m);
            }
        }

        /// <summary>
        /// The "as T" cast gives null when the deserialized object is not a T, which is why T is
        /// limited to classes.
        /// </summary>
        public static T FromBinary<T>(this byte[] data) where T : class
        {
            if (data == null)
                return null;

            var bf = new BinaryFormatter();
            using (var m = new MemoryStream(data))
            {
                return bf.Deserialize(m) as T;
            }
        }

        /// <summary>
        /// A null type throws before the text is checked. Blank or whitespace-only JSON returns
        /// null without creating a serializer.
        /// </summary>
        public static object FromJson(this string json, Type type)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            if (string.IsNullOrWhiteSpace(json))
                return null;

            var dc = new DataContractJsonSerializer(type);
            using (var m = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return dc.ReadObject(m);
            }
        }

        public static object FromJson(this string json, string typeName)
        {
            return Deserialize(json, typeName, (t, s) => s.FromJson(t));
        }

        public static T FromJson<T>(this string json)
        {
            // The object result is cast to T, so blank input comes back as null only when T is a
            // reference or nullable type.
            return (T)json.FromJson(typeof(T));
        }

        public static object FromXml(this string xml, Type type)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            if (string.IsNullOrWhiteSpace(xml))
                return null;

            var xs = new XmlSerializer(type);
            using (var sr = new StringReader(xml))
            {
                return xs.Deserialize(sr);
            }
        }

        public static object FromXml(this string xml, string typeName)
        {
            return Deserialize(xml, typeName, (t, s) => s.FromXml(t));
        }

        public static T FromXml<T>(this string xml)
        {
            return (T)xml.FromXml(typeof(T));
        }

        public static byte[] ToBinary(this object o)
        {
            if (o == null)
                return null;

            var bf = new BinaryFormatter();
            using (var m = new MemoryStream())
            {
                bf.Serialize(m, o);
                return m.ToArray();
            }
        }

        /// <summary>
        /// Uses the runtime type of o. A call on a variable of a concrete static type binds to the
        /// generic overload below instead, because its T matches exactly.
        /// </summary>
        public static string ToJson(this object o)
        {
            if (o == null)
                return null;

            var dc = new DataContractJsonSerializer(o.GetType());
            using (var m = new MemoryStream())
            {
                dc.WriteObject(m, o);
                // Decodes as UTF-8, the same encoding FromJson uses to read, so the output of
                // ToJson can be read back by FromJson.
                return Encoding.UTF8.GetString(m.ToArray());
            }
        }

        public static string ToJson<T>(this T t)
        {
            if (t == null)
                return null;

            // Uses the static type T, so a derived instance passed as its base type is written
            // with the base type's contract.
            var dc = new DataContractJsonSerializer(typeof(T));
            using (var m = new MemoryStream())
            {
                dc.WriteObject(m, t);
                return Encoding.UTF8.GetString(m.ToArray());
            }
        }

        public static string ToXml(this object o)
        {
            if (o == null)
                return null;

            var s = new XmlSerializer(o.GetType());
            var builder = new StringBuilder();
            // The using block disposes the writer before the builder is read below, so all the
            // output is in the builder first.
            using (var writer = new StringWriter(builder))
            {
                s.Serialize(writer, o);
            }

            return builder.ToString();
        }

        public static string ToXml<T>(this T t)
        {
            if (t == null)
                return null;

            var s = new XmlSerializer(typeof(T));
            var builder = new StringBuilder();
            using (var writer = new StringWriter(builder))
            {
                s.Serialize(writer, t);
            }

            return builder.ToString();
        }

        public static void ToXmlStream<T>(this T t, Stream stream)
        {
            if (t == null)
                return;

            XmlSerializer serializer = new XmlSerializer(typeof(T));

            // Disposing the XmlWriter flushes it into the stream. With the default settings, the
            // caller's stream is left open.
            using (XmlWriter writer = XmlWriter.Create(stream))
            {
                serializer.Serialize(writer, t);
            }
        }

        /// <summary>
        /// Returns false with default(T) when the text is blank, when its first non-whitespace
        /// character is not '{' or '[', or when deserializing throws. For example, "  [1,2]" is
        /// attempted, but "42" is rejected before the serializer runs.
        /// </summary>
        public static bool TryFromJson<T>(this string json, out T t)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                t = default(T);
                return false;
            }

            // Indexing [0] cannot fail here, because the blank check above guarantees at least one
            // non-whitespace character.
            var start = json.TrimStart()[0];
            if (start != '{' && start != '[')
            {
                t = default(T);
                return false;
            }

            try
            {
                t = (T)json.FromJson(typeof(T));
                return true;
            }
            catch (Exception)
            {
                t = default(T);
                return false;
            }
        }

        #region Helpers
        
        /// <summary>
        /// Returns null without resolving the type when typeName is blank, serializedValue is null
        /// or empty, or no function is given. Whitespace-only values still pass through, and the
        /// Type overloads then return null for them.
        /// </summary>
        private static object Deserialize(string serializedValue, 
                string typeName, 
                Func<Type, string, object> deserializeObjectFunction)
        {
            if (!string.IsNullOrWhiteSpace(typeName) && !string.IsNullOrEmpty(serializedValue)
                    && deserializeObjectFunction != null)
            {
                Type type = null;

                try
                {
                    // The arguments true, true make a missing type throw and make the lookup
                    // ignore case. Each failure below becomes an ApplicationException whose
                    // message holds only the exception kind and the type name.
                    type = Type.GetType(typeName, true, true);
                }
                catch (ArgumentNullException)
                {
                    throw new ApplicationException(String.Format("An ArgumentNullException occurred on loading type {0}.", typeName));
                }
                catch (System.Reflection.TargetInvocationException)
                {
                    throw new ApplicationException(String.Format("An TargetInvocationException occurred on loading type {0}.", typeName));
                }
                catch (ArgumentException)
                {
                    throw new ApplicationException(String.Format("An ArgumentException occurred on loading type {0}.", typeName));
                }
                catch (TypeLoadException)
                {
                    throw new ApplicationException(String.Format("An TypeLoadException occurred on loading type {0}.", typeName));
                }
                catch (FileLoadException)
                {
                    throw new ApplicationException(String.Format("An FileLoadException occurred on loading type {0}.", typeName));
                }
                catch (BadImageFormatException)
                {
                    throw new ApplicationException(String.Format("An BadImageFormatException occurred on loading type {0}.", typeName));
                }

                if (type != null)
                {
                    object @object = deserializeObjectFunction(type, serializedValue);

                    return @object;
                }
                
            }

            return null;
        }
        #endregion
    }
}
