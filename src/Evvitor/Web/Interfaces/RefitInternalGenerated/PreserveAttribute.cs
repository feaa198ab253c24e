/*
 * Declares a sealed marker attribute allowed on types, members, constructors, events and
 * delegates, excluded from code coverage and carrying two public flags. It has no logic of its
 * own, so any effect depends on code that inspects it.
 */
using System;

namespace Evvitor.Web.Interfaces.RefitInternalGenerated
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage, global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    sealed class PreserveAttribute : System.Attribute
    {
        public bool AllMembers;
        public bool Conditional;
    }
}
