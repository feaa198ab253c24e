/*
 * Declares a marker attribute, excluded from code coverage, that can be applied at most once to a
 * type, constructor, method, property, field, event or delegate.
 */
namespace Evvitor.Base.WebUtilities.RefitInternalGenerated
{
  using System;

  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false)]
  sealed class PreserveAttribute : Attribute
  {
    public PreserveAttribute()
    {
    }

    /// <summary>
    /// Both flags are public fields defaulting to false, so callers can set them as named arguments
    /// in the attribute usage.
    /// </summary>
    public bool AllMembers;
    public bool Conditional;
  }

}
