/*
 * Repairs swim-lane assignment on diagrams. For every selected diagram, the diagram's
 * HealSwimLaneForItemTypes is called with a one-entry map from an object type to a connection
 * type, a set of ignored item types and a force flag. The resulting storables are then stored with
 * their dependencies. The storage-level Run filters diagrams by DiagramTypes and applies the
 * entity-level Run to each one. The entity-level Run repeats the type check, so it can also be
 * called on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using static Evvitor.Base.Framework.FrameworkServices.Configuration.SettingsBase;

namespace Evvitor.Plugin.AmlSerialization.Converter {

    /// <summary>
    /// Configured once in the constructor. The map and the sets are reused for every diagram
    /// processed.
    /// </summary>
    public class HealSwimLanesOperation : CustomOperationBase {

        #region -- Constructors ----------------------------------------------

        /// <param name="settings">Reads ConnectionType, CoronaType, DiagramTypes, IgnoredItemTypes and ForceLane.</param>
        public HealSwimLanesOperation(AmlOperationSetting settings) {
            _settings = settings;
            if (_settings != null) {
                // Defaults are "CT_EXEC_2" for the connection type and "OT_PERS_TYPE" for the
                // object type.
                _connectionType = _settings.TryGetValue("ConnectionType", out var typeSetting) ? typeSetting.Value : "CT_EXEC_2";
                _coronaType = _settings.TryGetValue("CoronaType", out typeSetting) ? typeSetting.Value : "OT_PERS_TYPE";
                // The map holds this single pair, and it is what gets passed to the healing call.
                _typeDict.Add(_coronaType, _connectionType);
                
                // Null means no diagram-type filter.
                _diagramTypes = _settings.TryGetValue("DiagramTypes", out typeSetting) ? typeSetting.SplitValueToHashSet() : null;
                // Without the setting, only "OT_FUNC" items are ignored.
                _ignoredTypes = _settings.TryGetValue("IgnoredItemTypes", out typeSetting) ? typeSetting.SplitValueToHashSet() : new HashSet<string>(new[] { "OT_FUNC" });
                
                // A missing or unparsable ForceLane value sets the flag to true. A failed parse
                // has set it to false, so it has to be set again.
                if (!(_settings.TryGetValue("ForceLane", out typeSetting) && bool.TryParse(typeSetting.Value, out _forceLane))) {
                    _forceLane = true;
                }
            }
        }

        #endregion

        #region -- Fields ----------------------------------------------------

        private AmlOperationSetting _settings;
        private string _connectionType;
        private string _coronaType;
        private HashSet<string> _diagramTypes;
        private HashSet<string> _ignoredTypes;
        private bool _forceLane;
        private Dictionary<string, string> _typeDict = new Dictionary<string, string>();

        #endregion

        #region -- Interface: ICustomOperation -------------------------------

        /// <summary>
        /// Returns true if healing produced storables for at least one diagram.
        /// </summary>
        public override bool Run(IStorage context, ConverterOptions options) {
            var allDiagrams = context.GetAllDiagrams().OfType<IDiagram>();
            if (_diagramTypes != null && _diagramTypes.Count > 0) {
                allDiagrams = allDiagrams.Where(x => x.Type.In(_diagramTypes));
            }

            var result = false;
            foreach (IDiagram diagram in allDiagrams) {
                // Accumulates the result so a later diagram with no changes cannot reset an
                // earlier true.
                result = Run(diagram, options) | result;
            }

            return result;
        }

        public override bool Run(IEntity context, ConverterOptions options) {
            // A missing or empty DiagramTypes setting selects every diagram here as well, matching
            // the whole-storage run.
            if (!(context is IDiagram) || (_diagramTypes != null && _diagramTypes.Count > 0 && !context.Type.In(_diagramTypes))) { return false; }

            var attributes = new List<IStorable>();

            // The healing result is materialized before storing, so its count is known for the
            // return value.
            attributes.AddRange(((IDiagram) context).HealSwimLaneForItemTypes(context.Storage,
                _typeDict, _ignoredTypes, _forceLane).ToList());
            
            // Returns true only when healing produced something to store.
            context.Storage.StoreWithDependencies(attributes);
            return attributes.Count > 0;
        }

        #endregion
    }
}
