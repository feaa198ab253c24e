/*
 * A list of part mappings with lookups by part URI or by key; both indexers do a linear search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Serialization;

namespace Evvitor.Plugin.MemoryStorage
{
  [DotNetDataContractSerializer("ArrayOfObjectPartMapping", "")]
  public class ObjectPartMappings : List<ObjectPartMapping>
  {
    public ObjectPartMapping this[Uri partUri]
    {
      get
      {
        // Uri equality compares by value, so a separately built Uri with the same relative path
        // finds the mapping.
        return this.FirstOrDefault(m => m.PartUri == partUri);
      }
      set
      {
        // Setting removes the first existing match and appends the new value at the end of the
        // list, so indexed replacement changes the list order.
        ObjectPartMapping mapping = this[partUri];
        if (mapping != null)
        {
          this.Remove(mapping);
        }
        base.Add(value);
      }
    }

    public ObjectPartMapping this[string key]
    {
      get
      {
        return this.FirstOrDefault(m => m.Key == key);
      }
      set
      {
        ObjectPartMapping mapping = this[key];
        if (mapping != null)
        {
          this.Remove(mapping);
        }
        base.Add(value);
      }
    }
  }
}
