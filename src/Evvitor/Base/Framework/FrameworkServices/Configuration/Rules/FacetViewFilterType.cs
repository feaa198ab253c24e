/*
 * Control kinds reported by IFacetViewFilter.FilterType; TextBox is zero.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public enum FacetViewFilterType
	{
		TextBox,
		CheckBoxList,
		CheckBox,
		SearchBox
	}
}
