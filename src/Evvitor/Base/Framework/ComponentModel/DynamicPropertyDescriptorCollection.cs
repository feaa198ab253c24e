/*
 * A list of property descriptors whose helpers build DynamicPropertyDescriptor instances for T,
 * append or insert them, and return each new descriptor to the caller. Every helper copies the
 * given attributes and adds BrowsableAttribute(false) for names starting with two underscores. The
 * hidden overload of Add also does this when hidden is set, so the attribute list agrees with
 * IsBrowsable. ToPropertyDescriptorCollection turns the current contents into the standard
 * collection type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Evvitor.Base.Framework.ComponentModel
{
 public class DynamicPropertyDescriptorCollection<T> : List<PropertyDescriptor>
 {
  /// <summary>
  /// Builds a descriptor without adding it to the list and without the underscore check.
  /// </summary>
  public static DynamicPropertyDescriptor<T, TProperty> Create<TProperty>(string name, Func<T, TProperty> getValue, Action<T, TProperty> setValue, string category, params Attribute[] attributes)
  {
   return new DynamicPropertyDescriptor<T, TProperty>(name, getValue, setValue, category, attributes);
  }

  public DynamicPropertyDescriptor<T, TProperty> Add<TProperty>(string name, Func<T, TProperty> getValue, Action<T, TProperty> setValue, string category, bool hidden, params Attribute[] attributes)
  {
   // Copies the caller's array so the extra attribute never alters it; a null array throws here.
   var attributeList = new List<Attribute>(attributes);
   if (name.StartsWith("__") || hidden)
   {
    attributeList.Add(new BrowsableAttribute(false));
   }

   var descriptor = new DynamicPropertyDescriptor<T, TProperty>(name, getValue, setValue, category, hidden, attributeList.ToArray());

   base.Add(descriptor);

   return descriptor;
  }

  public DynamicPropertyDescriptor<T, TProperty> Add<TProperty>(string name, Func<T, TProperty> getValue, Action<T, TProperty> setValue, string category, params Attribute[] attributes)
  {
   var attributeList = new List<Attribute>(attributes);
   if (name.StartsWith("__"))
   {
    attributeList.Add(new BrowsableAttribute(false));
   }

   var descriptor = new DynamicPropertyDescriptor<T, TProperty>(name, getValue, setValue, category, attributeList.ToArray());

   base.Add(descriptor);

   return descriptor;
  }

  public DynamicPropertyDescriptor<T, TProperty> Insert<TProperty>(int index, string name, Func<T, TProperty> getValue, Action<T, TProperty> setValue, string category, params Attribute[] attributes)
  {
   var attributeList = new List<Attribute>(attributes);
   if (name.StartsWith("__"))
   {
    attributeList.Add(new BrowsableAttribute(false));
   }

   var descriptor = new DynamicPropertyDescriptor<T, TProperty>(name, getValue, setValue, category, attributeList.ToArray());
   // The index follows List.Insert rules: from 0 up to Count inclusive.
   base.Insert(index, descriptor);

   return descriptor;
  }

  public PropertyDescriptorCollection ToPropertyDescriptorCollection()
  {
   // An empty list passes null, which PropertyDescriptorCollection treats as an empty collection.
   return new PropertyDescriptorCollection(Count == 0 ? null : ToArray());
  }
 }
}
