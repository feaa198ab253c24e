/*
 * Names the context operations, numbered explicitly from Close at 0 to Refresh at 4.
 */
namespace Evvitor.Base.Framework.Services.ContextService
{
	public enum ContextHandlerType
	{
		Close = 0,
		Open = 1,
		Save = 2,
		Switch = 3,
		Refresh = 4,
	}
}
