// Stands in for System.Diagnostics.CodeAnalysis.AllowNullAttribute of .NET Core 3.0+, which .NET Framework 4.8
// lacks (the framework's value providers mark their Value properties with it): a nullable-analysis marker, no behaviour.
namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property, Inherited = false)]
    public sealed class AllowNullAttribute : Attribute
    {
    }
}
