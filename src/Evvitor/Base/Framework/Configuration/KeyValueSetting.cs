using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Configuration
{
  /// <summary>
  /// A named configuration value, written as <c>&lt;Setting key=".." value=".." /&gt;</c>; an
  /// optional culture lets one name hold a value per language.
  /// </summary>
  public class KeyValueSetting
  {
    /// <summary>
    /// Separators of a value that holds a list, e.g. "A B", "A, B" or "A;B".
    /// </summary>
    private static readonly char[] ListSeparators = { ' ', ',', ';', '\t', '\r', '\n' };

    public KeyValueSetting()
    {
    }

    public KeyValueSetting(string name, string value)
    {
      Name = name;
      Value = value;
    }

    [XmlAttribute("key")]
    public string Name { get; set; }

    [XmlAttribute("value")]
    public string Value { get; set; }

    /// <summary>
    /// The culture name of the value; empty for a value that holds for every culture.
    /// </summary>
    [XmlAttribute("culture")]
    [DefaultValue("")]
    public string CultureName
    {
      get => _cultureName ?? string.Empty;
      set => _cultureName = value;
    }

    /// <summary>
    /// The culture of the value; the invariant culture when no culture name is set.
    /// </summary>
    [XmlIgnore]
    public CultureInfo Culture
    {
      get => string.IsNullOrEmpty(CultureName) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(CultureName);
      set => _cultureName = value == null || Equals(value, CultureInfo.InvariantCulture) ? string.Empty : value.Name;
    }

    /// <summary>
    /// The value as text; an unset value reads as an empty string.
    /// </summary>
    [XmlIgnore]
    public string ValueAsText => Value ?? string.Empty;

    private string _cultureName;

    /// <summary>
    /// Converts the value to <typeparamref name="T"/> (enums by name or number, ignoring case;
    /// everything else with the invariant culture). An empty value gives the default of T.
    /// </summary>
    public T GetValue<T>()
    {
      return string.IsNullOrWhiteSpace(Value) ? default : (T)ConvertValue(Value.Trim(), typeof(T));
    }

    /// <summary>
    /// Splits the value into its list entries and converts each to <typeparamref name="T"/>.
    /// </summary>
    public IEnumerable<T> GetValues<T>()
    {
      return SplitValue().Select(v => (T)ConvertValue(v, typeof(T))).ToList();
    }

    /// <summary>
    /// Splits the value at blanks, commas and semicolons into a set of distinct entries.
    /// </summary>
    public HashSet<string> SplitValueToHashSet()
    {
      return new HashSet<string>(SplitValue());
    }

    /// <summary>
    /// Splits the value into its list entries and each entry at its first colon into a pair,
    /// e.g. "AT_A:AT_B" gives (AT_A, AT_B); entries without a colon are skipped.
    /// </summary>
    public HashSet<Tuple<string, string>> SplitValueToHashSetOfTuple()
    {
      return new HashSet<Tuple<string, string>>(SplitValue().Select(v => v.Split(new[] { ':' }, 2))
        .Where(p => p.Length == 2).Select(p => Tuple.Create(p[0], p[1])));
    }

    public bool ValueToBool()
    {
      return GetValue<bool>();
    }

    public bool? ValueToNullableBool()
    {
      return string.IsNullOrWhiteSpace(Value) ? (bool?)null : GetValue<bool>();
    }

    public int ValueToInt()
    {
      return GetValue<int>();
    }

    public int? ValueToNullableInt()
    {
      return string.IsNullOrWhiteSpace(Value) ? (int?)null : GetValue<int>();
    }

    public T ValueToEnum<T>()
      where T : struct
    {
      return GetValue<T>();
    }

    /// <summary>
    /// Reads a list of enum names, e.g. "Text Integer" for two values.
    /// </summary>
    public HashSet<T> ValuesToEnum<T>()
      where T : struct
    {
      return new HashSet<T>(GetValues<T>());
    }

    private IEnumerable<string> SplitValue()
    {
      return (Value ?? string.Empty).Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries);
    }

    private static object ConvertValue(string value, Type type)
    {
      var targetType = Nullable.GetUnderlyingType(type) ?? type;
      if (targetType.IsEnum)
      {
        return Enum.Parse(targetType, value, true);
      }

      return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
    }
  }
}
