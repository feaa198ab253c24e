/*
 * Base contracts for method entries: a keyed, named, sortable entry, plus small add-ons for a
 * category, a thumbnail, and comparable selectable values that carry a symbol.
 */
using System;

using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.Method
{
	public interface IMethodEntry : IType, IKey<string>, ILocalizedDisplayName, IRequiredLicense
	{
		string Name { get; }

		int SortOrder { get; }
	}

	public interface ICategorized
	{
		string CategoryName { get; }
	}

	public interface IThumbnail
	{
		string Thumbnail { get; }
	}

	public interface ISelectableValue : IMethodEntry, IEquatable<ISelectableValue>
	{
		IAttributeSymbol Symbol { get; }
	}
}
