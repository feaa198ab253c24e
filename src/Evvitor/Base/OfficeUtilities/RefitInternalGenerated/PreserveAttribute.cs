/*
 * Declares PreserveAttribute, a marker with two public boolean flags and no behaviour of its own,
 * allowed on any target except assemblies, modules, parameters, return values and generic
 * parameters.
 */
namespace Evvitor.Base.OfficeUtilities.RefitInternalGenerated
{
  using System;
  #pragma warning disable
  [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  [global::System.AttributeUsage(
    global::System.AttributeTargets.All
    &~global::System.AttributeTargets.Assembly
    &~global::System.AttributeTargets.Module
    &~global::System.AttributeTargets.Parameter
    &~global::System.AttributeTargets.ReturnValue
    &~global::System.AttributeTargets.GenericParameter)]
  sealed partial class PreserveAttribute : global::System.Attribute
  {
    #pragma warning disable
    public bool AllMembers;
    public bool Conditional;
  }
}
#pragma warning restore
