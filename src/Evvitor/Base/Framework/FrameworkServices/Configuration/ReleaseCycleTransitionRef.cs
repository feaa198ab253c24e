using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Represents the XML element that establishes a reference to a release cycle transition.
	/// </summary>
	public class ReleaseCycleTransitionRef : TypeRef
	{
	}
}
