using System.Text.RegularExpressions;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;

/// <summary>
/// Converter that replaces attribute values using a regular expression
/// </summary>
internal class ConvertAttributeValue : CustomEntityOperationBase
{
    private readonly string _attributeType;
    private readonly string _replacePattern;
    private readonly Regex _searchRegex;

    /// <inheritdoc />
    public ConvertAttributeValue(OperationSetting settings)
    {
        if (settings != null)
        {
            var pattern = settings.TryGetValue("SearchPattern", out KeyValueSetting setting) ? setting.Value : string.Empty;
            _searchRegex = new Regex(pattern);
            _replacePattern = settings.TryGetValue("ReplacePattern", out setting) ? setting.Value : string.Empty;
            _attributeType = settings.TryGetValue("AttributeType", out setting) ? setting.Value : string.Empty;
        }
    }

    /// <inheritdoc/>
    public override bool Run(IEntity entity, ConverterOptions options)
    {
        var result = false;
        // When settings were null, the fields stay null and this line fails.
        foreach (var attr in entity.GetAttributes(_attributeType.YieldThis()))
        {
            result = ReplaceValue(result, attr, _searchRegex, _replacePattern);
        }

        return result;
    }

    protected virtual bool ReplaceValue(bool result, IAttribute attr, Regex searchRegex, string replacePattern)
    {
        // Null and non-string values are left untouched, and empty or whitespace strings are not run
        // through the regex.
        if (attr.Value is not string oldValue)
        {
            return result;
        }
        if (!string.IsNullOrWhiteSpace(oldValue))
        {
            oldValue = searchRegex.Replace(oldValue, replacePattern);
        }

        // Writes back only when the value changed, so the result reports real changes.
        if (attr.Value?.Equals(oldValue) != true)
        {
            attr.Value = oldValue;
            result = true;
        }

        return result;
    }
}
