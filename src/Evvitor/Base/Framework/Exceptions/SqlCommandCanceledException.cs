/*
 * Serializable exception for a canceled SQL command, kept apart from the permission-calculation
 * hierarchy.
 */
namespace Evvitor.Base.Framework.Exceptions
{
	using System ;
	using System.Data.SqlClient ;
	using System.Runtime.Serialization ;

	[Serializable]
	public class SqlCommandCanceledException : Exception
	{
		public SqlCommandCanceledException()
		{
		}

		/// <summary>
		/// Wraps the given SqlException as the inner exception under the fixed message "SQL command
		/// canceled", so the original database error stays reachable through InnerException.
		/// </summary>
		public SqlCommandCanceledException( SqlException ex )
			: this( "SQL command canceled", ex )
		{
		}

		public SqlCommandCanceledException( string message )
			: base( message )
		{
		}

		public SqlCommandCanceledException( string message, Exception innerException )
			: base( message, innerException )
		{
		}

		protected SqlCommandCanceledException( SerializationInfo info, StreamingContext context ) : base( info, context )
		{
		}
	}
}
