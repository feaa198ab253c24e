using System;
using System.Runtime.Serialization;

namespace Evvitor.Plugin.DatabaseStorage.SupportingTypes
{
	/// <summary>
	/// The exception that is thrown when attempting to complete a transaction that was aborted implicitly as a result of a communication failure.
	/// 
	/// Important! If the distributed transaction is doomed, the caller should dispose of the System.Transactions.CommittableTransaction or
	/// System.Transactions.DependentTransaction object as soon as possible. It is also advisable for the caller to call System.Transactions.CommittableTransaction.Commit
	/// after creating and disposing any dependent transactions. If the distributed transaction remains doomed, the caller will eventually receive
	/// a System.Transactions.TransactionAbortedException.
	/// </summary>
	[Serializable]
	public class TransactionZombiedException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the System.Transactions.TransactionZombiedException class with default values.
		/// </summary>
		public TransactionZombiedException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the System.Transactions.TransactionZombiedException class with a specified error message.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public TransactionZombiedException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the System.Transactions.TransactionZombiedException class with a specified error message and a reference to
		/// the inner exception that is the cause of this exception.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception. If the innerException parameter is not a null reference,
		/// the current exception is raised in a catch block that handles the inner exception.</param>
		public TransactionZombiedException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Initializes a new instance of the System.Transactions.TransactionZombiedException class with serialized data.
		/// </summary>
		/// <param name="info">The System.Runtime.Serialization.SerializationInfo that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The System.Runtime.Serialization.StreamingContext that contains contextual information about the source or destination.</param>
		protected TransactionZombiedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
