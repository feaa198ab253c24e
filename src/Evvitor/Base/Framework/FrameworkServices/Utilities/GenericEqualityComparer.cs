/*
 * Builds an IEqualityComparer from two delegates, so hash-based collections and LINQ can compare
 * items by custom rules without a dedicated comparer class. The constructor stores both delegates
 * and Equals and GetHashCode forward to them; Create builds a pair that compares items by a
 * selected string.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Exceptions;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
  public class GenericEqualityComparer<T> : IEqualityComparer<T>
  {
    private readonly Func<T, int> _getHashCode;
    private Func<T, T, bool> _equals;

    /// <summary>
    /// Both delegates are required; a null one raises ParameterException.
    /// </summary>
    public GenericEqualityComparer(Func<T, T, bool> equals, Func<T, int> getHashCode)
    {
      if (equals == null)
        throw new ParameterException(nameof(equals), ".ctor");

      if (getHashCode == null)
        throw new ParameterException(nameof(getHashCode), ".ctor");

      _equals = equals;
      _getHashCode = getHashCode;
    }

    /// <summary>
    /// Equality and hashing follow matching rules so items that compare equal also hash equally.
    /// Example: with the default, selectors returning "abc" and "ABC" are equal and get the same
    /// hash.
    /// </summary>
    public static IEqualityComparer<T> Create(Func<T, string> selector, StringComparison stringComparison = StringComparison.OrdinalIgnoreCase)
    {
      var hashComparer = GetStringComparer(stringComparison);
      return new GenericEqualityComparer<T>((x, y) => selector(x).Equals(selector(y), stringComparison), obj => hashComparer.GetHashCode(selector(obj)));
    }

    private static StringComparer GetStringComparer(StringComparison stringComparison)
    {
      switch (stringComparison)
      {
        case StringComparison.CurrentCulture:
          return StringComparer.CurrentCulture;
        case StringComparison.CurrentCultureIgnoreCase:
          return StringComparer.CurrentCultureIgnoreCase;
        case StringComparison.InvariantCulture:
          return StringComparer.InvariantCulture;
        case StringComparison.InvariantCultureIgnoreCase:
          return StringComparer.InvariantCultureIgnoreCase;
        case StringComparison.Ordinal:
          return StringComparer.Ordinal;
        // Covers OrdinalIgnoreCase and any value outside the listed members.
        default:
          return StringComparer.OrdinalIgnoreCase;
      }
    }

    public bool Equals(T x, T y)
    {
      return _equals(x, y);
    }

    public int GetHashCode(T obj)
    {
      return _getHashCode(obj);
    }
  }
}
