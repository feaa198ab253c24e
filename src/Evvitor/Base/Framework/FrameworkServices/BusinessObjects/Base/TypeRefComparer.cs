/*
 * Treats two type references as equal when their keys are equal; a null reference counts as having
 * a null key. Hash codes follow the key and are 0 for a null reference or key.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Base
{
  /// <summary>
  ///   Comparer for <see cref="TypeRef" />.
  /// </summary>
  public class TypeRefComparer : IEqualityComparer<TypeRef>
  {
    public bool Equals(TypeRef x, TypeRef y)
    {
      return x?.Key == y?.Key;
    }

    public int GetHashCode(TypeRef obj)
    {
      return obj?.Key?.GetHashCode() ?? 0;
    }
  }
}
