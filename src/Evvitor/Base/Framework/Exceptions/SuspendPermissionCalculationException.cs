/*
 * Serializable exception under the invalid-scope base, so handlers of that base catch it together
 * with the task-combine exception. Unlike that sibling, it can also be created without a message.
 */
namespace Evvitor.Base.Framework.Exceptions
{
	[System.Serializable]
	public class SuspendPermissionCalculationException : PermissionCalculationInvalidScopeException
	{
		public SuspendPermissionCalculationException()
		{
		}

		public SuspendPermissionCalculationException( string message )
			: base( message )
		{
		}

		public SuspendPermissionCalculationException( string message, System.Exception innerException )
			: base( message, innerException )
		{
		}

		protected SuspendPermissionCalculationException( System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context ) : base( info, context )
		{
		}
	}
}
