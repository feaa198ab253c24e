/*
 * Two XML-bound localization settings. RenameableStrings reads a list of text keys, each tagged
 * with a TextFormat, and groups the keys by format for lookup. DataCultureSetting describes one
 * data culture by LCID and stores it as a CultureInfo. The grouped dictionary is built once in the
 * constructor from the ordered list.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Localization
{
    [XmlType(Namespace = ConfigurationUtility.ConfigNS)]
    [XmlRoot(nameof(RenameableStrings), Namespace = ConfigurationUtility.ConfigNS, IsNullable = true)]
    [DotNetFrameworkXmlSerializer]
    public class RenameableStrings
    {
        public class RenameableString : TypeRef
        {
            [XmlAttribute(nameof(Format))]
            [DefaultValue(TextFormat.Plain)]
            public TextFormat Format { get; set; }
        }

        [XmlElement("Ref", Order = 0)]
        public SyncableLinkedList<RenameableString> OrderedStrings { get; } = new SyncableLinkedList<RenameableString>();

        public RenameableStrings()
        {
            // Groups keys by Format: refs "A" and "B" that are both Plain give Strings[Plain] =
            // {"A", "B"}.
            this.Strings = this.OrderedStrings.CreateGroupedDictionary(e => e.Format, e => e.Key);
        }

        [XmlIgnore]
        public ReadOnlyDictionary<TextFormat, IEnumerable<String>> Strings { get; }

        /// <summary>
        /// Returns an empty sequence, never null, for a format with no refs. The default argument
        /// asks for Plain.
        /// </summary>
        public IEnumerable<String> GetRenameableValues(TextFormat format = TextFormat.Plain)
        {
            if (!this.Strings.TryGetValue(format, out IEnumerable<String> values))
                return Enumerable.Empty<String>();

            return values;
        }
    }

    [XmlType(Namespace = ConfigurationUtility.ConfigNS)]
    [XmlRoot(nameof(DataCultureSettings), Namespace = ConfigurationUtility.ConfigNS, IsNullable = true)]
    [DotNetFrameworkXmlSerializer]
    [Obsolete("Obsolete class since Evvitor Web 5.5. If the class is deleted a migration from 5.4 or below is not possible.")]
    public class DataCultureSettings
    {
    }

    public class DataCultureSetting : ILocalizedDisplayName
    {
        /// <summary>
        /// Null until Culture or Lcid is set; the Culture getter substitutes InvariantCulture while
        /// it is null.
        /// </summary>
        private CultureInfo _Culture;
        public DataCultureSetting()
        {
        }

        public DataCultureSetting(int lcid, Boolean isDefault = false)
        {
            this.Lcid = lcid;
            this.IsDefault = isDefault;
        }

        [XmlIgnore]
        public CultureInfo Culture
        {
            get
            {
                return this._Culture ?? CultureInfo.InvariantCulture;
            }
            set
            {
                this._Culture = value;
            }
        }

        [XmlAttribute("HideInMenu")]
        [DefaultValue(false)]
        public Boolean HideInMenu { get; set; }

        [XmlAttribute(nameof(IsDefault))]
        [DefaultValue(false)]
        public Boolean IsDefault { get; set; }

        [XmlAttribute("Lcid")]
        public Int32 Lcid
        {
            get
            {
                return this.Culture.LCID;
            }
            set
            {
                this.Culture = new CultureInfo(value);
            }
        }
        
        [XmlIgnore]
        public string TextKey
        {
            get
            {
                // For de-DE this gives "Culture.de".
                return $"Culture.{this._Culture.TwoLetterISOLanguageName}";
            }
        }
    }
}
