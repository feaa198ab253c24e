/*
 * Property attribute pairing a view-content action with its button text; both are stored as given,
 * without null checks, and fixed after construction.
 */
using System;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;

namespace Evvitor.Base.Framework.ComponentModel
{
 [AttributeUsage(AttributeTargets.Property)]
 public class EntityActionDefinitionAttribute : Attribute
 {
  public EntityActionDefinitionAttribute(IViewContentAction action, string buttonText)
  {
   Action = action;
   ButtonText = buttonText;
  }

  public IViewContentAction Action { get; private set; }

  public string ButtonText { get; private set; }
 }
}
