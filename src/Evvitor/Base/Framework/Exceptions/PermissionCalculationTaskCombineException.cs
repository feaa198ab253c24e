/*
 * Serializable exception under the invalid-scope base, so handlers of that base also catch it. It
 * has no parameterless constructor, so each place that creates it must pass a message.
 */
namespace Evvitor.Base.Framework.Exceptions
{
	[System.Serializable]
	public class PermissionCalculationTaskCombineException : PermissionCalculationInvalidScopeException
	{
		public PermissionCalculationTaskCombineException( string message )
			: base( message )
		{
		}

		public PermissionCalculationTaskCombineException( string message, System.Exception innerException )
			: base( message, innerException )
		{
		}

		protected PermissionCalculationTaskCombineException( System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context ) : base( info, context )
		{
		}
	}
}
