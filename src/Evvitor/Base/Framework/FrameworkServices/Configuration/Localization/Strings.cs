/*
 * Holds localized texts keyed by string, read from and written to XML. Entries live in the
 * OrderedStrings list, which keeps document order for serialization, while AllStrings indexes the
 * same entries by Key for lookups. Localize falls back to a default when a key is missing or has
 * no value, GetQuality reports Unknown for missing keys, TryAddString appends new keys and Rename
 * replaces an existing entry's text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Localization
{
    [XmlType(Namespace = "http://schemas.symbioworld.com/configuration/v3")]
    [XmlRoot(nameof(Strings), Namespace = "http://schemas.symbioworld.com/configuration/v3", IsNullable = true)]
    [DotNetFrameworkXmlSerializer(true)]
    public class Strings
    {
        [XmlElement("String", Order = 0)]
        public SyncableLinkedList<Entry> OrderedStrings { get; } = new SyncableLinkedList<Entry>();

        public Strings()
        {
            // Built once here over OrderedStrings; TryAddString checks duplicates against
            // AllStrings but adds to OrderedStrings, so it depends on this index following the
            // list.
            AllStrings = OrderedStrings.CreateDictionary(e => e.Key);
        }

        [XmlIgnore]
        public ReadOnlyDictionary<string, Entry> AllStrings { get; private set; }

        public virtual IEnumerable<Entry> GetAllTexts(TextQuality quality)
        {
            return AllStrings.Values.Where((e) => e.Quality == quality);
        }

        public virtual IEnumerable<Entry> GetAllTexts()
        {
            return AllStrings.Values;
        }

        public virtual TextQuality GetQuality(string key)
        {
            if(string.IsNullOrWhiteSpace(key))
            {
                throw new ParameterException(nameof(key), nameof(GetQuality));
            }

            if(AllStrings.ContainsKey(key) == false)
            {
                return TextQuality.Unknown;
            }

            return AllStrings[key].Quality;
        }

        public virtual string Localize(string key)
        {
            if(string.IsNullOrWhiteSpace(key))
            {
                throw new ParameterException(nameof(key), nameof(Localize));
            }

            // Using the key as default makes a missing or null-valued entry show its key, e.g.
            // Localize("Save") returns "Save".
            return Localize(key, key);
        }

        public virtual string Localize(string key, string defaultValue)
        {
            if(string.IsNullOrWhiteSpace(key))
            {
                throw new ParameterException(nameof(key), nameof(Localize));
            }

            if(AllStrings.ContainsKey(key) == false)
            {
                return defaultValue;
            }

            // A present entry with a null Value also yields defaultValue.
            return AllStrings[key].Value ?? defaultValue;
        }

        /// <summary>
        /// Replaces only the text of an existing entry; key and quality stay, and an unknown key
        /// gives false without adding anything.
        /// </summary>
        public virtual bool Rename(string key, string value)
        {
            if(AllStrings.TryGetValue(key, out var entry) == false)
            {
                return false;
            }

            entry.Value = value;
            return true;
        }

        public virtual bool TryAddString(string key, string value, TextQuality quality = TextQuality.Unknown)
        {
            if(AllStrings.ContainsKey(key) == true)
            {
                return false;
            }

            OrderedStrings.Add(new Entry { Key = key, Value = value, Quality = quality });
            return true;
        }

        public class Entry
        {
            private string _key;

            #region Properties

            [XmlAttribute("Key")]
            public string Key
            {
                get
                {
                    return _key;
                }
                set
                {
                    // Keys are trimmed on set, so " Save " and "Save" refer to the same entry.
                    _key = value?.Trim();
                }
            }

            /// <summary>
            /// Per the DefaultValue attribute, XmlSerializer omits Quality when it is Unknown.
            /// </summary>
            [XmlAttribute("Quality")]
            [System.ComponentModel.DefaultValue(TextQuality.Unknown)]
            public TextQuality Quality { get; set; }

            [XmlText]
            public string Value { get; set; }

            #endregion Properties
        }
    }
}
