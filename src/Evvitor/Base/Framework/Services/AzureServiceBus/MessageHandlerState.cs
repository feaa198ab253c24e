namespace Evvitor.Base.Framework.Services.AzureServiceBus
{
	/// <summary>
	/// Implicit values 0 to 3 follow declaration order. Both NoRetry states end processing, and no
	/// state asks for a retry.
	/// </summary>
	public enum MessageHandlerState
	{
		Processed_Successfully, //OK
		Ignored_NotAddressee, //always an OK - so that messages for other handlers are just ignored
		DataInvalid_NoRetry, //send to dead letter always - no use in processing invalid data again
		OtherError_NoRetry //feature not ready to be used (so it could not process) but message is not valid anymore
	}
}
