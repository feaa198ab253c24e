/*
 * Attribute with no usage restriction that holds one Trigger value, fixed at construction.
 */
using System;

namespace Evvitor.Base.Framework.ComponentModel
{
 public class UpdateSourceTriggerAttribute : Attribute
 {
  public enum Trigger
  {
   Default,
   PropertyChanged,
   LostFocus,
   Explicit
  }

  public UpdateSourceTriggerAttribute(Trigger value)
  {
   Value = value;
  }

  public Trigger Value { get; private set; }
 }
}
