namespace Evvitor.Base.Framework.Exceptions
{
	using System ;

	/// <summary>
	/// Thrown when a BPMN export or import (e.g. the distribution's import tasks) fails.
	/// </summary>
	[Serializable]
	public class BpmnSerializationException : Exception
	{
		public BpmnSerializationException( string message )
			: base( message )
		{
		}

		public BpmnSerializationException( string message, Exception innerException )
			: base( message, innerException )
		{
		}
	}
}
