/*
 * Lists the kinds of menu items. Only Label has an explicit value, 0, so the members after it
 * count up by one to ExternalDropDown at 23, while Zone is placed at 100. Inserting a member in
 * the middle changes the numbers of every member after it.
 */
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services
{
	public enum MenuItemType
	{
		Label = 0,
		Button,
		ToggleButton,
		DropdownButton,
		Textbox,
		SpinEdit,
		Combobox,
		Search,
		LinkTile,
		ListTile,
		ReportingTile,
		FacetView,
		Image,
		LabelAndImage,
		IFrameTile,
		VersionDropdown,
		SelectionToggleButton,
		Separator,
		SwitchDiagramRenderDropdown,
        LinkTableTile,
        HtmlContent,
		VariantDropdown,
		ComparisonDropdown,
		ExternalDropDown,
		Zone = 100,
	}
}
