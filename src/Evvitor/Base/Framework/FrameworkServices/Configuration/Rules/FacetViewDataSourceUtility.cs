/*
 * Strips selection keys from a facet view selection: a null selection, or one with a blank key and
 * empty key set, comes back unchanged; otherwise a new selection keeps everything else and nulls
 * both key slots.
 */
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public static class FacetViewDataSourceUtility
	{
		public static FacetViewSelection GetSelectionWithoutSelectionKeys(this FacetViewSelection selection) 
			=> selection == null || 
			   string.IsNullOrWhiteSpace(selection.SelectionKey) && selection.SelectionKeys.IsEmpty() 
				? selection 
				: new FacetViewSelection(selection.Token, selection.ContextKey, null, selection.VariantKey, selection.VersionKey, null, selection.RouteData);
	}
}
