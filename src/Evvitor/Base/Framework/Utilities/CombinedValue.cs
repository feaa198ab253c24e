/*
 * Holds a float paired with an optional selection string, raising change notifications through the
 * base class and keeping a flag that IObjectChanged reads and clears.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace Evvitor.Base.Framework.Utilities;

[DotNetFrameworkXmlSerializer(false)]
public class CombinedValue : NotifyPropertyChangedBase, IObjectChanged, ICloneable
{
    private float _floatPart;
    /// <summary>
    /// Set by the change callbacks of both properties and cleared only by Reset.
    /// </summary>
    private bool _isChanged;
    private string? _selectionValuePart;

    public float FloatPart { get => _floatPart; set => this.SetAndNotifyIfChanged(nameof(FloatPart), ref this._floatPart, value, oldValue => _isChanged = true, null); }

    /// <summary>
    /// Written to JSON even when null, so a missing selection appears explicitly.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Include)]
    public string? SelectionValuePart { get => _selectionValuePart; set => this.SetAndNotifyIfChanged(nameof(SelectionValuePart), ref this._selectionValuePart, value, oldValue => _isChanged = true, null); }
    
    public object Clone()
    {
        return CommonUtility.Clone(this);
    }
    public override bool Equals(object? obj)
    {
        if (obj is not CombinedValue other)
            return false;

        return other.FloatPart == this.FloatPart && other.SelectionValuePart == this.SelectionValuePart;
    }
    public override int GetHashCode()
    {
        // Hashes the text form, so 2.5 with a null selection hashes the string "2.50;".
        return ToString()!.GetHashCode();
    }

    bool IObjectChanged.IsChanged()
    {
        return _isChanged;
    }

    void IObjectChanged.Reset()
    {
        _isChanged = false;
    }

    public override string ToString()
    {
        // Uses fixed two decimals in invariant culture: 1234.5 with "A" gives "1234.50;A".
        return $"{FloatPart.ToString("F", CultureInfo.InvariantCulture)};{SelectionValuePart}";
    }
}
