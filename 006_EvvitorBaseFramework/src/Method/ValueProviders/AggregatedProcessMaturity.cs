using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public partial class AggregatedProcessMaturity : IAttributeValueProvider
    {
        private readonly Dictionary<string, int> _attributesToPercentageMapping;
        private readonly OutputType _outputType;
        private readonly AttributeValueProviderDefinition _settings;
        private readonly string _valueAttributeName;
        private readonly HashSet<string> _valueAttributes;
        private const string ATTRIBUTE_VALUE_IRRELEVANT = "AVTX_PROCESS_NOT_RELEVANT";

        /// <summary>
        /// Mapping format is "key:percent;key:percent". Entries without a colon or with a
        /// non-integer percent are skipped, and a later duplicate key overwrites an earlier one.
        /// </summary>
        public AggregatedProcessMaturity(AttributeValueProviderDefinition settings)
        {
            _settings = settings;
            var attributesToPercentageMappingRaw = _settings.TryGetValue("AttributesToPercentageMapping", out var attributesToPercentageMappingValue) ? attributesToPercentageMappingValue.Value : string.Empty;
            _valueAttributeName = _settings.TryGetValue("ValueAttributeName", out var valueAttributeValue) ? valueAttributeValue.Value : string.Empty;
            _valueAttributes = _settings.TryGetValue("ValueAttributes", out var valueAttributesValue) ? valueAttributesValue.SplitValueToHashSet() : new HashSet<string>();
            // An unparseable or missing OutputType falls back to Direct.
            _outputType = _settings.TryGetValue("OutputType", out var outputTypeValue) && Enum.TryParse<OutputType>(outputTypeValue.Value, out var outputTypeValueObject) ? outputTypeValueObject : OutputType.Direct;

            _attributesToPercentageMapping = new Dictionary<string, int>();

            if (attributesToPercentageMappingRaw != null)
            {
                foreach (var splitted in attributesToPercentageMappingRaw.Split(';'))
                {
                    var keyValueSplitted = splitted.Split(':');
                    if (keyValueSplitted.Length < 2)
                    {
                        continue;
                    }

                    var attributeKey = keyValueSplitted[0];
                    var percentageRawValue = keyValueSplitted[1];
                    if (int.TryParse(percentageRawValue, out var percentageValue))
                    {
                        _attributesToPercentageMapping[attributeKey] = percentageValue;
                    }
                }
            }
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        /// <summary>
        /// Writes are silently ignored rather than rejected.
        /// </summary>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) => Enumerable.Empty<IStorable>();

        /// <summary>
        /// Percentages are summed in dictionary order up to and including the matching key. For
        /// example, with "A:10;B:20;C:30" the value "B" adds 30. A value with no matching key
        /// resets the result to 0, while a blank value returns the input unchanged.
        /// </summary>
        private int EvaluateValueMatch(string attributeValue, int intValue)
        {
            if (string.IsNullOrWhiteSpace(attributeValue))
            {
                return intValue;
            }

            var foundMatch = false;

            foreach (var attributeMapping in _attributesToPercentageMapping)
            {
                intValue += attributeMapping.Value;

                // The comparison is ordinal and case-sensitive.
                if (attributeMapping.Key.Equals(attributeValue))
                {
                    foundMatch = true;
                    break;
                }
            }

            if (!foundMatch)
            {
                intValue = 0;
            }

            return intValue;
        }

        private enum OutputType
        {
            Direct,
            Children
        }
    }
}
