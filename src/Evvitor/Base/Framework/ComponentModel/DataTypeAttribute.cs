using System;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.ComponentModel
{
 /// <summary>
 /// The attribute data type a property shows and edits its value as, e.g. on the properties of
 /// connection string builders and dynamic property descriptors.
 /// </summary>
 [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
 public class DataTypeAttribute : Attribute
 {
  public DataTypeAttribute(AttributeDataType dataType)
  {
   DataType = dataType;
  }

  public AttributeDataType DataType { get; private set; }
 }
}
