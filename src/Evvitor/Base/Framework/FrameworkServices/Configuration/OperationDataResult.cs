namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// An operation result that also carries the data the operation produced.
	/// </summary>
	/// <typeparam name="T">The type of the data.</typeparam>
	public class OperationDataResult<T> : OperationResult
	{
		/// <summary>
		/// Initializes a new successful result without data.
		/// </summary>
		public OperationDataResult()
		{
		}

		/// <summary>
		/// Initializes a new successful result with the given data.
		/// </summary>
		public OperationDataResult(T data)
		{
			Data = data;
		}

		/// <summary>
		/// Initializes a new result of the given type with the given data.
		/// </summary>
		public OperationDataResult(T data, OperationResultType type)
			: base(type)
		{
			Data = data;
		}

		/// <summary>
		/// Initializes a new result of the given type with the given data and message; the
		/// message is formatted only when arguments are given.
		/// </summary>
		public OperationDataResult(T data, OperationResultType type, string message, params object[] args)
			: base(type, message, args)
		{
			Data = data;
		}

		/// <summary>
		/// Gets or sets the data.
		/// </summary>
		public T Data { get; set; }

		/// <summary>
		/// Sets the data and returns this result, for chained calls.
		/// </summary>
		public OperationDataResult<T> SetData(T data)
		{
			Data = data;
			return this;
		}

		/// <summary>
		/// Creates a result of the given type with the given data and message.
		/// </summary>
		public static OperationDataResult<T> Create(T data, OperationResultType type, string message = null)
		{
			return new OperationDataResult<T>(data, type, message);
		}

		/// <summary>
		/// A plain value stands for a successful result carrying it.
		/// </summary>
		public static implicit operator OperationDataResult<T>(T data)
		{
			return new OperationDataResult<T>(data);
		}

		/// <summary>
		/// A typed result is handed on as an untyped one with the same type, message, exception and output.
		/// </summary>
		public static implicit operator OperationDataResult<object>(OperationDataResult<T> result)
		{
			if (result == null)
			{
				return null;
			}
			var untyped = new OperationDataResult<object>(result.Data, result.Type, result.Message);
			untyped.Exception = result.Exception;
			untyped.Output = result.Output;
			return untyped;
		}
	}
}
