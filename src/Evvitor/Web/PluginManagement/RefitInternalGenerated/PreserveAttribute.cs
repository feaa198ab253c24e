/*
 * Declares a sealed attribute with two public bool flags, AllMembers and Conditional, that can be
 * placed on types, members, events and delegates, and is excluded from code coverage.
 */
#pragma warning disable
using System;

namespace Evvitor.Web.PluginManagement.RefitInternalGenerated
{
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [AttributeUsage (
        AttributeTargets.Class |
        AttributeTargets.Struct |
        AttributeTargets.Enum |
        AttributeTargets.Constructor |
        AttributeTargets.Method |
        AttributeTargets.Property |
        AttributeTargets.Field |
        AttributeTargets.Event |
        AttributeTargets.Interface |
        AttributeTargets.Delegate)]
    sealed class PreserveAttribute : System.Attribute
    {
        // Fields
        public bool AllMembers;

        public bool Conditional;
    }
}
