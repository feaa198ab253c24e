using System;
using System.Text;
using Newtonsoft.Json;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// The outcome of an operation: its type, a message built up by the caller, an optional
	/// exception and how the result is shown.
	/// </summary>
	public class OperationResult
	{
		/// <summary>
		/// Initializes a new successful result with an empty message.
		/// </summary>
		public OperationResult()
			: this(OperationResultType.Success)
		{
		}

		/// <summary>
		/// Initializes a new result of the given type with an empty message.
		/// </summary>
		public OperationResult(OperationResultType type)
		{
			Type = type;
			MessageBuilder = new StringBuilder();
		}

		/// <summary>
		/// Initializes a new result of the given type; the message is formatted only when
		/// arguments are given, so a plain message may contain braces.
		/// </summary>
		public OperationResult(OperationResultType type, string message, params object[] args)
			: this(type)
		{
			if (message != null)
			{
				MessageBuilder.Append(args != null && args.Length > 0 ? string.Format(message, args) : message);
			}
		}

		/// <summary>
		/// Gets the builder the message is appended to (see <see cref="OperationResultUtility"/>).
		/// </summary>
		[JsonIgnore]
		public StringBuilder MessageBuilder { get; }

		/// <summary>
		/// Gets or sets the message; setting it replaces everything appended so far.
		/// </summary>
		public string Message
		{
			get => MessageBuilder.ToString();
			set
			{
				MessageBuilder.Clear();
				MessageBuilder.Append(value);
			}
		}

		/// <summary>
		/// Gets or sets the type of the result.
		/// </summary>
		public OperationResultType Type { get; set; }

		/// <summary>
		/// Gets or sets the exception that made the operation fail, if any.
		/// </summary>
		public Exception Exception { get; set; }

		/// <summary>
		/// Gets or sets how the result is shown.
		/// </summary>
		public OperationResultOutput Output { get; set; }

		/// <summary>
		/// Creates a result that carries data.
		/// </summary>
		public static OperationDataResult<T> CreateDataResult<T>(T data, OperationResultType type)
		{
			return new OperationDataResult<T>(data, type);
		}
	}
}
