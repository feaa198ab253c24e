/*
 * Resolves localized text for objects that carry a TextKey, and builds component-model attributes,
 * API names and name-keyed dictionaries from it. Nearly every path ends in the
 * GetLocalizedDisplayName overload that takes a default-value provider. For the standard variant,
 * that overload first prefers a name the object supplies itself. Otherwise it appends the variant
 * name to the TextKey and looks the key up in the strings of the storage's context for one
 * culture. The ApplicationLayerStorage overload chains three such lookups: the requested culture,
 * then the context's default data culture, then FALLBACK_CULTURE. When nothing matches, most
 * variants yield the key itself, while ApiName yields null.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor
{
    public static class FrameworkServicesLocalizationUtility
    {
        /// <summary>
        /// The last culture tried by the ApplicationLayerStorage overload, created once from its
        /// culture identifier and shared by every call.
        /// </summary>
        public readonly static System.Globalization.CultureInfo FALLBACK_CULTURE = System.Globalization.CultureInfo.GetCultureInfo(1033);

        /// <summary>
        /// Wraps a raw key string so it can use these extensions; the wrapper carries only a
        /// TextKey, so its text always comes from a storage lookup.
        /// </summary>
        public static ILocalizedDisplayName AsLocalizable(this string loc)
        {
            return new LocalizableWrapper(loc);
        }

        public static CategoryAttribute CreateCategoryAttribute(this ILocalizedDisplayName loc, IStorage storage, System.Globalization.CultureInfo culture = null, CultureVariant variant = CultureVariant.Standard)
        {
            string localizedName = loc.GetLocalizedDisplayName(storage, culture, variant);

            return new CategoryAttribute(localizedName);
        }

        public static DescriptionAttribute CreateDescriptionAttribute(this ILocalizedDisplayName loc, IStorage storage, System.Globalization.CultureInfo culture = null)
        {
            string description = loc.GetLocalizedDisplayName(storage, culture, CultureVariant.Description);
            // A result ending in ".Description" is taken as the unresolved key (TextKey "Order"
            // gives the key "Order.Description"), so the standard name is shown instead of the
            // key.
            if (description.EndsWith(".Description"))
            {
                description = loc.GetLocalizedDisplayName(storage, culture, CultureVariant.Standard);
            }

            return new DescriptionAttribute(description);
        }

        public static DisplayNameAttribute CreateDisplayNameAttribute(this ILocalizedDisplayName loc, IStorage storage, System.Globalization.CultureInfo culture = null, CultureVariant variant = CultureVariant.Standard)
        {
            string displayName = loc.GetLocalizedDisplayName(storage, culture, variant);

            return new DisplayNameAttribute(displayName);
        }

        public static string GetApiName(this ILocalizedDisplayName localizedDisplayName, IStorage storage)
        {
            // API names are always looked up in the invariant culture under TextKey plus
            // ".ApiName", and are null, not the key, when no string gives one.
            return localizedDisplayName.GetLocalizedDisplayName(storage, System.Globalization.CultureInfo.InvariantCulture, CultureVariant.ApiName);
        }

        public static ReadOnlyDictionary<string, T> GetDictionaryByCultureVariant<T>(this IEnumerable<T> source, IStorage storage, System.Globalization.CultureInfo culture = null, CultureVariant variant = CultureVariant.ApiName) where T : ILocalizedDisplayName
        {
            // Uses each item itself as the dictionary value.
            return source.GetDictionaryByCultureVariant(storage, x => x, culture, variant);
        }

        public static ReadOnlyDictionary<string, Tout> GetDictionaryByCultureVariant<Tout, Tin>(this IEnumerable<Tin> source, IStorage storage, Func<Tin, Tout> valueSelector, System.Globalization.CultureInfo culture = null, CultureVariant variant = CultureVariant.ApiName)
            where Tout : ILocalizedDisplayName
            where Tin : ILocalizedDisplayName
        {
            // Without storage an empty dictionary is returned rather than an exception, unlike the
            // single-item lookups, which throw on null storage.
            if (storage == null)
            {
                return new ReadOnlyDictionary<string, Tout>(new Dictionary<string, Tout>());
            }

            if (valueSelector == null)
            {
                throw new ParameterException(nameof(valueSelector), nameof(GetDictionaryByCultureVariant));
            }

            // Unlike the single-item lookups, a missing culture means the invariant culture here,
            // not the data culture, which matches how API names are resolved.
            culture = culture ?? System.Globalization.CultureInfo.InvariantCulture;

            // Items whose selected value or name is default are dropped (an API name no strings
            // give is null). For duplicate names, "Name" and "name" alike, only the first item is
            // kept, so ToDictionary, whose keys compare case-insensitively, cannot throw.
            return source
                .CheckNull()
                .ExcludeNullValues()
                .Select(x => new { ApiName = GetLocalizedDisplayName(x, storage, culture, variant), X = valueSelector(x) })
                .Where(x => !x.X.IsDefault() && !x.ApiName.IsDefault())
                .DistinctBy(x => x.ApiName.ToUpperInvariant())
                .ToDictionary(x => x.ApiName, x => x.X, StringComparer.OrdinalIgnoreCase)
                .AsReadOnly();
        }

        /// <summary>
        /// Builds the lookup key: the TextKey alone for Standard, otherwise the TextKey, a dot and
        /// the enum member name. For example, TextKey "Order" with ShortKey gives "Order.ShortKey".
        /// A null loc or a blank TextKey throws.
        /// </summary>
        public static string GetLocalizableKey(this ILocalizedDisplayName loc, CultureVariant variant = CultureVariant.Standard)
        {
            if (loc == null)
            {
                throw new ParameterException(nameof(loc), nameof(GetLocalizableKey));
            }

            if (string.IsNullOrWhiteSpace(loc.TextKey))
            {
                throw new ParameterException("TextKey", nameof(GetLocalizableKey));
            }

            if (variant != CultureVariant.Standard)
            {
                return $"{loc.TextKey}.{Enum.GetName(typeof(CultureVariant), variant)}";
            }

            return loc.TextKey;
        }

        public static string GetLocalizedAccessKey(this ILocalizedDisplayName loc, IStorage storage, System.Globalization.CultureInfo culture = null)
        {
            // Passes an empty default to the lookup, where the key would otherwise be used.
            return loc.GetLocalizedDisplayName(storage, culture, CultureVariant.AccessKey, string.Empty);
        }

        public static string GetLocalizedAction(this ILocalizedDisplayName loc, IStorage storage, System.Globalization.CultureInfo culture = null)
        {
            return loc.GetLocalizedDisplayName(storage, culture, CultureVariant.Action);
        }

        public static string GetLocalizedDescription(this ILocalizedDisplayName loc, IStorage storage, System.Globalization.CultureInfo culture = null)
        {
            // Text that an IDescription object gives for the culture wins when not blank. The
            // culture is resolved here first, so a fallback storage lookup uses that same culture.
            if (loc is IDescription descriptable)
            {
                if (culture == null)
                {
                    culture = ExternalServices.GetDataCulture();
                }
                string description = descriptable.GetDescription(culture);
                if (!string.IsNullOrWhiteSpace(description))
                {
                    return description;
                }
            }

            return loc.GetLocalizedDisplayName(storage, culture, CultureVariant.Description, string.Empty);
        }

        public static string GetLocalizedDisplayName(this ILocalizedDisplayName loc, IStorage storage, System.Globalization.CultureInfo culture = null, CultureVariant variant = CultureVariant.Standard, string defaultValue = null)
        {
            return loc.GetLocalizedDisplayName(storage, () => defaultValue, culture, variant);
        }

        /// <summary>
        /// For any culture but the invariant one, each lookup's default provider is the next
        /// lookup: the requested culture, then storage.Context.DefaultDataCulture, then
        /// FALLBACK_CULTURE, then defaultValue. The provider is invoked before Localize runs, so
        /// the later cultures are looked up too whenever the context yields strings.
        /// </summary>
        public static string GetLocalizedDisplayName(this ILocalizedDisplayName loc, ApplicationLayerStorage storage, System.Globalization.CultureInfo culture = null, CultureVariant variant = CultureVariant.Standard, string defaultValue = null)
        {
            // CultureInfo defines no == operator, so this matches only the InvariantCulture
            // instance itself. Invariant lookups, such as API names, skip the fallback cultures.
            if (culture == System.Globalization.CultureInfo.InvariantCulture)
            {
                return GetLocalizedDisplayName(loc, (IStorage)storage, () => defaultValue, culture, variant);
            }

            return loc.GetLocalizedDisplayName(storage, 
                                               () => loc.GetLocalizedDisplayName(storage, 
                                                                                 () => loc.GetLocalizedDisplayName(storage, () => defaultValue, FALLBACK_CULTURE, variant), 
                                                                                 storage.Context.DefaultDataCulture, variant), 
                                               culture, variant);
        }

        /// <summary>
        /// The core lookup. An IDisplayName's own name is used only for the Standard variant and
        /// only when not blank. It is checked before storage, so it works even without a storage.
        /// </summary>
        public static string GetLocalizedDisplayName(this ILocalizedDisplayName loc, IStorage storage, Func<string> defaultValueProvider, System.Globalization.CultureInfo culture = null, CultureVariant variant = CultureVariant.Standard)
        {
            if (loc == null)
            {
                throw new ParameterException(nameof(loc), nameof(GetLocalizedDisplayName));
            }

            if (culture == null)
            {
                culture = ExternalServices.GetDataCulture();
            }

            if (variant == CultureVariant.Standard)
            {
                if (loc is IDisplayName displayable)
                {
                    string displayName = displayable.GetDisplayName(culture);
                    if (!string.IsNullOrWhiteSpace(displayName))
                    {
                        return displayName;
                    }
                }
            }

            if (storage == null)
            // when no active storage is available
            {
                throw new ParameterException(nameof(storage), nameof(GetLocalizedDisplayName));
            }

            if (string.IsNullOrWhiteSpace(loc.TextKey))
            {
                // when no key is present, we can't provide a string
                return string.Empty;
            }

            // The TextKey is non-blank at this point, so GetLocalizableKey cannot throw.
            string key = loc.GetLocalizableKey(variant);

            // If the context yields no strings, the whole expression is null. Otherwise Localize
            // gets the provider's value as its default, or else the key, except for ApiName, which
            // gets null.
            string localized = storage
                // get current strings
                .GetFromApplicationLayerStorage(als => als.Context.GetStrings(culture))
                // localize
                ?.Localize(key, defaultValueProvider?.Invoke() ?? (variant == CultureVariant.ApiName ? null : key));
            // A null result falls back to the key, so callers always have something to show.
            // ApiName stays null so that GetDictionaryByCultureVariant and TryGetApiName can
            // recognise a missing name.
            if (localized == null)
            {
                if (variant != CultureVariant.ApiName)
                {
                    return key;
                }
                else
                {
                    return null;
                }
            }

            return localized;
        }

        /// <summary>
        /// Names a culture in the language of the data culture, under "Culture." plus the
        /// two-letter ISO language name (for example "Culture.de" for a German culture). The
        /// culture's English name is the default.
        /// </summary>
        public static string GetLocalizedDisplayName(this System.Globalization.CultureInfo loc, IContext context, Func<string> defaultValueProvider = null, System.Globalization.CultureInfo culture = null)
        {
            if (loc == null)
            {
                throw new ParameterException(nameof(loc), nameof(GetLocalizedDisplayName));
            }

            if (culture == null)
            {
                culture = ExternalServices.GetDataCulture();
            }

            Strings strings = context.GetStrings(culture);

            string key = $"Culture.{loc.TwoLetterISOLanguageName}";
            string localized = strings
                // localize
                .Localize(key, defaultValueProvider?.Invoke() ?? loc.EnglishName);

            return localized;
        }

        public static string GetLocalizedShortKey(this ILocalizedDisplayName loc, IStorage storage, System.Globalization.CultureInfo culture = null)
        {
            // The standard name is computed first; CommonUtility.ExtractCapitals applied to it is
            // the default used when no ShortKey string exists.
            string name = loc.GetLocalizedDisplayName(storage, culture, CultureVariant.Standard);
            return loc.GetLocalizedDisplayName(storage, culture, CultureVariant.ShortKey, CommonUtility.ExtractCapitals(name));
        }

        public static string GetLocalizedToolTip(this ILocalizedDisplayName loc, IStorage storage, System.Globalization.CultureInfo culture = null)
        {
            // As with descriptions, an IToolTip's own non-blank text for the culture wins over the
            // storage lookup.
            if (loc is IToolTip tool)
            {
                if (culture == null)
                {
                    culture = ExternalServices.GetDataCulture();
                }
                string toolTip = tool.GetToolTip(culture);
                if (!string.IsNullOrWhiteSpace(toolTip))
                {
                    return toolTip;
                }
            }

            // The default is empty instead of the key.
            return loc.GetLocalizedDisplayName(storage, () => string.Empty, culture, CultureVariant.ToolTip);
        }

        public static bool TryGetApiName(this ILocalizedDisplayName localizedDisplayName, IStorage storage, out string apiName)
        {
            apiName = localizedDisplayName.GetApiName(storage);
            // False when no API name is found, since that lookup then gives null, and also when
            // the name is blank.
            return !String.IsNullOrWhiteSpace(apiName);
        }

        /// <summary>
        /// A minimal carrier for a key string, made by AsLocalizable; the key is stored as given,
        /// including null.
        /// </summary>
        private class LocalizableWrapper : ILocalizedDisplayName
        {
            public LocalizableWrapper(string textKey)
            {
                this.TextKey = textKey;
            }

            public string TextKey { get; }
        }
    }
}
