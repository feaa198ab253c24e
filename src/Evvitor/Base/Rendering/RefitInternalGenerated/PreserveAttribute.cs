/*
 * Declares a sealed, data-only attribute that carries two boolean flags and can be placed on types
 * and members; it has no behaviour of its own.
 */
namespace Evvitor.Base.Rendering.RefitInternalGenerated
{
    /// <summary>
    /// Coverage tools skip this type. The usage list allows every target except assemblies,
    /// modules, parameters, return values and generic parameters.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    sealed class PreserveAttribute : global::System.Attribute
    {
        //
        // Fields
        //
        public bool AllMembers;
        /// <summary>
        /// Both flags are plain public fields, so they default to false and can only be set through
        /// named arguments where the attribute is applied.
        /// </summary>
        public bool Conditional;
    }
}

#pragma warning restore 1591, 108, 114, 628, 612, 168
