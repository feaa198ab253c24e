/*
 * Builds one message from many errors: Create walks each error and its chain of inner exceptions
 * through GetExceptions, and adds line numbers for schema errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;

#nullable disable

namespace Evvitor.Base.Framework.Serialization
{
	public class XmlValidationException : ApplicationException
	{
		public XmlValidationException(string message, params object[] args)
			: base(string.Format(message, args))
		{
		}

		public static XmlValidationException Create(Type valueType, IEnumerable<Exception> errors)
		{
			return new XmlValidationException("At validation of XML document of type {0} the following errors occurred: {1}", valueType, string.Join(". ", from errorInstance in errors select string.Join(", ", from instance in GetExceptions(errorInstance) select instance is XmlSchemaException ? string.Format("XML: {0} (Line {1})", ((XmlSchemaException)instance).Message.TrimEnd('.'), ((XmlSchemaException)instance).LineNumber) : instance.Message.TrimEnd('.'))));
		}

		private static IEnumerable<Exception> GetExceptions(Exception exception)
		{
			if (exception != null)
			{
				yield return exception;

				foreach (Exception e in GetExceptions(exception.InnerException))
					yield return e;
			}
		}
	}
}
