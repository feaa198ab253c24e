/*
 * Three facet type kinds; Default is zero and the default.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public enum FacetTypeKind
	{
		Default,
		Business,
		BusinessRelevant
	}
}
