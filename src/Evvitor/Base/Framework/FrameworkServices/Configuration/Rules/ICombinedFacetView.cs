/*
 * Key, facet type and FacetViewType of a combined view, with a settable HideSplitter;
 * GetAllFacetViewRefs returns its IFacetViewRef entries.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public interface ICombinedFacetView
	{
		FacetType FacetType { get; }
		bool HideSplitter { get; set; }
		string Key { get; }
		FacetViewType Type { get; }
		IEnumerable<IFacetViewRef> GetAllFacetViewRefs();
	}
}
