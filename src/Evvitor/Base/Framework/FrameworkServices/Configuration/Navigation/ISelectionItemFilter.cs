/*
 * Like IItemFilter, except that Filter also receives a FacetViewSelection when it maps an Item to
 * a sequence of Items.
 */
using System.Collections.Generic;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation
{
	public interface ISelectionItemFilter
	{
		IEnumerable<Item> Filter( Item item, FacetViewSelection selection );
	}
}
