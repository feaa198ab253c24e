/*
 * Property-only attribute holding one value of its nested enum; inside this class the name Type
 * means that enum, not System.Type.
 */
using System;

namespace Evvitor.Base.Framework.ComponentModel
{
 [AttributeUsage(AttributeTargets.Property)]
 public class SpecializedSinglelineTextDataTypeAttribute : Attribute
 {
  public enum Type
  {
   FolderSelection,
   FileSelection,
   Error
  }

  public SpecializedSinglelineTextDataTypeAttribute(Type value)
  {
   Value = value;
  }

  public Type Value { get; private set; }
 }
}
