namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
	/// <summary>
	/// The rules of a context: which facet an entity or entity type belongs to. The code reaches them
	/// through <see cref="Rules"/> itself, so nothing is called through this interface.
	/// </summary>
	public interface IRules
	{
	}
}
