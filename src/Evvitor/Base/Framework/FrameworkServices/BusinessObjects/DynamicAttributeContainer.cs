/*
 * Builds one property descriptor per dynamic attribute type of the item mapped by a proxy, so
 * those attributes can be shown and edited like ordinary properties. The constructor reads the
 * Filter and GroupsFromHierarchy settings. BuildProperties then loads each attribute's defining
 * item, drops attributes whose group is not filtered in, and picks a category from the default
 * title or the group name. Each descriptor reads through GetAttributeValue, which falls back to
 * the type's default, and writes straight to the proxy. Values returns the wrappers sorted by
 * category, then display name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class DynamicAttributeContainer
    {
        private readonly Dictionary<string, DynamicAttribute> _values = new Dictionary<string, DynamicAttribute>();

        public DynamicAttributeContainer(IEnumerable<KeyValueSetting> settings, ProxyBase proxy)
        {
            if (settings == null)
            {
                throw new ParameterException("settings", ".ctor");
            }

            if (proxy == null)
            {
                throw new ParameterException("proxy", ".ctor");
            }

            Settings = settings;

            // Each Filter setting is keyed by its value, so two Filter settings with the same
            // value, or one with a null value, make ToDictionary throw.
            this.GroupFilter = settings.Where(s => s.Name == "Filter")
                                       .ToDictionary(s => s.Value, s => s);
            // Only the first GroupsFromHierarchy setting counts. With none it stays false, and a
            // value Convert.ToBoolean cannot parse, such as "yes", throws a FormatException.
            this.GroupsFromHierarchy = settings.Where(s => s.Name == "GroupsFromHierarchy").Select(s => Convert.ToBoolean(s.Value)).FirstOrDefault();

            Proxy = proxy;

            BuildProperties();
        }

        public Dictionary<string, KeyValueSetting> GroupFilter { get; private set; }

        public bool GroupsFromHierarchy { get; private set; }

        [JsonIgnore]
        public ProxyBase Proxy { get; private set; }

        public IEnumerable<KeyValueSetting> Settings { get; private set; }

        public IEnumerable<DynamicAttribute> Values
        {
            get
            {
                // Sorts again on every enumeration, so the order always follows the current
                // categories and display names.
                return _values.Values
                    .OrderBy(a => a, new DynamicAttributeComparer());
            }
        }

        private void BuildProperties()
        {
            if (Proxy == null)
            {
                return;
            }

            var item = Proxy.GetMappedItem();
            if (item == null)
            {
                return;
            }

            // Uses the first DefaultTitle setting whose culture name begins the data culture name;
            // for example, with data culture de-DE a setting for "de" matches. With no match the
            // default title is null.
            var defaultTitleSetting = Settings.FirstOrDefault(s => s.Name == "DefaultTitle" && ExternalServices.GetDataCulture().Name.StartsWith(s.CultureName));
            var defaultTitle        = defaultTitleSetting?.Value;

            foreach (var kvp in item.GetAllDynamicAttributeTypes())
            {
                var attributeType  = kvp.Value;
                // Maps the attribute type's key to the origin key of the item that defines it;
                // attribute types with no such stored item get no property.
                var itemOriginKey  = StorageAttributes.ItemOriginKeyFromDynamicAttributeType(kvp.Key);
                var attributeValue = item.Storage.LoadByOriginKey<IItem>(itemOriginKey);

                if (attributeValue != null)
                {
                    var groupTitle      = defaultTitle;
                    // Only the first group item that contains the attribute is used, both for
                    // filtering and for the category.
                    var attributeGroupV = attributeValue.GetConnectedSourceItems("OTX_DYNATTRGROUP", "CTX_CONTAINS").FirstOrDefault();
                    // When any Filter setting exists, an attribute is kept only if its group
                    // exists and the group's AT_ID equals a filter value. For example, filters A
                    // and B drop an attribute whose group ID is C, and also one with no group.
                    if (GroupFilter.Count() > 0)
                    {
                        if (attributeGroupV == null)
                        {
                            continue;
                        }

                        var attributeGroupIdM = attributeGroupV.GetAttributeValue("AT_ID", ExternalServices.GetDataCulture())?.ToString() ?? "";
                        if (!GroupFilter.ContainsKey(attributeGroupIdM))
                        {
                            continue;
                        }
                    }

                    // The group's name replaces the default title only when GroupsFromHierarchy is
                    // on and the name is set.
                    if (GroupsFromHierarchy && attributeGroupV != null)
                    {
                        var groupTitleV = attributeGroupV.GetAttributeValue("AT_NAME", ExternalServices.GetDataCulture());
                        if (groupTitleV != null)
                        {
                            groupTitle = groupTitleV.ToString();
                        }
                    }

                    var name        = attributeValue.GetAttributeValue("AT_NAME", ExternalServices.GetDataCulture())?.ToString() ?? "";
                    var description = attributeValue.GetAttributeValue("AT_DESC", ExternalServices.GetDataCulture())?.ToString() ?? "";

                    // The first descriptor built for a key is kept, and later ones for the same
                    // key are ignored.
                    if (!_values.ContainsKey(kvp.Key))
                    {
                        // The getter goes through GetAttributeValue to get the default fallback,
                        // while the setter writes under the attribute type key. The category is
                        // the chosen group title and may be null.
                        _values.Add(kvp.Key, new DynamicAttribute(new DynamicPropertyDescriptor<ProxyBase, object>(kvp.Key, proxy => this.GetAttributeValue(proxy, attributeType), (proxy, value) => proxy.SetAttributeValue(kvp.Key, value), groupTitle, new Attribute[]
                                                                                                                                                                                                                                                                         {
                                                                                                                                                                                                                                                                             new DisplayNameAttribute(name), new DescriptionAttribute(description), new AttributeTypeAttribute(attributeType), new DataTypeAttribute(attributeType.DataType)
                                                                                                                                                                                                                                                                         }), this));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the proxy's stored value. When that is null and the type is a
        /// DynamicAttributeType, it returns the type's default for the current data culture; for
        /// other types it stays null.
        /// </summary>
        private object GetAttributeValue(ProxyBase proxy, IAttributeType attributeType)
        {
            var value = proxy.GetAttributeValue(attributeType.Name);
            if (value == null)
            {
                // If DAT is unset, retrieve default from Item-DAT instead.

                if (attributeType is DynamicAttributeType dynamicAttributeType)
                {
                    value = dynamicAttributeType.GetDefaultValue(ExternalServices.GetDataCulture());
                }
            }

            return value;
        }

        public class DynamicAttribute
        {
            /// <summary>
            /// Takes DataType from a DataTypeAttribute on the descriptor, else from an
            /// AttributeTypeAttribute's type, else Unknown. Descriptors built by this container
            /// carry both attributes, so the first source wins.
            /// </summary>
            public DynamicAttribute(DynamicPropertyDescriptor<ProxyBase, object> dynamicProperty, DynamicAttributeContainer container)
            {
                DynamicProperty = dynamicProperty;

                DataType = AttributeDataType.Unknown;

                var dataTypeAttribute = DynamicProperty == null ? null : DynamicProperty.Attributes.OfType<DataTypeAttribute>()
                                                                                        .FirstOrDefault();
                if (dataTypeAttribute != null)
                {
                    DataType = dataTypeAttribute.DataType;
                }
                else
                {
                    var attributeTypeAttribute = DynamicProperty == null ? null : DynamicProperty.Attributes.OfType<AttributeTypeAttribute>()
                                                                                                 .FirstOrDefault();
                    if (attributeTypeAttribute != null)
                    {
                        DataType = attributeTypeAttribute.AttributeType.DataType;
                    }
                }

                Container = container;
            }

            [JsonIgnore]
            public DynamicAttributeContainer Container { get; private set; }

            public AttributeDataType DataType { get; private set; }

            public DynamicPropertyDescriptor<ProxyBase, object> DynamicProperty { get; private set; }

            /// <summary>
            /// Reads and writes through the descriptor against the container's proxy; without a
            /// descriptor it reads null and drops writes.
            /// </summary>
            public object Value
            {
                get
                {
                    if (DynamicProperty != null)
                    {
                        return DynamicProperty.GetValue(Container.Proxy);
                    }

                    return null;
                }
                set
                {
                    if (DynamicProperty != null)
                    {
                        DynamicProperty.SetValue(Container.Proxy, value);
                    }
                }
            }
        }

        /// <summary>
        /// Assumes every attribute has a descriptor and a non-null display name; a null category sorts first.
        /// </summary>
        private class DynamicAttributeComparer : IComparer<DynamicAttribute>
        {
            public int Compare(DynamicAttribute x, DynamicAttribute y)
            {
                // Compares categories first, using a culture-sensitive string comparison; display
                // names decide only within the same category, so a General category sorts before
                // Layout whatever the names.
                if (x.DynamicProperty.Category != y.DynamicProperty.Category)
                {
                    return string.Compare(x.DynamicProperty.Category, y.DynamicProperty.Category);
                }

                return x.DynamicProperty.DisplayName.CompareTo(y.DynamicProperty.DisplayName);
            }
        }
    }
}
