/*
 * Builds exception instances and returns them without throwing, so callers write throw with the
 * result themselves. Messages come from composite format strings filled by string.Format. The
 * argument-related variants take the parameter name from a lambda such as () => value instead of a
 * string literal, so the name follows renames.
 */
using System;
using System.Linq.Expressions;

namespace Evvitor.Base.Framework.Exceptions
{
    public static class ExceptionUtility
    {
        public static ApplicationException CreateApplicationException(string messageFormat, params object[] args)
        {
            // string.Format throws FormatException if a placeholder index such as {2} exceeds the
            // supplied args, and literal braces in messageFormat must be doubled.
            string message = string.Format(messageFormat, args);

            return new ApplicationException(message);
        }
        public static ApplicationException CreateApplicationException(Exception innerException, string messageFormat, params object[] args)
        {
            string message = string.Format(messageFormat, args);

            return new ApplicationException(message, innerException);
        }
        public static ArgumentException CreateArgumentException<TValue>(
            Expression<Func<TValue>> exp,
            string messageFormat,
            params object[] args)
        {
            // For () => customer the captured local compiles to a closure field access, so
            // Member.Name yields "customer"; a constant, method call or conversion body is not a
            // MemberExpression and leaves the name null.
            string name = (exp != null && exp.Body is MemberExpression)
                ? ((MemberExpression)exp.Body).Member.Name
                : null;
            string message = string.Format(messageFormat, args);

            return new ArgumentException(message, name);
        }
        public static ArgumentException CreateArgumentException<TValue>(
            Expression<Func<TValue>> exp,
            Exception innerException,
            string messageFormat,
            params object[] args)
        {
            string name = (exp != null && exp.Body is MemberExpression)
                ? ((MemberExpression)exp.Body).Member.Name
                : null;
            string message = string.Format(messageFormat, args);

            return new ArgumentException(message, name, innerException);
        }
        public static ArgumentNullException CreateArgumentNullException<TValue>(
            Expression<Func<TValue>> exp,
            string messageFormat,
            params object[] args)
        {
            string name = (exp != null && exp.Body is MemberExpression)
                ? ((MemberExpression)exp.Body).Member.Name
                : null;
            string message = string.Format(messageFormat, args);

            // ArgumentNullException takes the parameter name first and the message second, the
            // reverse of the ArgumentException constructor used above.
            return new ArgumentNullException(name, message);
        }
        public static ApplicationException CreateNoElementTypeFoundException()
        {
            // With no arguments Format returns the text unchanged.
            string message = string.Format("No suitable element type found.");

            return new ApplicationException(message);
        }
        public static ApplicationException CreateNoPrimaryEntityFoundException(string elementTypeName)
        {
            string message = string.Format("No suitable primary entity for element type '{0}' could be found.", elementTypeName);

            return new ApplicationException(message);
        }
        public static NullReferenceException CreateNullReferenceException(string messageFormat, params object[] args)
        {
            string message = string.Format(messageFormat, args);

            return new NullReferenceException(message);
        }
        public static ApplicationException GetFacetNotFoundException(string facetTypeName, string elementTypeName = null)
        {
            // When elementTypeName is omitted, the null formats as empty text, so the message
            // reads "for the element type ''".
            string message = string.Format("No facet with type '{0}' for the element type '{1}' could be found.", facetTypeName, elementTypeName);

            return new ApplicationException(message);
        }
    }
}
