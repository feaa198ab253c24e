using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// An attribute which is defined in this <see cref="IMethod"/>.
    /// It can be used as filter in many places in the ui.
    /// </summary>
    public class Attribute : SimpleGroupItem, IPersonalizable, IEditorCanBeAlwaysEditable, IEditorCanBeDisabled
    {
        /// <summary>
        /// True: the attribute does not support localization.
        /// </summary>
        [XmlAttribute, DefaultValue(false)]
        public bool AsPlainText { get; set; }

        ///<inheritdoc/>
        public override string DefaultTextKey => $"AttributeType.{Key}";

        /// <summary>
        /// True: if the <see cref="Caption"/> contains the resolved <see cref="Configuration.Attribute"/> value.
        /// False: if the <see cref="PlaceholderList"/> contains the <see cref="Configuration.Attribute"/> and it's <see cref="MaxLength"/> is bigger than 100.
        /// </summary>
        [XmlAttribute, DefaultValue(false)]
        public bool ForceRefresh { get; set; }

        /// <summary>
        /// True: the editor is always displayed in the view even if it's empty (no need to enable editing mode).
        /// False otherwise.
        /// </summary>
        [XmlAttribute, DefaultValue(false)]
        public bool IsAlwaysEditable { get; set; }

        /// <summary>
        /// True: always display
        /// False: hide if it is empty and / or with <see cref="Views.Parameters"/>
        /// </summary>
        [XmlAttribute, DefaultValue(false)]
        public bool IsAlwaysVisible { get; set; }

        ///<inheritdoc/>
        [XmlAttribute, DefaultValue(false)]
        public bool IsEditorDisabled { get; set; }

        ///<inheritdoc/>
        [XmlAttribute, DefaultValue(false)]
        public bool IsGlobal { get; set; }

        /// <summary>
        /// The max length. Longer values will be trimmed when displaying in views without a <see cref="Grouping"/>.
        /// </summary>
        [XmlAttribute, DefaultValue(int.MaxValue)]
        public int MaxLength { get; set; } = int.MaxValue;

        ///<inheritdoc/>
        [XmlAttribute("PersonalizationKey")]
        public string PersonalizationKey { get; set; }

        /// <summary>
        /// The filter operator between the user value an the current entity value.
        /// </summary>
        [XmlAttribute("PersonalizationOperator"), DefaultValue(ViewAttributeFilter.ViewAttributeFilterOperator.Equals)]
        public ViewAttributeFilter.ViewAttributeFilterOperator PersonalizationOperator { get; set; }

        ///<inheritdoc/>
        [XmlAttribute, DefaultValue(Rules.RefreshModes.Default)]
        public Rules.RefreshModes RefreshMode { get; set; }

        /// <summary>
        /// Returns a text like &quot;{ATTRIBUTENAME} ({ATTRIBUTEVALUE})&quot;
        /// </summary>
        /// <param name="token">The current token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="externalCulture">The culture which should be used to retrieve the attribute value.</param>
        /// <returns>The filter text.</returns>
        public string GetFilterStateText(Rules.ContextToken token, ProxyBase proxy, CultureInfo externalCulture = null)
        {
            // Keys not defined in the method give no filter text.
            if (!MethodHelper.TryGetAttributeType(token.Context.Method, Key, out IAttributeType attributeType))
                return null;

            // The display value is read untrimmed with int.MaxValue, unlike GetTitle, which
            // applies MaxLength.
            string value = StorageUtility.GetAttributeValueForDisplay(proxy.PrimaryEntity, Key, externalCulture, 
                null, true, int.MaxValue);

            // Blank values give null so no empty "Name ()" text is shown.
            return !string.IsNullOrWhiteSpace(value) ?
                $"{this.GetLocalizedDisplayName(token.Context.Storage, externalCulture)} ({value})" :
                null;
        }

        ///<inheritdoc/>
        public override string GetTitle(ProxyBase proxy)
        {
            // LabelValue prefixes the localized name; other formats return only the value, which
            // may be null or blank.
            if (Format == DisplayFormat.TitleValue)
            {
                var value = StorageUtility.GetAttributeValueForDisplay(proxy.PrimaryEntity, Key, null, null, AsPlainText, MaxLength);
                return !string.IsNullOrWhiteSpace(value) ? $"{this.GetLocalizedDisplayName(proxy.Storage)}: {value}" : null;
            }
            else
            {
                return StorageUtility.GetAttributeValueForDisplay(proxy.PrimaryEntity, Key, null, null, AsPlainText, MaxLength);
            }
        }

        string IPersonalizable.AttributeType => Key;

        /// <summary>
        /// Both a personalization key and an attribute key are needed before any filter is built.
        /// </summary>
        bool IPersonalizable.IsPersonizable => !string.IsNullOrWhiteSpace(PersonalizationKey) && !string.IsNullOrWhiteSpace(Key);

        string IPersonalizable.PersonalizationKey => PersonalizationKey;

        ViewFilter IPersonalizable.GetViewFilter(Rules.ContextToken contextToken, IDictionary<string, IPersonalizable> userPersonizableProperties)
        {
            IPersonalizable current = this;
            // Any missing piece gives null, meaning no personalization filter is applied: no
            // token, no user values, no matching Attribute entry, the attribute not possible for
            // the user, or the type not in the method.
            if (contextToken == null || userPersonizableProperties.IsEmpty() || !current.IsPersonizable ||
                !userPersonizableProperties.TryGetValue(current.PersonalizationKey, out IPersonalizable userValue) ||
                !(userValue is Attribute) ||
                !StorageUtility.IsAttributePossible(contextToken.User, userValue.AttributeType, ExternalServices.GetDataCulture(), out CultureInfo culture) ||
                !MethodHelper.TryGetAttributeType(contextToken.Context.Method, userValue.AttributeType, out IAttributeType attributeType))
            {
                return null;
            }
            // The user's value is read from the user entity in the culture found by
            // IsAttributePossible.
            object value = StorageUtility.GetAttributeValue(contextToken.User, userValue.AttributeType, culture);
            if (value == null)
                return null;
            // The filter uses this attribute's key with the user's value and the configured
            // operator.
            ViewFilter userFilter = new ViewAttributeFilter(current.AttributeType, value, PersonalizationOperator);
            ViewFilter emptyFilter = new ViewAttributeFilter(current.AttributeType, null, ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace);
            // Entities with an empty value also pass, so unset items are not hidden by
            // personalization.
            return Or.Combine(userFilter, emptyFilter);
        }

        ///<inheritdoc/>
        public bool Reset(Rules.ContextToken token, ProxyBase proxy)
        {
            // Clears the value on the primary entity; the result is always true.
            StorageUtility.SetAttributeValue(proxy.PrimaryEntity, Key, (Func<CultureInfo, object>)null);
            return true;
        }
    }

    /// <summary>
    /// Can be used as configurable object from the UI. It is a Key/Value based setting.
    /// </summary>
    public class BehaviourSetting : ProviderSetting<IBehaviour>
    {
        /// <summary>
        /// Relative behaviour implementation names are resolved against this namespace.
        /// </summary>
        private const string NS = "Evvitor.Base.Framework.FrameworkServices.Services";

        /// <inheritdoc/>
        [XmlIgnore]
        protected override string DefaultNamespace => NS;
    }

    /// <summary>
    /// A Key/Value based configurable object.
    /// </summary>
    public abstract class ConfigurableGroupItem : GroupItem
    {
        /// <summary>
        /// The list of settings.
        /// </summary>
        [XmlElement("Setting", Order = 10)]
        public List<KeyValueSetting> Settings { get; } = new List<KeyValueSetting>();
    }
}
