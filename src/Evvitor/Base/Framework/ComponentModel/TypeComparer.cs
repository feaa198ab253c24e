/*
 * Treats two types as equal when their assembly-qualified names match; a null argument throws
 * NullReferenceException.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.ComponentModel
{
 public class TypeComparer : IEqualityComparer<Type>
 {
  public bool Equals(Type x, Type y)
  {
   return x.AssemblyQualifiedName.Equals(y.AssemblyQualifiedName);
  }

  public int GetHashCode(Type obj)
  {
   return obj.AssemblyQualifiedName.GetHashCode();
  }
 }
}
