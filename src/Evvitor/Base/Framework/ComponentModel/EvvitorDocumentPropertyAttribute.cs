using System;

namespace Evvitor.Base.Framework.ComponentModel
{
 /// <summary>
 /// Marks a property as a column of generated documents: Order is its position, TextKey the
 /// text key of its header and TypeHandling how its value is converted.
 /// </summary>
 [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
 public class EvvitorDocumentPropertyAttribute : Attribute, ILocalizedDisplayName
 {
  /// <summary>
  /// How a document turns the property value into cell content.
  /// </summary>
  public enum TypeHandlingMode
  {
   /// <summary>
   /// The value as it is.
   /// </summary>
   Default,

   /// <summary>
   /// A text that is formatted like an attribute value.
   /// </summary>
   Format,

   /// <summary>
   /// The value formatted as a string.
   /// </summary>
   FormattedString
  }

  public EvvitorDocumentPropertyAttribute(int order)
  {
   Order = order;
  }

  public int Order { get; private set; }

  public string TextKey { get; set; }

  public TypeHandlingMode TypeHandling { get; set; }
 }
}
