/*
 * Computes a process maturity percentage from attributes whose values are looked up in a
 * configured value-to-percentage mapping. The constructor parses the settings once into that
 * mapping, the list of value attributes, an optional integer fallback attribute and an output
 * type. In Direct mode GetMaturity is applied to the entity itself. In Children mode it is applied
 * to each child proxy returned by the facet's data source, and the results are averaged. Writes
 * are accepted but change nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public partial class AggregatedProcessMaturity : IAttributeValueProvider
    {
        /// <summary>
        /// Parsed from "key:percent;key:percent"; the enumeration order of this dictionary decides
        /// how percentages accumulate in EvaluateValueMatch.
        /// </summary>
        private readonly Dictionary<string, int> _attributesToPercentageMapping;
        private readonly OutputType _outputType;
        private readonly AttributeValueProviderDefinition _settings;
        private readonly string _valueAttributeName;
        private readonly HashSet<string> _valueAttributes;
        /// <summary>
        /// A child with this value in any value attribute is left out of the Children average.
        /// </summary>
        private const string ATTRIBUTE_VALUE_IRRELEVANT = "AVTX_PROCESS_NOT_RELEVANT";

        public AggregatedProcessMaturity(AttributeValueProviderDefinition settings)
        {
            _settings = settings;
            var attributesToPercentageMappingRaw = _settings.TryGetValue("AttributesToPercentageMapping", out var attributesToPercentageMappingValue) ? attributesToPercentageMappingValue.Value : string.Empty;
            _valueAttributeName = _settings.TryGetValue("ValueAttributeName", out var valueAttributeValue) ? valueAttributeValue.Value : string.Empty;
            _valueAttributes = _settings.TryGetValue("ValueAttributes", out var valueAttributesValue) ? valueAttributesValue.SplitValueToHashSet() : new HashSet<string>();
            // An absent or unparsable "OutputType" setting falls back to Direct.
            _outputType = _settings.TryGetValue("OutputType", out var outputTypeValue) && Enum.TryParse<OutputType>(outputTypeValue.Value, out var outputTypeValueObject) ? outputTypeValueObject : OutputType.Direct;

            _attributesToPercentageMapping = new Dictionary<string, int>();

            if (attributesToPercentageMappingRaw != null)
            {
                foreach (var splitted in attributesToPercentageMappingRaw.Split(';'))
                {
                    var keyValueSplitted = splitted.Split(':');
                    // Parts without a colon are skipped, including the single empty part an empty
                    // setting splits into; with more than one colon only the first two parts
                    // count.
                    if (keyValueSplitted.Length < 2)
                    {
                        continue;
                    }

                    var attributeKey = keyValueSplitted[0];
                    var percentageRawValue = keyValueSplitted[1];
                    if (int.TryParse(percentageRawValue, out var percentageValue))
                    {
                        // Indexer assignment lets a repeated key overwrite the earlier percentage,
                        // and a non-integer percentage drops the entry.
                        _attributesToPercentageMapping[attributeKey] = percentageValue;
                    }
                }
            }
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        /// <summary>
        /// Direct gives the maturity of the entity itself. Children gives the rounded average over
        /// the entity's children in its facet; children marked as not relevant are left out, and
        /// without any child the result is 0.
        /// </summary>
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (_outputType == OutputType.Direct)
            {
                return GetMaturity(entity);
            }

            var proxy = ProxyBase.Get(context, entity);
            if (proxy == null)
            {
                return 0;
            }

            // The token is built for the facet named by the proxy's facet type, so the children
            // are those that facet's data source lists under this proxy.
            var token = ContextToken.CreateContextToken(context.Rules.Facets[proxy.FacetType.Name], context);
            var maturities = token.FacetView.DataSource.GetProxies(token, proxy)
                .Select(p => p.PrimaryEntity)
                .Where(e => !_valueAttributes.Any(a => ATTRIBUTE_VALUE_IRRELEVANT.Equals(e.GetAttributeValue<string>(a, CultureInfo.InvariantCulture))))
                .Select(GetMaturity)
                .ToList();

            // Math.Round uses banker's rounding by default, so children at 50 and 75 average 62.5
            // and give 62; with no children left after filtering the result is 0.
            return maturities.IsEmpty() ? 0 : (int)Math.Round(maturities.Average());
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        /// <summary>
        /// CanWrite is false, yet a write call is answered with no changed objects instead of an
        /// exception.
        /// </summary>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) => Enumerable.Empty<IStorable>();

        private int EvaluateValueMatch(string attributeValue, int intValue)
        {
            // A blank attribute value passes the running total through unchanged.
            if (string.IsNullOrWhiteSpace(attributeValue))
            {
                return intValue;
            }

            var foundMatch = false;

            foreach (var attributeMapping in _attributesToPercentageMapping)
            {
                // Percentages are cumulative: every mapping entry up to and including the match is
                // added. With "A:20;B:30;C:50" and value "B", the result is the running total plus
                // 20 and 30, so 50 from a start of 0.
                intValue += attributeMapping.Value;

                if (attributeMapping.Key.Equals(attributeValue))
                {
                    foundMatch = true;
                    break;
                }
            }

            // A value absent from the mapping resets the running total to 0, discarding what
            // earlier value attributes contributed.
            if (!foundMatch)
            {
                intValue = 0;
            }

            return intValue;
        }

        /// <summary>
        /// The value attributes are evaluated one after another against the mapping. When none of
        /// them holds a value, the integer in the value attribute named by "ValueAttributeName" is
        /// taken as it is.
        /// </summary>
        private int GetMaturity(IEntity entity)
        {
            var values = _valueAttributes.Select(a => entity.GetAttributeValue<string>(a, CultureInfo.InvariantCulture)).ToList();
            // All is true on an empty list, so with no value attributes configured the named
            // integer attribute is used whenever "ValueAttributeName" is set.
            if (values.All(string.IsNullOrWhiteSpace) && !string.IsNullOrWhiteSpace(_valueAttributeName))
            {
                return entity.GetAttributeValue<int>(_valueAttributeName, CultureInfo.InvariantCulture);
            }

            // Each value attribute continues from the previous total: "A","A" with A:20 gives 40,
            // while "B" followed by an unmapped value gives 0; all blank without a fallback name
            // gives 0.
            return values.Aggregate(0, (intValue, attributeValue) => EvaluateValueMatch(attributeValue, intValue));
        }

        private enum OutputType
        {
            Direct,
            Children
        }
    }
}
