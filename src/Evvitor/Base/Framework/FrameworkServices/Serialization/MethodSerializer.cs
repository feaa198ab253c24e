/*
 * Converts IMethod objects to and from MXML text by handing the work to MethodLoader. Reading
 * works when the target type is assignable to IMethod and the text is not blank. Writing works
 * only for the concrete Method class, and every other case yields null.
 */
using System;
using System.IO;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Serialization
{
	/// <summary>
	/// Stores IMethod instances as MXML text through MethodLoader.
	/// </summary>
	public class MethodSerializer : Evvitor.Base.Framework.Serialization.ISerializer
	{
        public object Deserialize(string value, Type valueType)
        {
            // Blank text, or a target type outside IMethod, returns null instead of throwing.
            if (typeof (IMethod).IsAssignableFrom(valueType) && !string.IsNullOrWhiteSpace(value))
            {
                var method = MethodLoader.LoadMxml(value);

                return method;
            }
            return null;
        }

        public T Deserialize<T>(string value)
        {
            // A null result casts to null for a reference T, and a loaded method must be
            // assignable to T.
            return (T) Deserialize(value, typeof (T));
        }

        public string Serialize(object obj)
        {
            // Only the concrete Method type is written; other IMethod implementations serialize to
            // null.
            var method = obj as FrameworkServices.Configuration.Method.Method;
            if (method != null)
            {
                return Serialize<IMethod>(method);
            }

            return null;
        }

        public string Serialize<T>(T obj)
        {
            // T plays no part here; only a runtime Method object is written.
            var method = obj as FrameworkServices.Configuration.Method.Method;
            if (method != null)
            {
                using (var memoryStream = new MemoryStream())
                {
                    return MethodLoader.ToXml(method);
                }
            }

            return null;
        }
    }
}
