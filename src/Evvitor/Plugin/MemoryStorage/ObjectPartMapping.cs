/*
 * Maps a relative part URI to a type string and a key for data contract serialization, writing the
 * URI, type and key in that order.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Evvitor.Plugin.MemoryStorage
{
  [DataContract(Name = "ObjectPartMapping", Namespace = "")]
  public class ObjectPartMapping
  {
    [DataMember(Order = 2)]
    public string Key
    {
      get;
      set;
    }

    [XmlIgnore()]
    public Uri PartUri
    {
      get;
      set;
    }

    [DataMember(Order = 1)]
    public string TypeString
    {
      get;
      set;
    }

    [DataMember(Order = 0)]
    public string Uri
    {
      get
      {
        return this.PartUri.OriginalString;
      }
      set
      {
        // Only relative URI strings are accepted; the Uri constructor with UriKind.Relative throws
        // on an absolute one. PartUri itself is not serialized.
        this.PartUri = new Uri(value, UriKind.Relative);
      }
    }
  }
}
