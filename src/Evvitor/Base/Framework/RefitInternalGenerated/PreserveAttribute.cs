/*
 * Declares an internal marker attribute with two boolean flags and no behavior of its own; it can
 * be applied to most kinds of types and members, and is left out of code coverage.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Evvitor.Base.Framework.RefitInternalGenerated
{
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate)]
    internal sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;
    }
}
