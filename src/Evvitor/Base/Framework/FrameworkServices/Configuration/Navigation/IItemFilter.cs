/*
 * Filter maps a single Item to a sequence of Item values.
 */
using System.Collections.Generic;

using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation
{
	public interface IItemFilter
	{
		IEnumerable<Item> Filter( Item item );
	}
}
