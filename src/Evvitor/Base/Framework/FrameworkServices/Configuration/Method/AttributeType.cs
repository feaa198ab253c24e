/*
 * Holds one configured attribute: its settings read from XML (data type, limits, precision, text
 * length, symbols, allowed value refs) and lookups derived from them after loading.
 * AfterSerialization must be called with the owning Method before the selection, symbol and
 * calculated-state members are used, because they read _method and AllSelectableValues. Without an
 * applicable selection filter, the selection methods return the configured values plus any values
 * the entity currently stores that the method knows. When a filter applies, the result comes from
 * the filter instead. GetSymbol walks the symbol refs in order, creating rule plugins on first
 * use, and returns the first symbol whose rules all pass.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Method.ValueProviders;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	[Serializable]
	public sealed class AttributeType : MethodEntry, IAttributeType
	{

		[XmlIgnore]
		public ReadOnlyDictionary<String, ISelectableValue> AllSelectableValues { get; private set; }

		[XmlAttribute("DataType")]
		public AttributeDataType DataType { get; set; }

		public override String DefaultTextKey
		{
			// For a Name of "Status" the key is "AttributeType.Status".
			get { return String.Format("AttributeType.{0}", Name); }
		}

		[XmlAttribute]
		[DefaultValue(false)]
		public Boolean EditableInReleasedStateGroup { get; set; }

		[XmlAttribute("IsHiddenable")]
		[DefaultValue(false)]
		public Boolean IsHiddenable { get; set; }

		[XmlAttribute("LanguageIndependent")]
		[DefaultValue(false)]
		public Boolean IsInvariantCulture { get; set; }

		/// <summary>
		/// DefaultValue matches the initializer, so XmlSerializer omits the attribute when the
		/// limit is left unchanged; the same holds for the other defaulted settings.
		/// </summary>
		[XmlAttribute("LowerLimit")]
		[DefaultValue(Single.MinValue)]
		public Single LowerLimit { get; set; } = Single.MinValue;

		/// <summary>
		/// Result is cached in _isPotentiallyCalculated on first read, so later configuration
		/// changes are not seen. The checks stop at the first entity-type collection that reports a
		/// provider, and reading this before AfterSerialization has set _method fails.
		/// </summary>
		public Boolean IsPotentiallyCalculated
		{
			get
			{
				if (_isPotentiallyCalculated != null)
					return _isPotentiallyCalculated.Value;
				Boolean isPotentiallyCalculated = false;
				if (!isPotentiallyCalculated)
					isPotentiallyCalculated |= CheckEntityType(_method.OrderedDiagramTypes);
				if (!isPotentiallyCalculated)
					isPotentiallyCalculated |= CheckEntityType(_method.OrderedFileTypes);
				if (!isPotentiallyCalculated)
					isPotentiallyCalculated |= CheckEntityType(_method.OrderedItemTypes);
				if (!isPotentiallyCalculated)
					isPotentiallyCalculated |= CheckEntityType(_method.OrderedLaneTypes);
				if (!isPotentiallyCalculated)
					isPotentiallyCalculated |= CheckEntityType(_method.OrderedShapeTypes);
				if (!isPotentiallyCalculated)
					isPotentiallyCalculated |= CheckEntityType(_method.OrderedUserGroupTypes);
				if (!isPotentiallyCalculated)
					isPotentiallyCalculated |= CheckEntityType(_method.OrderedUserTypes);
				return (_isPotentiallyCalculated = isPotentiallyCalculated).Value;

				Boolean CheckEntityType(IEnumerable<IEntityType> types)
				{
					// Only the first type in the collection that references Key is inspected. Its
					// ref's ValueProviderDefinition decides the result, and a missing ref or
					// definition yields null.
					AttributeValueProviderDefinition definition = types.FirstOrDefault(t => t.AttributeTypeRefs.ContainsKey(Key))?.AttributeTypeRefs[Key]?.ValueProviderDefinition;
					if (definition == null)
						return false;
					// A dialog proxy provider is not treated as a calculated value; any other
					// provider implementation is.
					if (definition.GetImplementationType().Equals(typeof(DialogProxyValueProvider)))
						return false;
					return true;
				}
			}
		}

		[XmlAttribute("MaximumTextLength")]
		[DefaultValue(81)]
		public Int32 MaximumTextLength { get; set; } = 81;

		[XmlIgnore]
		public ReadOnlyCollection<String> OrderedSelectableValueNames { get; private set; }

		[XmlAttribute("Precision")]
		[DefaultValue(4)]
		public Int32 Precision { get; set; } = 4;

		[XmlAttribute("Searchable")]
		[DefaultValue(false)]
		public Boolean Searchable { get; set; }

		/// <summary>
		/// The Order values put SystemValue first (0), then Values (1), then Symbols (2) in the XML
		/// element sequence.
		/// </summary>
		[XmlArray("Symbols", Order = 2)]
		[XmlArrayItem("Symbol")]
		public SymbolRef[] Symbols { get; set; }

		[XmlElement(Order = 0)]
		[DefaultValue(null)]
		public SystemValue SystemValue { get; set; }

		[XmlAttribute("UpdateDisabled")]
		[DefaultValue(false)]
		public Boolean UpdateDisabled { get; set; }

		[XmlAttribute("UpperLimit")]
		[DefaultValue(Single.MaxValue)]
		public Single UpperLimit { get; set; } = Single.MaxValue;

		[XmlArray("Values", Order = 1)]
		[XmlArrayItem("Value")]
		public HashSet<TypeRef> Values
		{
			get;
		} = new HashSet<TypeRef>();

		/// <summary>
		/// Keyed by CultureKey, so lookups match on the culture's LCID rather than on the
		/// CultureInfo instance.
		/// </summary>
		private readonly Dictionary<CultureKey, String> _localizedFormatStrings = new Dictionary<CultureKey, String>();
		/// <summary>
		/// Fills the plugin instance and the converted reference value on the ref itself, so later
		/// GetSymbol calls reuse them. A rule name without a dot, such as "MyRule", is resolved as
		/// "Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer.MyRule".
		/// </summary>
		private static void InstanciatePlugin(RulePluginRef plugin)
		{
			if (plugin.PluginInstance == null)
			{
				var ruleName = plugin.RulePlugin;
				if (ruleName.IndexOf(".", StringComparison.OrdinalIgnoreCase) < 0)
					ruleName = "Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer." + ruleName;
				var ruleType = CommonUtility.LoadType(ruleName);
				// The as cast leaves PluginInstance null when the type does not implement
				// IAttributeComparerPlugin, and GetSymbol then treats the symbol as not
				// applicable.
				plugin.PluginInstance = Activator.CreateInstance(ruleType) as IAttributeComparerPlugin;
			}
			if (plugin.RefValueAsDataType == null)
			{
				// An unresolvable DataType falls back to String, so Value is kept as text.
				var type = CommonUtility.LoadType(plugin.DataType);
				if (type == null)
					type = typeof(String);
				plugin.RefValueAsDataType = Convert.ChangeType(plugin.Value, type);
			}
		}
		private Nullable<Boolean> _isPotentiallyCalculated;
		private Method _method;
		/// <summary>
		/// Sorts the value names by key and builds AllSelectableValues with the method's case rule.
		/// Refs whose key is absent from method.ValueTypes are dropped from the dictionary but stay
		/// in OrderedSelectableValueNames. When two keys collide under case-insensitive comparison,
		/// the first one kept wins.
		/// </summary>
		public void AfterSerialization(Method method)
		{
			_method = method;
			OrderedSelectableValueNames = Values.OrderBy(v => v.Key).Select(v => v.Key).ToList().AsReadOnly();
			Dictionary<String, ISelectableValue> allSelectableValues = new Dictionary<String, ISelectableValue>(method.IsCaseInsensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
			foreach (TypeRef typeRef in Values)
			{
				if (!allSelectableValues.ContainsKey(typeRef.Key) && method.ValueTypes.ContainsKey(typeRef.Key))
					allSelectableValues.Add(typeRef.Key, method.ValueTypes[typeRef.Key]);
			}
			AllSelectableValues = new ReadOnlyDictionary<String, ISelectableValue>(allSelectableValues);
		}

		/// <summary>
		/// Looks up the filter by entity type and, unlike SelectableValues, accepts a null entity;
		/// the configured values are then returned alone, keyed by each value's Key.
		/// </summary>
		public ReadOnlyDictionary<String, ISelectableValue> CompleteSelectableValues(IEntityType entityType, IEntity entity)
		{
			IAttributeSelectionFilter selectionFilter = MethodHelper.GetSelectionFilter(_method, entityType, this);

			if (selectionFilter != null)
				return selectionFilter.CompleteSelection(entityType, entity, Name, AllSelectableValues);

			List<ISelectableValue> complemented = new List<ISelectableValue>();
			if (DataType.Equals(AttributeDataType.SelectionValue))
			{
				// Maps the stored value name, read in the current culture, to the method's value
				// type; if the lookup yields null, nothing is added.
				ISelectableValue value = entity == null ? null : StorageUtility.GetAttributeValue<String>(entity, Key, CultureInfo.CurrentCulture).TryGet(x => CommonUtility.GetValue<String, ISelectableValue>(_method.ValueTypes, x));
				if (value != null)
					complemented.Add(value);
			}
			else if (DataType.Equals(AttributeDataType.MultiSelectionValue))
			{
				// Each stored name is mapped the same way, and names without a matching value type
				// are excluded.
				IEnumerable<ISelectableValue> values = entity == null ? null : StorageUtility.GetAttributeValue<String[]>(entity, Key, CultureInfo.CurrentCulture).CheckNull().Select(x => CommonUtility.GetValue<String, ISelectableValue>(_method.ValueTypes, x)).ExcludeNullValues();
				if (values.IsNotEmpty())
					complemented.AddRange(values);
			}
			// Union drops a stored value that is already configured, so it appears once in the
			// result.
			return AllSelectableValues.Values.Union(complemented).ToDictionary(e => e.Key).AsReadOnly();
		}
		/// <summary>
		/// Returns an empty string when no format is registered for the culture's LCID.
		/// </summary>
		public String GetLocalizedFormatString(CultureInfo culture)
		{
			_localizedFormatStrings.TryGetValue(new CultureKey(culture), out String result);
			return result ?? String.Empty;
		}
		/// <summary>
		/// Returns null before AfterSerialization or when no symbols are configured. Symbol refs
		/// unknown to the method are skipped. A symbol with no rule plugins always applies: with
		/// symbols A (a rule fails) and B (no rules), B is returned.
		/// </summary>
		public IAttributeSymbol GetSymbol(IAttribute attribute)
		{
			if (Symbols == null)
				return null;
			if (_method == null)
				return null;
			foreach (SymbolRef symbolRef in Symbols)
			{
				if (_method.AttributeSymbols.ContainsKey(symbolRef.Key))
				{
					Boolean isApplicable = true;
					foreach (RulePluginRef plugin in symbolRef.RulePlugins)
					{
						InstanciatePlugin(plugin);
						// The loop keeps going after a failed rule, so every plugin of the symbol
						// is instantiated.
						if (plugin.PluginInstance == null || !plugin.PluginInstance.Check(attribute, plugin.RefValueAsDataType))
							isApplicable = false;
					}
					if (isApplicable)
						return _method.AttributeSymbols[symbolRef.Key];
				}
			}
			return null;
		}
		/// <summary>
		/// A null entity gets all configured values, with no filter and no stored values added.
		/// </summary>
		public IEnumerable<ISelectableValue> SelectableValues(IEntity entity)
		{
			if (entity == null)
				return AllSelectableValues.Values;

			IAttributeSelectionFilter selectionFilter = MethodHelper.GetSelectionFilter(_method, entity, this);

			if (selectionFilter != null)
				return selectionFilter.FilterSelection(entity, Name, AllSelectableValues.Values);

			List<ISelectableValue> complemented = new List<ISelectableValue>();
			if (DataType.Equals(AttributeDataType.SelectionValue))
			{
				ISelectableValue value = StorageUtility.GetAttributeValue<String>(entity, Key, CultureInfo.CurrentCulture).TryGet(x => CommonUtility.GetValue<String, ISelectableValue>(_method.ValueTypes, x));
				if (value != null)
					complemented.Add(value);
			}
			else if (DataType.Equals(AttributeDataType.MultiSelectionValue))
			{
				IEnumerable<ISelectableValue> values = StorageUtility.GetAttributeValue<String[]>(entity, Key, CultureInfo.CurrentCulture).CheckNull().Select(x => CommonUtility.GetValue<String, ISelectableValue>(_method.ValueTypes, x)).ExcludeNullValues();
				if (values.IsNotEmpty())
					complemented.AddRange(values);
			}
			// The Union is evaluated lazily, so the stored attribute values are read when the
			// caller enumerates, not when this returns.
			return AllSelectableValues.Values.Union(complemented);
		}

	}

	/// <summary>
	/// Orders by LCID only; equality and hash code also use the LCID, so as a dictionary key it
	/// compares by culture.
	/// </summary>
	sealed class CultureKey
		: IComparable<CultureKey>
	{
		private CultureInfo _culture;

		internal CultureKey(CultureInfo culture)
		{
			// A null culture is rejected so that CompareTo, Equals and GetHashCode can dereference
			// _culture.
			if (culture == null)
				throw new ArgumentNullException();
			_culture = culture;
		}

		public Int32 CompareTo(CultureKey other)
		{
			// Any key sorts after null.
			if (other == null)
				return 1;
			return _culture.LCID - other._culture.LCID;
		}

		public override Boolean Equals(Object obj)
		{
			return obj is CultureKey other && _culture.LCID == other._culture.LCID;
		}

		public override Int32 GetHashCode()
		{
			return _culture.LCID;
		}
	}

	/// <summary>
	/// Orders by LCID and then by variant, so (1031, 2) compared with (1031, 5) gives -3.
	/// </summary>
	sealed class CultureVariantKey : IComparable<CultureVariantKey>
	{
		internal CultureVariantKey(CultureInfo culture, Int32 variant)
		{
			if (culture == null)
				throw new ArgumentNullException();
			Culture = culture;
			Variant = variant;
		}

		public CultureInfo Culture { get; private set; }
		public Int32 Variant { get; private set; }

		public Int32 CompareTo(CultureVariantKey other)
		{
			if (other == null)
				return 1;
			Int32 result = Culture.LCID - other.Culture.LCID;
			if (result == 0)
				result = Variant - other.Variant;
			return result;
		}
	}
}
