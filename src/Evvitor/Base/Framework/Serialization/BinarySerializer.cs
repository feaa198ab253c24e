/*
 * Turns objects into strings and back with BinaryFormatter, mapping each byte to a char through
 * code page 28591, so the same code page on both sides restores the bytes.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

#pragma warning disable CS8618

namespace Evvitor.Base.Framework.Serialization
{
    public class BinarySerializer : ISerializer
    {
        public object? Deserialize(string value, Type valueType)
        {
            if (value == null) return null;

            byte[] valueBuffer = Encoding.GetEncoding(28591).GetBytes(value);
            if (valueBuffer == null) return null;
            if (valueBuffer.IsEmpty<byte>()) return null;

            BinaryFormatter formatter = new BinaryFormatter();

            using (MemoryStream stream = new MemoryStream(valueBuffer))
            {
                // Any failure while reading, such as text that Serialize did not produce, is
                // swallowed and reported as null, the same result as null or empty input.
                try
                {
                    return formatter.Deserialize(stream);
                }
                catch
                {
                    return null;
                }
            }
        }

        public T Deserialize<T>(string value)
        {
            return (T)this.Deserialize(value, typeof(T));
        }

        public string Serialize(object obj)
        {
            return PrivateSerialize(obj);
        }

        /// <summary>
        /// The generic overload boxes obj and takes the same path, so T plays no part in the
        /// output.
        /// </summary>
        public string Serialize<T>(T obj)
        {
            return PrivateSerialize(obj);
        }

        private string PrivateSerialize(object obj)
        {
            if (obj == null) return null;

            BinaryFormatter formatter = new BinaryFormatter();
            Byte[] valueBuffer;

            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, obj);

                valueBuffer = stream.GetBuffer();

                // Latin-1 (code page 28591) maps every byte to one char and back, unlike ASCII.
                return Encoding.GetEncoding(28591).GetString(valueBuffer);
            }
        }
    }
}
