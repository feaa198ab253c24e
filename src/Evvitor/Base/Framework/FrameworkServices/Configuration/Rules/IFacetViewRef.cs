/*
 * Reference to a facet view, with its IFilters, key, scope, editor and viewer settings, default
 * and navigation-target flags, and size limits; only Height can be set.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public interface IFacetViewRef : IFilters
	{
		FacetViewRefSettings EditorSettings { get; }
		int Height { get; set; }
		bool IsDefault { get; }
		bool IsNavigationTarget { get; }
		string Key { get; }
		int MaxHeight { get; }
		int MaxWidth { get; }
		int MinHeight { get; }
		int MinWidth { get; }
		string Scope { get; }
		FacetViewRefSettings ViewerSettings { get; }
		int Width { get; }
	}
}
