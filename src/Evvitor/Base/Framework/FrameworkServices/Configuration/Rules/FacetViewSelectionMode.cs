/*
 * Five selection modes, from All, which is zero, to Selection.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public enum FacetViewSelectionMode
	{
		All,
		Context,
		Variant,
		Version,
		Selection
	}
}
