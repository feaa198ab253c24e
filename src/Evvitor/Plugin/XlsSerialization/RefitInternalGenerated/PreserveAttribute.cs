/*
 * Declares an internal marker attribute with two public boolean flags and no behaviour of its own.
 * It can be placed on types, constructors, methods, properties, fields, events, interfaces and
 * delegates. Warnings are suppressed and nullable annotations enabled for the whole file.
 */
#pragma warning disable
#nullable enable annotations
namespace Evvitor.Plugin.XlsSerialization.RefitInternalGenerated;

[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
[global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
internal sealed class PreserveAttribute : global::System.Attribute
{
    public bool AllMembers;
    public bool Conditional;
}
