/*
 * Builds ArgumentException messages that name the invalid parameter and, optionally, the method, a
 * reason or an allowed range, and hands the parameter name on as ParamName. MethodName is set only
 * by constructors that take a method name; it is written to and read from serialization data so it
 * survives a round trip.
 */
namespace Evvitor.Base.Framework.Exceptions
{
	using System ;
	using System.Runtime.Serialization ;

	/// <summary>
	/// Thrown when an argument passed to a method is missing or invalid; names the parameter and,
	/// where given, the method that refused it.
	/// </summary>
	[Serializable]
	public class ParameterException : ArgumentException
	{
		public ParameterException( string parameterName )
			: base( string.Format( "The parameter '{0}' is invalid.", parameterName ), parameterName )
		{
		}

		public ParameterException( string parameterName, string methodOrPropertyName )
			: base( string.Format( "The parameter '{0}' of '{1}' is invalid.", parameterName, methodOrPropertyName ), parameterName )
		{
			MethodName = methodOrPropertyName ;
		}

		/// <summary>
		/// The reason comes second but is printed last: ("count", "must be positive", "Load") gives
		/// "The parameter 'count' of 'Load' is invalid: must be positive".
		/// </summary>
		public ParameterException( string parameterName, string message, string methodName )
			: base( string.Format( "The parameter '{0}' of '{1}' is invalid: {2}", parameterName, methodName, message ), parameterName )
		{
			MethodName = methodName ;
		}

		/// <summary>
		/// MethodName stays null here; ("index", 0, 9) gives "The parameter 'index' must lie
		/// between 0 and 9."
		/// </summary>
		public ParameterException( string parameterName, int minimum, int maximum )
			: base( string.Format( "The parameter '{0}' must lie between {1} and {2}.", parameterName, minimum, maximum ), parameterName )
		{
		}

		public ParameterException( string parameterName, int minimum, int maximum, string methodName )
			: base( string.Format( "The parameter '{0}' of '{1}' must lie between {2} and {3}.", parameterName, methodName, minimum, maximum ), parameterName )
		{
			MethodName = methodName ;
		}

		protected ParameterException( SerializationInfo info, StreamingContext context ) : base( info, context )
		{
			// Reads the entry that GetObjectData adds under the same name.
			MethodName = info.GetString( nameof( MethodName ) ) ;
		}

		/// <summary>
		/// The method that refused the parameter, or null.
		/// </summary>
		public string MethodName { get ; }

		public override void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			// The base call stores the message and ParamName before MethodName is added.
			base.GetObjectData( info, context ) ;
			info.AddValue( nameof( MethodName ), MethodName ) ;
		}
	}
}
