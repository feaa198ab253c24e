/*
 * Two proxy classes wrap storage objects for the application layer. AttributeDisplayProxy forwards
 * display layout properties to a wrapped IAttributeDisplay and routes every write through TrySet;
 * on read it wraps nested font style and key objects in proxies, and on write it unwraps them.
 * AttributeProxy wraps an IAttribute and resolves its attribute type once, at construction, from
 * application, dynamic or method types. ConvertToStorageValue normalizes incoming values per data
 * type before SetValue writes them inside a transaction, and ConvertFromStorageValue turns stored
 * values back into display form in the storage time zone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    [DebuggerDisplay("AttributeDisplayProxy Type={Type}")]
    public class AttributeDisplayProxy : StorableProxy, IAttributeDisplay2
    {
        /// <summary>
        /// The wrapped display object. Plain properties read straight from it, and setters assign
        /// to it inside TrySet.
        /// </summary>
        private IAttributeDisplay _attributeDisplay;

        /// <summary>
        /// The same object goes to the base class and into the field, so base behaviour and these
        /// forwarding properties act on one instance.
        /// </summary>
        internal AttributeDisplayProxy(ApplicationLayerStorage storage, IAttributeDisplay attributeDisplay)
            : base(storage, attributeDisplay)
        {
            _attributeDisplay = attributeDisplay;
        }

        #region IAttributeDisplay Members

        public AttributeDisplayAlignment Alignment
        {
            get { return _attributeDisplay.Alignment; }
            // The assignment is handed to TrySet as an action, together with an expression naming
            // the property, so the wrapped object changes only when TrySet runs that action.
            set { TrySet(() => Alignment, () => _attributeDisplay.Alignment = value); }
        }

        public AttributeDisplayFlags DisplayFlags
        {
            get { return _attributeDisplay.DisplayFlags; }
            set { TrySet(() => DisplayFlags, () => _attributeDisplay.DisplayFlags = value); }
        }

        public IFontStyle FontStyle
        {
            get
            {
                // Each read builds a new FontStyleProxy, so two reads give distinct wrapper
                // instances over the same font style; a null font style stays null.
                return _attributeDisplay.FontStyle != null ? new FontStyleProxy(_storage, _attributeDisplay.FontStyle) : null;
            }
            set
            {
                TrySet(
                    () => FontStyle,
                    () =>
                    {
                        if (value == null)
                        {
                            _attributeDisplay.FontStyle = null;
                        }
                        else
                        {
                            // A proxy is unwrapped to its original font style, so the wrapped
                            // object never stores a proxy around another proxy; any other
                            // implementation is stored as given.
                            var p = value as FontStyleProxy;
                            if (p != null)
                                _attributeDisplay.FontStyle = p.OriginFontStyle;
                            else
                                _attributeDisplay.FontStyle = value;
                        }
                    });
            }
        }

        public IPrimaryKey FontStyleKey
        {
            get
            {
                // Keys are wrapped through PrimaryKeyProxy.Get rather than a constructor, and a
                // null key is returned as null without calling it.
                return _attributeDisplay.FontStyleKey != null ? PrimaryKeyProxy.Get(_storage, _attributeDisplay.FontStyleKey) : null;
            }
            set
            {
                TrySet(
                    () => FontStyleKey,
                    () =>
                    {
                        if (value == null)
                        {
                            _attributeDisplay.FontStyleKey = null;
                        }
                        else
                        {
                            // The same unwrapping as FontStyle: a PrimaryKeyProxy hands over its
                            // original key, and other keys pass through unchanged.
                            var p = value as PrimaryKeyProxy;
                            if (p != null)
                                _attributeDisplay.FontStyleKey = p.OriginPrimaryKey;
                            else
                                _attributeDisplay.FontStyleKey = value;
                        }
                    });
            }
        }

        public PointF Offset
        {
            get { return _attributeDisplay.Offset; }
            set { TrySet(() => Offset, () => _attributeDisplay.Offset = value); }
        }

        public int OrderNum
        {
            get { return _attributeDisplay.OrderNum; }
            set { TrySet(() => OrderNum, () => _attributeDisplay.OrderNum = value); }
        }

        public AttributeDisplayPort Port
        {
            get { return _attributeDisplay.Port; }
            set { TrySet(() => Port, () => _attributeDisplay.Port = value); }
        }

        public IShape Shape
        {
            // Shape and ShapeKey are read-only here, and they are wrapped on every read with no
            // null check before wrapping.
            get { return new ShapeProxy(_storage, _attributeDisplay.Shape); }
        }

        public IPrimaryKey ShapeKey
        {
            get { return PrimaryKeyProxy.Get(_storage, _attributeDisplay.ShapeKey); }
        }

        public string Type
        {
            get { return _attributeDisplay.Type; }
        }

        internal IAttributeDisplay OriginAttributeDisplay { get; set; }

        #endregion

        #region IAttributeDisplay2 Members

        public SizeF Size
        {
            // The size comes from the wrapped object only when it also implements
            // IAttributeDisplay2; otherwise reads give SizeF.Empty and the setter action does
            // nothing.
            get { var sized = _attributeDisplay as IAttributeDisplay2; return sized != null ? sized.Size : SizeF.Empty; }
            set { TrySet(() => Size, () => { var sized = _attributeDisplay as IAttributeDisplay2; if (sized != null) sized.Size = value; }); }
        }

        public float Rotation
        {
            // The same fallback as Size: without IAttributeDisplay2, Rotation reads as 0 and
            // writes are dropped inside TrySet.
            get { var rotated = _attributeDisplay as IAttributeDisplay2; return rotated != null ? rotated.Rotation : 0; }
            set { TrySet(() => Rotation, () => { var rotated = _attributeDisplay as IAttributeDisplay2; if (rotated != null) rotated.Rotation = value; }); }
        }
        #endregion
    }

    [DebuggerDisplay("AttributeProxy Type={Type}")]
    public class AttributeProxy : StorableProxy, IAttributePlainText
    {
        /// <summary>
        /// Lower bound for Date, Time and Timestamp values written to storage. It has Kind Utc, so
        /// a value raised to it takes the Utc branch and is returned unchanged.
        /// </summary>
        private static readonly DateTime MIN_DATE_SQL_SERVER = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// These shared regexes are used by both conversion directions. Matches of InvalidCharRegex
        /// are deleted from all text types, and InvalidHtmlRegex is applied only when Html is read
        /// back.
        /// </summary>
        private static Regex InvalidCharRegex = new AttributeInvalidCharRegex();
        private static Regex InvalidHtmlRegex = new AttributeInvalidHtmlRegex();
        private static Regex RemoveScriptFromHtmlRegex = new RemoveScriptFromHtmlRegex();
        private static Regex SkypeName = new RegularExpressions.SkypeName();

        /// <summary>
        /// Null when no matching type is found. DataType then becomes Unknown, and both converters
        /// return the raw value.
        /// </summary>
        private IAttributeType _attributeType;
        private EntityProxy _entity;

        /// <summary>
        /// The entity is resolved first because dynamic attribute types are looked up on the entity
        /// itself.
        /// </summary>
        public AttributeProxy(ApplicationLayerStorage storage, IAttribute attribute, EntityProxy entityProxy)
            : base(storage, attribute)
        {
            OriginAttribute = attribute;
            // A supplied entity proxy is preferred; otherwise the proxy for the original
            // attribute's entity is fetched from storage.
            _entity = entityProxy ?? (OriginAttribute != null ? (EntityProxy)storage.GetProxy(OriginAttribute.Entity) : null);

            Culture = attribute.Culture;
            _attributeType = null;
            // Application attribute types come from StorageAttributes, and Type keeps the raw type
            // string.
            if (StorageAttributes.IsApplicationAttribute(OriginAttribute.Type))
            {
                _attributeType = StorageAttributes.GetApplicationAttributeType(OriginAttribute.Type);
                Type = OriginAttribute.Type;
            }
            else if (StorageAttributes.IsDynamicAttribute(OriginAttribute.Type))
            {
                // Dynamic types are looked up on the entity. A missing key leaves _attributeType
                // null, but Type still gets the raw string.
                var attributeTypes = _entity.GetDynamicAttributeTypes();
                if (attributeTypes.ContainsKey(OriginAttribute.Type))
                    _attributeType = attributeTypes[OriginAttribute.Type];
                Type = OriginAttribute.Type;
            }
            else
            {
                // Other types are looked up in the method's attribute types. Type takes the found
                // type's Name, with OriginAttribute.Type passed to TryGet as the fallback.
                storage.Context.Method.AttributeTypes.TryGetValue(OriginAttribute.Type, out _attributeType);
                Type = _attributeType.TryGet(a => a.Name, OriginAttribute.Type);
            }
        }

        #region IAttribute Members

        public IAttributeType AttributeType
        {
            get { return _attributeType; }
        }

        /// <summary>
        /// Captured from the wrapped attribute at construction. It is used to parse incoming values
        /// in ConvertToStorageValue, while stored values are always parsed with InvariantCulture.
        /// </summary>
        public CultureInfo Culture { get; }

        public AttributeDataType DataType
        {
            // Falls back to Unknown when no attribute type was resolved. Unknown matches no case
            // in either converter, so the value passes through unchanged.
            get { return _attributeType.TryGet(a => a.DataType, AttributeDataType.Unknown); }
        }

        public IEntity Entity
        {
            get { return _entity; }
        }

        public IPrimaryKey EntityKey
        {
            get { return PrimaryKeyProxy.Get(_storage, _entity.PrimaryKey); }
        }

        public IAttribute OriginAttribute { get; }

        /// <summary>
        /// Null when the wrapped attribute does not implement IAttributePlainText.
        /// </summary>
        public string PlainTextValue
        {
            get
            {
                var plainText = OriginAttribute as IAttributePlainText;
                return plainText != null ? plainText.PlainTextValue : null;
            }
        }

        public string Type { get; }

        public object Value
        {
            // Every read converts the stored value again, so the clamping and cleanup below apply
            // to each read. The setter calls SetValue without a changed-entity set or a user.
            get { return ConvertFromStorageValue(); }
            set { TrySet(() => Value, () => SetValue(value)); }
        }

        #endregion

        /// <summary>
        /// A null value returns null before any type handling. Each case then coerces the value to
        /// its data type's storage form, and clamping or truncation happens only when
        /// storage.ForceValidation is set.
        /// </summary>
        public static object ConvertToStorageValue(AttributeDataType dataType, IAttributeType attributeType, CultureInfo culture, ApplicationLayerStorage storage, object value, IUser user = null, IEntity entity = null)
        {
            if (value == null)
                return null;

            switch (dataType)
            {
                case AttributeDataType.Boolean:
                    return StorageUtility.ToBoolean(value);

                case AttributeDataType.Integer:
                    {
                        // Example: LowerLimit 0, UpperLimit 10 and input 15 give Max(0, 15) = 15,
                        // then Min(10, 15) = 10.
                        int intValue = StorageUtility.ToInteger(culture, value);
                        if (storage.ForceValidation)
                        {
                            intValue = Math.Max(attributeType.LowerLimit.ToInt(), intValue);
                            intValue = Math.Min(attributeType.UpperLimit.ToInt(), intValue);
                        }
                        return intValue;
                    }

                case AttributeDataType.Float:
                    {
                        double floatValue = StorageUtility.ToDouble(culture, value);
                        if (storage.ForceValidation)
                        {
                            floatValue = Math.Max(attributeType.LowerLimit, floatValue);
                            floatValue = Math.Min(attributeType.UpperLimit, floatValue);
                            // Rounding comes after clamping and uses Math.Round's default
                            // midpoint-to-even rule. With Precision 2, 3.14159 becomes 3.14 and
                            // 2.125 becomes 2.12.
                            floatValue = Math.Round(floatValue, attributeType.Precision);
                        }
                        return floatValue;
                    }

                case AttributeDataType.Date:
                    {
                        var dateValue = StorageUtility.ToDate(culture, value);

                        // Clamping happens before the Kind check, so a raised value is already
                        // Utc.
                        if (dateValue < MIN_DATE_SQL_SERVER)
                            dateValue = MIN_DATE_SQL_SERVER;

                        // Unspecified and Local values are read as wall-clock time in the user's
                        // time zone. The Kind is reset to Unspecified because ConvertTimeToUtc
                        // throws for a Local value when the source zone is not the machine's local
                        // zone. For example, 10:00 in a UTC+2 zone is stored as 08:00 UTC.
                        switch (dateValue.Kind)
                        {
                            case DateTimeKind.Unspecified:
                            case DateTimeKind.Local:
                                return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dateValue, DateTimeKind.Unspecified), storage.GetTimeZone(user));

                            case DateTimeKind.Utc:
                                return dateValue;
                        }
                        break;
                    }

                case AttributeDataType.Time:
                    {
                        // Same clamping and UTC conversion as Date, after parsing through ToTime.
                        var timeValue = StorageUtility.ToTime(culture, value);

                        if (timeValue < MIN_DATE_SQL_SERVER)
                            timeValue = MIN_DATE_SQL_SERVER;

                        switch (timeValue.Kind)
                        {
                            case DateTimeKind.Unspecified:
                            case DateTimeKind.Local:
                                return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(timeValue, DateTimeKind.Unspecified), storage.GetTimeZone(user));

                            case DateTimeKind.Utc:
                                return timeValue;
                        }
                        break;
                    }

                case AttributeDataType.Timespan:
                    return StorageUtility.ToTimeSpan(value);

                case AttributeDataType.Timestamp:
                    {
                        // Same clamping and UTC conversion as Date, after parsing through
                        // ToTimeStamp.
                        var timestamp = StorageUtility.ToTimeStamp(culture, value);

                        if (timestamp < MIN_DATE_SQL_SERVER)
                            timestamp = MIN_DATE_SQL_SERVER;

                        switch (timestamp.Kind)
                        {
                            case DateTimeKind.Unspecified:
                            case DateTimeKind.Local:
                                return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(timestamp, DateTimeKind.Unspecified), storage.GetTimeZone(user));

                            case DateTimeKind.Utc:
                                return timestamp;
                        }
                        break;
                    }

                case AttributeDataType.MultiLineText:
                case AttributeDataType.Html:
                    {
                        // Invalid characters are removed before truncation, so the length limit
                        // counts only the characters that remain. With MaximumTextLength 5,
                        // "abcdefg" becomes "abcde"; a limit of 0 or less means no truncation.
                        var textValue = StorageUtility.ToText(value);
                        if (!String.IsNullOrEmpty(textValue))
                        {
                            if (InvalidCharRegex.IsMatch(textValue))
                                textValue = InvalidCharRegex.Replace(textValue, String.Empty);

                            if (storage.ForceValidation && attributeType.MaximumTextLength > 0 && textValue.Length > attributeType.MaximumTextLength)
                                textValue = textValue.Substring(0, attributeType.MaximumTextLength);
                        }

                        // The Html steps run in this order: script removal, conversion to XHTML,
                        // then image URL updates, which happen only when an entity is passed.
                        if (dataType == AttributeDataType.Html)
                        {
                            textValue = RemoveScriptFromHtml(textValue);

                            textValue = StorageUtility.ToXhtml(textValue);

                            if (entity != null)
                            {
                                textValue = StorageUtility.UpdateStorageImageUrls(storage.Context, entity, textValue);
                            }
                        }

                        return textValue;
                    }

                case AttributeDataType.SingleLineText:
                    {
                        var textValue = StorageUtility.ToText(value);
                        if (!String.IsNullOrEmpty(textValue))
                        {
                            // Line breaks are removed before invalid characters are stripped and
                            // before truncation, so the limit applies to the final single-line
                            // text.
                            textValue = StorageUtility.RemoveLineBreaks(textValue);

                            if (InvalidCharRegex.IsMatch(textValue))
                                textValue = InvalidCharRegex.Replace(textValue, String.Empty);

                            if (storage.ForceValidation && attributeType.MaximumTextLength > 0 && textValue.Length > attributeType.MaximumTextLength)
                                textValue = textValue.Substring(0, attributeType.MaximumTextLength);
                        }
                        return textValue;
                    }

                case AttributeDataType.SelectionValue:
                    {
                        if (value == null)
                            return null;
                        return value.ToString();
                    }

                case AttributeDataType.MultiSelectionValue:
                    {
                        // A string is not an IEnumerable<string>, so it falls through to JSON
                        // parsing. ["a","b"] becomes two entries, and red, which is not JSON,
                        // becomes a one-element array. Selectable values map to their Name through
                        // a deferred Select.
                        var sa = value as IEnumerable<string>;
                        if (sa != null) return sa;

                        var sv = value as IEnumerable<ISelectableValue>;
                        if (sv != null) return sv.Select(v => v.Name);

                        var text = value as string;
                        if (text != null)
                        {
                            if (!SerializationUtility.TryFromJson<string[]>(text, out var sat))
                                return text.YieldThis().ToArray();
                            return sat;
                        }

                        return value;
                    }

                case AttributeDataType.CombinedValue:
                    {
                        return StorageUtility.ToCombinedValue(culture, value);
                    }

                case AttributeDataType.PhoneNumber:
                case AttributeDataType.FaxNumber:
                    {
                        // Interpolation turns the value into text, so whitespace-only input is
                        // stored as null instead of being parsed.
                        var phoneTextValue = $"{value}";
                        if (String.IsNullOrWhiteSpace(phoneTextValue))
                            return null;

                        try
                        {
                            // The storage region is the default region, so numbers written without
                            // a country code are read as numbers of that region. They are then
                            // stored in international format.
                            var phoneNumber = global::libphonenumber.PhoneNumberUtil.Instance
                                .Parse(value?.ToString(), storage.Region.TwoLetterISORegionName);
                            return phoneNumber.Format(global::libphonenumber.PhoneNumberUtil.PhoneNumberFormat.INTERNATIONAL);
                        }
                        catch (global::libphonenumber.NumberParseException npe)
                        {
                            // The parse exception is logged, and the caller receives an
                            // ArgumentException carrying only the message key.
                            LoggingUtility.LogException(npe);
                            throw new ArgumentException("WrongPhoneNumberFormat");
                        }
                    }

                case AttributeDataType.SkypeName:
                    {
                        // Only the first regex match is kept and surrounding text is dropped; when
                        // nothing matches, null is stored.
                        var match = SkypeName.Match(value?.ToString());
                        return !match.Success ? null : match.Value;
                    }

                case AttributeDataType.LinksValue:
                    {
                        return StorageUtility.ToLinksValue(value);
                    }

                default:
                    // Unlisted data types, Unknown among them, are returned as they are.
                    return value;
            }

            if (attributeType is ApplicationAttributeType applicationAttributeType)
                return applicationAttributeType.FromAllowedValues(value) ?? value;

            return value;
        }

        /// <summary>
        /// Removal repeats until nothing matches, because deleting one match can join the
        /// surrounding text into a new match. Each pass shortens the string, so the recursion ends.
        /// </summary>
        private static string RemoveScriptFromHtml(string textValue)
        {
            if (!RemoveScriptFromHtmlRegex.IsMatch(textValue))
                return textValue;

            textValue = RemoveScriptFromHtmlRegex.Replace(textValue, String.Empty);
            return RemoveScriptFromHtml(textValue);
        }

        /// <summary>
        /// The value is converted, the write is skipped if nothing changed, the storage hook runs,
        /// and the new value is assigned. Dependent attributes are then regenerated and the
        /// transaction is committed. changedEntities, if given, receives every entity the storage
        /// hook reports as changed.
        /// </summary>
        public void SetValue(object value, HashSet<IEntity> changedEntities = null, IUser user = null)
        {
            // Captured before conversion so that Reset is later called on the caller's own object,
            // not on the converted value.
            IObjectChanged changed = value as IObjectChanged;
            var newValue = ConvertToStorageValue(value, user);

            // Null to null is a no-op, so no transaction is opened and no hook runs.
            if (OriginAttribute.Value == null && newValue == null)
                return;

            // Equal values are skipped unless the caller's object reports IsChanged, which lets
            // mutated objects still be written.
            if (OriginAttribute.Value?.Equals(newValue) == true && (changed == null || !changed.IsChanged()))
                return;

            // Commit is called only after every step below has run.
            using (var tran = new TransactionScope(Storage))
            {
                var changedEntitiesForCall = new HashSet<IEntity>();
                // The storage hook may replace the value and can add other affected entities to
                // the per-call set.
                newValue = _storage.OnAttributeChange(Entity, OriginAttribute, newValue, changedEntitiesForCall);

                //Ensure we don't assign an empty string (prefer null)
                if (AttributeUtility.IsEmpty(DataType, newValue))
                    newValue = null;

                // Assigned after the empty check, so an empty result is stored as null.
                OriginAttribute.Value = newValue;

                if (DataType == AttributeDataType.Html)
                {
                    // When the wrapped attribute supports it, its plain-text companion is rebuilt
                    // from the stored HTML, so PlainTextValue follows the new value.
                    if (newValue is string htmlValue && OriginAttribute is IAttributePlainTextUpdater attr)
                    {
                        attr.UpdatePlainText(HtmlUtility.HtmlToPlainText(htmlValue));
                    }
                }

                // Types starting with "application/" skip attribute regeneration. For other types,
                // the entity and each entity reported by the hook are regenerated with the same
                // user.
                if (!OriginAttribute.Type.StartsWith("application/", StringComparison.Ordinal))
                {
                    var user2 = user ?? Storage.CurrentUserEntity;
                    // The explicit user wins, then the current user entity; the current user name
                    // is used only when neither gives a name.
                    var userName = user2?.Name ?? Storage.CurrentUserName;
                    _storage.CreateAttributes(Entity, currentUserName: userName, currentUser: user2);

                    foreach (var ce in changedEntitiesForCall)
                        _storage.CreateAttributes(ce, currentUserName: userName, currentUser: user2);
                }

                // Merged only on this path, just before Commit.
                changedEntities?.UnionWith(changedEntitiesForCall);
                tran.Commit();

                // Reset follows Commit, so the object's change flag is cleared only after the
                // write went through.
                if (changed != null)
                {
                    changed.Reset();
                }
            }
        }

        /// <summary>
        /// Stored values are parsed with InvariantCulture, and date-like values are shown in the
        /// storage's time zone, not the per-user zone used when writing.
        /// </summary>
        private object ConvertFromStorageValue()
        {
            var value = OriginAttribute?.Value;

            if (value == null)
                return null;

            switch (DataType)
            {
                case AttributeDataType.Boolean:
                    {
                        return StorageUtility.ToBoolean(value);
                    }

                case AttributeDataType.Integer:
                    {
                        int intValue = StorageUtility.ToInteger(culture: CultureInfo.InvariantCulture, value: value);
                        if (Storage.ForceValidation)
                        {
                            intValue = Math.Max(_attributeType.LowerLimit.ToInt(), intValue);
                            intValue = Math.Min(_attributeType.UpperLimit.ToInt(), intValue);
                        }
                        return intValue;
                    }

                case AttributeDataType.Float:
                    {
                        double floatValue = StorageUtility.ToDouble(culture: CultureInfo.InvariantCulture, value: value);
                        if (Storage.ForceValidation)
                        {
                            floatValue = Math.Max(_attributeType.LowerLimit, floatValue);
                            floatValue = Math.Min(_attributeType.UpperLimit, floatValue);
                            floatValue = Math.Round(floatValue, _attributeType.Precision);
                        }
                        return floatValue;
                    }

                case AttributeDataType.Date:
                    {
                        // Converted before the time of day is dropped. For example, 23:30 UTC
                        // shown in a UTC+2 zone becomes 01:30, so Date gives the following day.
                        var dateValue = TimeZoneInfo.ConvertTime(StorageUtility.ToDate(culture: CultureInfo.InvariantCulture, value: value), _storage.TimeZone);
                        return dateValue.Date;
                    }

                case AttributeDataType.Time:
                    {
                        return TimeZoneInfo.ConvertTime(StorageUtility.ToTime(culture: CultureInfo.InvariantCulture, value: value), _storage.TimeZone);
                    }

                case AttributeDataType.Timespan:
                    {
                        return StorageUtility.ToTimeSpan(value);
                    }

                case AttributeDataType.Timestamp:
                    {
                        return TimeZoneInfo.ConvertTime(StorageUtility.ToTimeStamp(culture: CultureInfo.InvariantCulture, value: value), _storage.TimeZone);
                    }

                case AttributeDataType.MultiLineText:
                case AttributeDataType.Html:
                    {
                        var textValue = StorageUtility.ToText(value);
                        if (!String.IsNullOrEmpty(textValue))
                        {
                            if (InvalidCharRegex.IsMatch(textValue))
                                textValue = InvalidCharRegex.Replace(textValue, String.Empty);

                            // Html is also cleaned of InvalidHtmlRegex matches on read, a step the
                            // write path does not perform.
                            if (DataType == AttributeDataType.Html
                                && InvalidHtmlRegex.IsMatch(textValue))
                                textValue = InvalidHtmlRegex.Replace(textValue, String.Empty);

                            if (Storage.ForceValidation && _attributeType.MaximumTextLength > 0 && textValue.Length > _attributeType.MaximumTextLength)
                                textValue = textValue.Substring(0, _attributeType.MaximumTextLength);
                        }
                        return textValue;
                    }

                case AttributeDataType.SingleLineText:
                    {
                        var textValue = StorageUtility.ToText(value);
                        if (!String.IsNullOrEmpty(textValue))
                        {
                            textValue = StorageUtility.RemoveLineBreaks(textValue);

                            if (InvalidCharRegex.IsMatch(textValue))
                                textValue = InvalidCharRegex.Replace(textValue, String.Empty);

                            if (Storage.ForceValidation && _attributeType.MaximumTextLength > 0 && textValue.Length > _attributeType.MaximumTextLength)
                                textValue = textValue.Substring(0, _attributeType.MaximumTextLength);
                        }
                        return textValue;
                    }

                case AttributeDataType.SelectionValue:
                    {
                        if (value == null)
                            return null;
                        return value.ToString();
                    }

                case AttributeDataType.MultiSelectionValue:
                    {
                        // Same handling as the write path: string sequences pass through,
                        // selectable values map to Name, and a non-JSON string becomes a
                        // one-element array.
                        if (value is IEnumerable<string> se) return se;

                        if (value is IEnumerable<ISelectableValue> si)
                            return si.Select(v => v.Name);

                        if (value is string text)
                        {
                            var js = SerializationUtility.TryFromJson<string[]>(text, out var values);
                            if (!js) return new[] { text };
                            return values;
                        }
                        return value;
                    }

                case AttributeDataType.CombinedValue:
                    {
                        return StorageUtility.ToCombinedValue(culture: CultureInfo.InvariantCulture, value: value);
                    }

                case AttributeDataType.LinksValue:
                    {
                        // A LinksValue stored as a string is deserialized from XML; any other
                        // stored form is returned as it is.
                        if (value is string s)
                        {
                            return SerializationUtility.FromXml<LinksValue>(s);
                        }
                        return value;
                    }

                default:
                    return value;
            }
        }

        private object ConvertToStorageValue(object value, IUser user = null)
        {
            // Fills in this attribute's resolved type, culture, storage and entity for the static
            // converter, so Html image URLs are updated for this entity.
            return ConvertToStorageValue(DataType, _attributeType, Culture, _storage, value, user, Entity);
        }
    }
}
