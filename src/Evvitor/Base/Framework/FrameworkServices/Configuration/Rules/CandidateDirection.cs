/*
 * Directions used as keys by IFacetViewDataSource.GetInsertableDynamicTypes; New is zero.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public enum CandidateDirection
	{
		New,
		Up,
		Down,
		Left,
		Right,
		Inner
	}
}
