/*
 * String equality for entry keys, using ordinal rules. It asks the method on every call whether
 * case should be ignored.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	internal class MethodEntryComparer : IEqualityComparer<string>
	{
		private IMethod _method;

		public MethodEntryComparer(IMethod method)
		{
			_method = method;
		}

		public bool Equals(string x, string y)
		{
			if (!_method.IsCaseInsensitive)
			{
				return StringComparer.Ordinal.Equals(x, y);
			}
			return StringComparer.OrdinalIgnoreCase.Equals(x, y);
		}

		/// <summary>
		/// Hashing must follow the same case rule as Equals, or keys that are equal ignoring case
		/// would land in different buckets. IsCaseInsensitive must not change while a dictionary
		/// uses this comparer.
		/// </summary>
		public int GetHashCode(string obj)
		{
			if (!_method.IsCaseInsensitive)
			{
				return StringComparer.Ordinal.GetHashCode(obj);
			}
			return StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
		}
	}
}
