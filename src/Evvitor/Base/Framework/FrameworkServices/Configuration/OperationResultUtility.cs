using System;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// The operation result utility.
	/// </summary>
	public static class OperationResultUtility
	{
		/// <summary>
		/// Appends to the current result message string a formatted string that
		/// contains the text representation of the specified objects.
		/// </summary>
		/// <typeparam name="TOperationResult">
		/// The concrete type of operation result.
		/// </typeparam>
		/// <param name="operationResult">
		/// The operation result.
		/// </param>
		/// <param name="format">
		/// A composite format.
		/// </param>
		/// <param name="args">
		/// An object to format.
		/// </param>
		/// <returns>
		/// A reference to the current <see cref="OperationResult"/> instance.
		/// </returns>
		/// <seealso cref="M:System.StringBuilder.AppendFormat(System.String,System.Object)"/>
		public static TOperationResult AppendFormat<TOperationResult>(this TOperationResult operationResult, string format, params object[] args)
			where TOperationResult : OperationResult
		{
			// Each helper returns the same instance typed as TOperationResult, so calls can be
			// chained without losing the concrete result type.
			operationResult.MessageBuilder.AppendFormat(format, args);
			return operationResult;
		}

		/// <summary>
		/// Appends a formatted string to the current result message string
		/// using the specified format provider.
		/// </summary>
		/// <typeparam name="TOperationResult">
		/// The concrete type of operation result.
		/// </typeparam>
		/// <param name="operationResult">
		/// The operation result.
		/// </param>
		/// <param name="provider">
		/// An object that supplies culture-specific formatting information.
		/// </param>
		/// <param name="format">
		/// A composite format string 
		/// </param>
		/// <param name="args">
		/// An object that contains zero or more objects to format.
		/// </param>
		/// <returns>
		/// A reference to the current <see cref="OperationResult"/> instance.
		/// </returns>
		/// <seealso cref="M:System.StringBuilder.AppendFormat(System.IFormatProvider,System.String,System.Object)"/>
		public static TOperationResult AppendFormat<TOperationResult>(this TOperationResult operationResult, IFormatProvider provider, string format, params object[] args)
			where TOperationResult : OperationResult
		{
			// The provider controls culture-specific formatting of numbers and dates in args; the
			// two-argument overload uses the current culture.
			operationResult.MessageBuilder.AppendFormat(provider, format, args);
			return operationResult;
		}

		/// <summary>
		/// Appends a *new-line-terminator* to the end of the current result
		/// message string.
		/// </summary>
		/// <typeparam name="TOperationResult">
		/// The concrete type of operation result.
		/// </typeparam>
		/// <param name="operationResult">
		/// The operation result.
		/// </param>
		/// <returns>
		/// A reference to the current <see cref="OperationResult"/> instance.
		/// </returns>
		/// <seealso cref="M:System.StringBuilder.AppendLine"/>
		public static TOperationResult AppendLine<TOperationResult>(this TOperationResult operationResult)
			where TOperationResult : OperationResult
		{
			// AppendLine writes Environment.NewLine, so the message text depends on the platform
			// the server runs on.
			operationResult.MessageBuilder.AppendLine();
			return operationResult;
		}

		/// <summary>
		/// Appends the default line terminator to the end of the result message
		/// string.
		/// </summary>
		/// <typeparam name="TOperationResult">
		/// The concrete type of operation result.
		/// </typeparam>
		/// <param name="operationResult">
		/// The operation result.
		/// </param>
		/// <param name="value">
		/// The string value to append before the newline.
		/// </param>
		/// <returns>
		/// A reference to the current <see cref="OperationResult"/> instance.
		/// </returns>
		/// <seealso cref="M:System.StringBuilder.AppendLine(System.String)"/>
		public static TOperationResult AppendLine<TOperationResult>(this TOperationResult operationResult, string value)
			where TOperationResult : OperationResult
		{
			operationResult.MessageBuilder.AppendLine(value);
			return operationResult;
		}

		/// <summary>
		/// Specifies the exception of a operation result object.
		/// </summary>
		/// <typeparam name="TOperationResult">
		/// The concrete type of operation result.
		/// </typeparam>
		/// <param name="operationResult">
		/// The operation result to set the exception on.
		/// </param>
		/// <param name="ex">The exception.</param>
		/// <returns>
		/// A reference to the current <see cref="OperationResult"/> instance.
		/// </returns>
		public static TOperationResult SetException<TOperationResult>(this TOperationResult operationResult, Exception ex)
			where TOperationResult : OperationResult
		{
			// Passing null clears a previously set exception; the message and type are left
			// unchanged.
			operationResult.Exception = ex;
			return operationResult;
		}

		/// <summary>
		/// Specifies the message of an operation result object.
		/// </summary>
		/// <typeparam name="TOperationResult">
		/// The concrete type of operation result.
		/// </typeparam>
		/// <param name="operationResult">
		/// The operation result to set the message on.
		/// </param>
		/// <param name="format">
		/// The .NET format string to set as message.
		/// </param>
		/// <param name="args">
		/// Optional arguments for the format string.
		/// </param>
		/// <returns>
		/// A reference to the current <see cref="OperationResult"/> instance.
		/// </returns>
		public static TOperationResult SetMessage<TOperationResult>(this TOperationResult operationResult, string format, params object[] args)
			where TOperationResult : OperationResult
		{
			// This replaces the whole message rather than appending, and string.Format throws
			// FormatException if the format refers to more arguments than args holds, e.g. "{1}"
			// with one argument.
			operationResult.Message = string.Format(format, args);
			return operationResult;
		}

		/// <summary>
		/// Specifies the output of an operation result object.
		/// </summary>
		/// <typeparam name="TOperationResult">
		/// The concrete type of operation result.
		/// </typeparam>
		/// <param name="operationResult">
		/// The operation result to set the output on.
		/// </param>
		/// <param name="output">
		/// The output to set.
		/// </param>
		/// <returns>
		/// A reference to the current <see cref="OperationResult"/> instance.
		/// </returns>
		public static TOperationResult SetOutput<TOperationResult>(this TOperationResult operationResult, OperationResultOutput output)
			where TOperationResult : OperationResult
		{
			// Output is overwritten, not merged, so the last call in a chain wins.
			operationResult.Output = output;
			return operationResult;
		}

		/// <summary>
		/// Specifies the type of an operation.
		/// </summary>
		/// <typeparam name="TOperationResult">
		/// The concrete type of operation result.
		/// </typeparam>
		/// <param name="operationResult">
		/// The operation result to set the type on.
		/// </param>
		/// <param name="type">
		/// The type to set.
		/// </param>
		/// <returns>
		/// A reference to the current <see cref="OperationResult"/> instance.
		/// </returns>
		public static TOperationResult SetType<TOperationResult>(this TOperationResult operationResult, OperationResultType type)
			where TOperationResult : OperationResult
		{
			// Like the other setters, this only assigns the property; nothing here checks
			// consistency with Exception or Message.
			operationResult.Type = type;
			return operationResult;
		}
	}
}
