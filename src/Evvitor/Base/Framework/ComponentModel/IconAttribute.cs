/*
 * Holds icon bytes decoded from Base64; an invalid string throws FormatException when the
 * attribute is constructed.
 */
using System;

namespace Evvitor.Base.Framework.ComponentModel
{
 public class IconAttribute : Attribute
 {
  public IconAttribute(string base64String)
  {
   Data = Convert.FromBase64String(base64String);
  }

  public byte[] Data { get; private set; }
 }
}
