/*
 * Display-name attribute whose text is read from a static property of a resource type. The lookup
 * happens on every DisplayName call, with no caching.
 */
using System;
using System.ComponentModel;
using Evvitor.Base.Framework.Exceptions;

namespace Evvitor.Base.Framework.ComponentModel
{
 public class LocalizedDisplayNameAttribute : DisplayNameAttribute
 {
  private readonly string _resourceName;
  private readonly Type _resourceType;

  public LocalizedDisplayNameAttribute(Type resourceType, string resourceName)
  {
   if (resourceType == null)
   {
    throw new ParameterException(nameof(resourceType), @".ctor");
   }

   if (string.IsNullOrWhiteSpace(resourceName))
   {
    throw new ParameterException(nameof(resourceName), @".ctor");
   }

   _resourceType = resourceType;
   _resourceName = resourceName;
  }

  public override string DisplayName
  {
   get
   {
    // Takes a public or non-public static property named by the resource name. A missing property
    // or getter returns the raw name instead of throwing, and a non-string value fails the cast.
    var property = _resourceType.GetProperty(_resourceName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);

    if (property == null)
    {
     return _resourceName;
    }

    var method = property.GetGetMethod(true);

    if (method == null)
    {
     return _resourceName;
    }

    return (string)method.Invoke(null, new object[] {});
   }
  }
 }
}
