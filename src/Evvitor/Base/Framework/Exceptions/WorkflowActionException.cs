/*
 * Plain exception type that needs a message and can wrap the exception that caused it.
 */
namespace Evvitor.Base.Framework.Exceptions
{
	using System ;

	public class WorkflowActionException : Exception
	{
		public WorkflowActionException(string message) : base(message)
		{
		}

		public WorkflowActionException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
