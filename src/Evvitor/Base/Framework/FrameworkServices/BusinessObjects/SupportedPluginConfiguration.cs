namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Utilities;

    using ElementTypeBase = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ElementType;

    /// <summary>
    /// Simple implementation to get the supported plugin configuration for a plugin in the current context.
    /// </summary>
    public class SupportedPluginConfiguration : ILocalizedDisplayName
    {
        private readonly Dictionary<string, object> _allowedElementTypes;
        private readonly Dictionary<string, TypedSettingCollection> _typedSettingCollections;
        private readonly LocalizedStrings _localizedDisplayNames;


        /// <summary>
        /// Constructor to create a new instance of type <see cref="SupportedPluginConfiguration"/>
        /// </summary>
        /// <param name="pluginName">plugin name</param>
        /// <param name="imexDateUpdate">whether date updates during IMEX are enabled</param>
        /// <param name="iconHint">icon hint</param>
        /// <param name="allowedElementTypes">allowed element type names</param>
        /// <param name="viewDisposition">view disposition</param>
        internal SupportedPluginConfiguration(string pluginName, bool imexDateUpdate, string iconHint, List<string> allowedElementTypes, string viewDisposition = null)
        {
            this._localizedDisplayNames = new LocalizedStrings();
            this._typedSettingCollections = new Dictionary<string, TypedSettingCollection>();
            this._allowedElementTypes = new Dictionary<string, object>();

            // A null list is treated like an empty one, and an empty set means every element type
            // is allowed. Duplicate names collapse into one entry.
            allowedElementTypes?.ForEach(s =>
            {
                this._allowedElementTypes[s] = s;
            });

            this.PluginName = pluginName;
            this.ImexDateUpdate = imexDateUpdate;
            this.IconHint = iconHint;
            this.ViewDisposition = viewDisposition;
        }

        /// <summary>
        /// Gets the icon hint
        /// </summary>
        public string IconHint { get; private set; }

        /// <summary>
        /// Gets whether date updates during IMEX are enabled
        /// </summary>
        public bool ImexDateUpdate { get; private set; }

        /// <summary>
        /// Gets the plugin name
        /// </summary>
        public string PluginName { get; private set; }

        /// <summary>
        /// Gets the text key
        /// </summary>
        public string TextKey => null;

        /// <summary>
        /// Gets the typed plugin settings
        /// </summary>
        public Dictionary<string, TypedSettingCollection> TypedSettingCollections => new Dictionary<string, TypedSettingCollection>(this._typedSettingCollections);

        /// <summary>
        /// Gets the view disposition
        /// </summary>
        public string ViewDisposition { get; private set; }

        #region // Public Methods

        /// <summary>
        /// Gets the display name of the plugin for the given culture
        /// </summary>
        /// <param name="culture">culture</param>
        /// <returns>display name</returns>
        public string GetLocalizedDisplayName(CultureInfo culture)
        {
            // What this returns for a culture with no added name depends on LocalizedStrings.
            return this._localizedDisplayNames.GetLocalizedString(culture);
        }

        /// <summary>
        /// Determines whether the given element type is allowed for usage
        /// </summary>
        /// <param name="elementType">element type</param>
        /// <returns>True if is allowed, false otherwise</returns>
        public bool IsAllowedElementType(ElementTypeBase elementType)
        {
            if (elementType == null)
            {
                // A null element type throws instead of being treated as not allowed.
                throw new ArgumentNullException();
            }

            // If no allowed types given, then all supported element types are allowed
            // Otherwise check only the given element types
            return this._allowedElementTypes.Count == 0 ? true : this._allowedElementTypes.ContainsKey(elementType.Name);
        }

        #endregion

        #region // Internal Methods

        /// <summary>
        /// Adds a new localized display name
        /// </summary>
        /// <param name="culture">culture</param>
        /// <param name="displayName">display name</param>
        internal void AddLocalizedDisplayName(System.Globalization.CultureInfo culture, string displayName)
        {
            if (culture == null)
            {
                throw new ArgumentNullException("culture");
            }

            // Adding a second name for the same culture overwrites the first one.
            this._localizedDisplayNames[culture] = displayName;
        }

        /// <summary>
        /// Adds a new typed plugin setting
        /// </summary>
        /// <param name="elementTypeName">element type name</param>
        /// <param name="settingName">setting name</param>
        /// <param name="settingCulture">setting culture</param>
        /// <param name="settingValue">setting value</param>
        internal void AddTypedPluginSetting(
            string elementTypeName,
            string settingName,
            CultureInfo settingCulture,
            string settingValue)
        {
            if (string.IsNullOrEmpty(elementTypeName))
            {
                throw new ArgumentNullException("elementTypeName");
            }

            // A missing collection or a null entry is replaced by a new collection for the element
            // type.
            if (!this._typedSettingCollections.TryGetValue(elementTypeName, out TypedSettingCollection typedSettingCollection) || typedSettingCollection == null)
            {
                typedSettingCollection = this._typedSettingCollections[elementTypeName] = new TypedSettingCollection(elementTypeName);
            }

            typedSettingCollection.AddSetting(settingName, settingCulture, settingValue);
        }

        #endregion

        /// <summary>
        /// Represents a collection of settings for a given element type
        /// </summary>
        public class TypedSettingCollection
        {
            private Dictionary<string, LocalizedStrings> _settings;

            /// <summary>
            /// Constructor to create a new instance of type <see cref="TypedSettingCollection"/>
            /// </summary>
            /// <param name="elementTypeName">element type name</param>
            internal TypedSettingCollection(string elementTypeName)
            {
                this._settings = new Dictionary<string, LocalizedStrings>();
                this.ElementTypeName = elementTypeName;
            }

            /// <summary>
            /// Gets the element type name
            /// </summary>
            public string ElementTypeName { get; private set; }

            /// <summary>
            /// Returns every setting resolved for one culture; a null culture means the invariant
            /// culture. The returned dictionary is a new copy each time.
            /// </summary>
            public Dictionary<string, string> GetSettings(CultureInfo culture)
            {
                Dictionary<string, string> localizedSettings = new Dictionary<string, string>();

                foreach (KeyValuePair<string, LocalizedStrings> pair in this._settings)
                {
                    localizedSettings[pair.Key] = pair.Value.GetLocalizedString(culture ?? CultureInfo.InvariantCulture);
                }

                return new Dictionary<string, string>(localizedSettings);
            }

            /// <summary>
            /// Adds a new setting
            /// </summary>
            /// <param name="settingName">setting name</param>
            /// <param name="settingCulture">setting culture</param>
            /// <param name="settingValue">setting value</param>
            internal void AddSetting(string settingName, CultureInfo settingCulture, string settingValue)
            {
                if (string.IsNullOrEmpty(settingName))
                {
                    throw new ArgumentNullException("settingName");
                }

                if (!this._settings.ContainsKey(settingName))
                {
                    this._settings[settingName] = new LocalizedStrings();
                }

                // A null setting culture stores the value under the invariant culture, and a
                // repeated culture overwrites the earlier value.
                this._settings[settingName][settingCulture ?? CultureInfo.InvariantCulture] = settingValue;
            }
        }
    }
}
