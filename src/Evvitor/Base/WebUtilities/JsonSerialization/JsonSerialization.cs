/*
 * Writes objects as JSON text into a caller's StringBuilder. Serialize picks the shape. Any
 * enumerable that is not a dictionary becomes an array, and an AssociativeArray becomes an object
 * from its key/value pairs. Anything else becomes an object built from its public, readable,
 * non-indexed instance properties. Each element, pair value or property value goes through
 * SerializeValue. It writes null, booleans, escaped strings and numbers directly and hands
 * everything else back to Serialize, so nested structures are handled by recursion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Evvitor.Base.WebUtilities.JsonSerialization
{
  public sealed class JsonReader
  {
    
  }

  public class AssociativeArray : Dictionary<string, object>
  {
    
  }

  public sealed class JsonWriter
  {
    /// <summary>
    /// A null builder writes nothing. A null arrayOrObject also writes nothing, not even the
    /// literal null, unlike SerializeValue.
    /// </summary>
    public static void Serialize(StringBuilder json, Object arrayOrObject)
    {
      if (json == null)
      {
        return;
      }

      if (arrayOrObject != null)
      {
        Type objectType = arrayOrObject.GetType();
        if (arrayOrObject is IEnumerable && !(arrayOrObject is IDictionary))
        {
          json.Append("[");
          // The flag becomes true after the first element despite its name, so a comma goes before
          // every element except the first. An empty sequence gives [].
          bool first = false;

          foreach (Object value in ((IEnumerable)arrayOrObject))
          {
            if (first)
            {
              json.Append(",");
            }

            SerializeValue(json, value);
            first = true;
          }

          json.Append("]");
        }
        else
          if (arrayOrObject is AssociativeArray)
          {
            json.Append("{");
            bool first = false;

            foreach (KeyValuePair<string, object> pair in (AssociativeArray)arrayOrObject)
            {
              if (first)
              {
                json.Append(",");
              }

              SerializeMember(json, pair.Key, pair.Value);
              first = true;
            }

            json.Append("}");
          }
          else
          {
            json.Append("{");
            {
              bool first = false;

              foreach (PropertyInfo propertyInfo in objectType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
              {
                // Write-only properties and indexers are skipped, because GetValue with no index
                // arguments can read neither.
                if (propertyInfo.CanRead && propertyInfo.GetIndexParameters().Length == 0)
                {
                  if (first)
                  {
                    json.Append(",");
                  }

                  SerializeMember(json, propertyInfo.Name, propertyInfo.GetValue(arrayOrObject, null));
                  first = true;
                }
              }

              json.Append("}");
            }
          }
      }
    }

    private static string Escape(string value)
    {
      // Null and empty both give an empty string. Null values never reach this method, because
      // SerializeValue writes them as null first.
      if (string.IsNullOrEmpty(value))
      {
        return string.Empty;
      }

      // Backslashes are doubled first so that the backslashes added by the later replacements are
      // not doubled again. For example, the text a"b is written as a\"b.
      return value.Replace("\\", "\\\\")
                  .Replace("\"", "\\\"")
                  .Replace("/", "\\/")
                  .Replace("\b", "\\b")
                  .Replace("\f", "\\f")
                  .Replace("\n", "\\n")
                  .Replace("\r", "\\r")
                  .Replace("\t", "\\t");
    }

    private static void SerializeMember(StringBuilder json, string name, object value)
    {
      SerializeValue(json, name);
      json.Append(":");
      SerializeValue(json, value);
    }

    private static void SerializeValue(StringBuilder json, object value)
    {
      if (value == null)
      {
        json.Append("null");
        return;
      }

      if (value is bool)
      {
        json.Append((bool)value ? "true" : "false");
        return;
      }

      if (value is string)
      {
        json.AppendFormat("\"{0}\"", Escape((string)value));
        return;
      }

      if (
          (value is Int16) ||
          (value is UInt16) ||
          (value is Int32) ||
          (value is UInt32) ||
          (value is Int64) ||
          (value is UInt64) ||
          (value is Single) ||
          (value is Double))
      {
        // The invariant culture keeps a dot as the decimal separator whatever the thread culture
        // is, so 1.5 is written as 1.5 and never as 1,5.
        json.AppendFormat(CultureInfo.InvariantCulture, "{0}", value);
        return;
      }

      // Every other value, such as a nested list, an AssociativeArray or a plain object, is
      // written by Serialize.
      Serialize(json, value);
    }
  }
}
