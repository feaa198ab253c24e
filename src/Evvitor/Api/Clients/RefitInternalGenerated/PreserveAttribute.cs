#pragma warning disable 1591

namespace Evvitor.Api.Clients.RefitInternalGenerated
{
    /// <summary>
    /// The attribute is excluded from coverage reports. It can be applied to most targets but not
    /// to assemblies, modules, parameters, return values or generic parameters.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.AttributeUsage (global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    internal sealed class PreserveAttribute : global::System.Attribute
    {
        //
        // Summary:
        //     Whether all members should be preserved
        public bool AllMembers;
        //
        // Summary:
        //     Whether the member should be conditionally preserved
        public bool Conditional;
    }
}
#pragma warning restore 1591
