/*
 * Describes a property of T through getter and setter delegates instead of reflection, so UI code
 * can show computed or runtime-defined values. The reported property type comes from a
 * DataTypeAttribute in the attribute list when one is present, and otherwise from TProperty. A
 * null setter makes the property read-only. Names starting with two underscores, or a hidden flag,
 * keep it out of browsing. Values can never be reset and are always reported as needing
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.ComponentModel
{
 [DebuggerDisplay("{DebuggerDisplay,nq}")]
 public class DynamicPropertyDescriptor<T, TProperty> : PropertyDescriptor
 {
  private readonly Func<T, TProperty> _getValue;
  private readonly Action<T, TProperty> _setValue;
  private string _category;
  private Type _componentType;
  private bool _hidden;
  private Type _propertyType;

  /// <summary>
  /// Runs the main constructor first, then records the hidden flag that IsBrowsable reads.
  /// </summary>
  public DynamicPropertyDescriptor(string name, Func<T, TProperty> getValue, Action<T, TProperty> setValue, string category, bool hidden, params Attribute[] attributes)
   : this(name, getValue, setValue, category, attributes)
  {
   _hidden = hidden;
  }

  public DynamicPropertyDescriptor(string name, Func<T, TProperty> getValue, Action<T, TProperty> setValue, string category, params Attribute[] attributes)
   : base(name, attributes)
  {
   // Uses the first DataTypeAttribute found. Example: one carrying Integer makes PropertyType int
   // even when TProperty is object; with none, the type is Unknown and TProperty is used.
   AttributeDataType dataType = (attributes.OfType<Attribute>().FirstOrDefault(a => a is DataTypeAttribute) as DataTypeAttribute)?.DataType ?? AttributeDataType.Unknown;

   _componentType = typeof(T);
   _propertyType = dataType == AttributeDataType.Unknown ? typeof(TProperty) : GetType(dataType);
   _getValue = getValue;
   _setValue = setValue;
   _category = category;
  }

  public override string Category
  {
   // A null category falls back to the base descriptor's category.
   get { return _category ?? base.Category; }
  }

  public override Type ComponentType
  {
   get { return _componentType; }
  }

  public override bool IsBrowsable
  {
   // A name starting with two underscores is never browsable, whatever the hidden flag says.
   get { return !Name.StartsWith("__") && !_hidden; }
  }

  public override bool IsReadOnly
  {
   get { return _setValue == null; }
  }

  public override Type PropertyType
  {
   get { return _propertyType; }
  }

  private string DebuggerDisplay
  {
   get { return string.Format("{0}", Name); }
  }

  public override bool CanResetValue(object component)
  {
   return false;
  }

  public override object GetValue(object component)
  {
   // The component must be a T, or the cast throws InvalidCastException.
   return _getValue((T)component);
  }

  public override void ResetValue(object component)
  {
  }

  public override void SetValue(object component, object value)
  {
   // With no setter the write is silently ignored, matching IsReadOnly.
   if (_setValue != null)
   {
    // The value must cast to TProperty, which can differ from the reported PropertyType when a
    // DataTypeAttribute was given.
    _setValue((T)component, (TProperty)value);
   }
  }

  public override bool ShouldSerializeValue(object component)
  {
   return true;
  }

  public override string ToString()
  {
   // A DescriptionAttribute's text takes priority over DisplayName.
   var descriptionAttribute = Attributes.OfType<Attribute>().FirstOrDefault(a => a is DescriptionAttribute) as DescriptionAttribute;

   if (descriptionAttribute != null)
   {
    return descriptionAttribute.Description;
   }

   return DisplayName;
  }

  /// <summary>
  /// Date, Time and Timestamp all map to DateTime, and the text kinds map to string.
  /// MultiSelectionValue maps to IEnumerable&lt;string&gt;, while Related and any unlisted value
  /// map to object.
  /// </summary>
  private Type GetType(AttributeDataType dataType)
  {
   switch (dataType)
   {
    case AttributeDataType.Boolean:
     return typeof(bool);

    case AttributeDataType.Integer:
     return typeof(int);

    case AttributeDataType.Float:
     return typeof(double);

    case AttributeDataType.Date:
     return typeof(DateTime);

    case AttributeDataType.Time:
     return typeof(DateTime);

    case AttributeDataType.Timespan:
     return typeof(TimeSpan);

    case AttributeDataType.Timestamp:
     return typeof(DateTime);

    case AttributeDataType.MultiLineText:
     return typeof(string);

    case AttributeDataType.SingleLineText:
     return typeof(string);

    case AttributeDataType.SelectionValue:
     return typeof(string);

    case AttributeDataType.MultiSelectionValue:
     return typeof(IEnumerable<string>);

    case AttributeDataType.CombinedValue:
     return typeof(CombinedValue);

    case AttributeDataType.LinksValue:
     return typeof(LinksValue);

    case AttributeDataType.ConstNameReturn:
     return typeof(string);

    case AttributeDataType.Html:
     return typeof(string);

    case AttributeDataType.Related:
     return typeof(object);

    default:
     return typeof(object);
   }
  }
 }
}
