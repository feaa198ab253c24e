/*
 * Category attribute whose displayed text is read from a static property of a resource type, using
 * the resource name as the lookup key.
 */
using System;
using System.ComponentModel;
using Evvitor.Base.Framework.Exceptions;

namespace Evvitor.Base.Framework.ComponentModel
{
 public class LocalizedCategoryAttribute : CategoryAttribute
 {
  private readonly string _resourceName;
  private readonly Type _resourceType;

  public LocalizedCategoryAttribute(Type resourceType, string resourceName)
   : base(resourceName)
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

  /// <summary>
  /// Looks up a public or non-public static property named by the key. When the property or its
  /// getter is missing, the key itself is returned. The getter's result is cast to string, so a
  /// non-string property throws InvalidCastException.
  /// </summary>
  protected override string GetLocalizedString(string value)
  {
   var property = _resourceType.GetProperty(value, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);

   if (property == null)
   {
    return value;
   }

   var method = property.GetGetMethod(true);

   if (method == null)
   {
    return value;
   }

   return (string)method.Invoke(null, new object[] {});
  }
 }
}
