namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
	/// <summary>
	/// The sort direction of a grid column (<see cref="FacetController.GetColumns"/>).
	/// </summary>
	public enum OrderState
	{
		Asc,
		Desc
	}
}
