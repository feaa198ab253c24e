#region Using Directives

using Evvitor.Base.Framework.Method;

#endregion

// ncrunch: rdi default
// ReSharper disable once CheckNamespace
namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// The choices are the values of AttributeDataType.
    /// </summary>
    public class AttributeDataTypeSelectionFilter : EnumSelectionFilter<AttributeDataType>
    {
    }
}
