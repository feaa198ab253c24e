/*
 * Offers every plugin name reported by the plugin manager as a selectable attribute value. The set
 * is built once in the constructor. Both selection methods then return it unchanged, whatever
 * entity, type or base selection they receive. Each value looks up its plugin when it is created
 * and takes its display text from that plugin.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.WebUtilities {
	public class StorageProviderSelectionFilter : IAttributeSelectionFilter {
        private readonly ReadOnlyDictionary<string, ISelectableValue> _values;

        public StorageProviderSelectionFilter() {
            PluginManager.GetInstance().GetPluginNames(out _, out _, out string[] pluginNames);

            // Keyed by plugin name, so a repeated name makes ToDictionary throw and the filter
            // cannot be created.
            _values = pluginNames.CheckNull().ToDictionary(p => p, p => (ISelectableValue) new StorageProviderSelectionValue(p)).AsReadOnly();

        }

        public bool IsNullable {
            get {
                return true;
            }
        }

        // ReSharper disable once UnusedParameter.Local
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary) {
            return _values;
        }

        // ReSharper disable once UnusedParameter.Local
        public System.Collections.Generic.IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, System.Collections.Generic.IEnumerable<ISelectableValue> baseSelection) {
            return _values.Values;
        }

        private class StorageProviderSelectionValue : ISelectableValue, IEquatable<ISelectableValue> {
            private static int _maxOrder;
            private readonly Framework.FrameworkServices.Plugins.Plugin _plugin;

            public StorageProviderSelectionValue(string storageProviderName) {
                Name = storageProviderName;
                // The counter is static and shared by all instances, so orders keep rising across
                // filters: the first value ever created gets 0, and a second filter's values start
                // where the first left off.
                SortOrder = _maxOrder++;
                _plugin = PluginManager.GetInstance().Plugins[storageProviderName];
            }

            public string Key {
                get {
                    return Name;
                }
            }

            public string Name { get; }

            public string RequiredLicense {
                get {
                    return "s4";
                }
            }

            public int SortOrder { get; }

            public IAttributeSymbol Symbol {
                get {
                    return null;
                }
            }

            public string TextKey {
                get {
                    // Uses the plugin's display name in the data culture, with Name passed as the
                    // fallback value.
                    return CommonUtility.TryGet(_plugin, p => p.GetLocalizedDisplayName(ExternalServices.GetDataCulture()), Name);
                }
            }

            public bool Equals(ISelectableValue other) {
                // Equality compares names only, using case-sensitive ordinal string comparison.
                return Name.Equals(other.Name);
            }
        }
    }
}
