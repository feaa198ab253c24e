/*
 * Abstract, serializable base for the permission-calculation exceptions. Every constructor is
 * protected, so only a derived type can be created, and catching this type also catches the
 * task-combine and suspend exceptions.
 */
namespace Evvitor.Base.Framework.Exceptions
{
	[System.Serializable]
	public abstract class PermissionCalculationInvalidScopeException : System.Exception
	{
		protected PermissionCalculationInvalidScopeException()
		{
		}

		protected PermissionCalculationInvalidScopeException( string message )
			: base( message )
		{
		}

		protected PermissionCalculationInvalidScopeException( string message, System.Exception innerException )
			: base( message, innerException )
		{
		}

		/// <summary>
		/// Deserialization constructor that derived types chain to, so the base exception state is
		/// restored.
		/// </summary>
		protected PermissionCalculationInvalidScopeException( System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context ) : base( info, context )
		{
		}
	}
}
