/*
 * Settable data holder describing one attribute to build for an entity: owning entity key, LCID,
 * type, data type and the value as plain and serialized text.
 */
namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
   using System;

   public class DbAttributeCreationInformation
   {
      public string DataType { get; set; }
      public Guid EntityKey { get; set; }
      public int Lcid { get; set; }
      public string PlainTextValue { get; set; }
      public string SerializedValue { get; set; }
      public string Type { get; set; }
   }
}
