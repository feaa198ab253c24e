/*
 * Adds reporting on linked diagrams to linked-item consolidation, where slave items are merged
 * into a master. Run keeps the converter options so that the MapSlavesToMaster override can log
 * through them later. With detail reporting on, the override gathers the non-association diagrams
 * of the master and of every slave into one dictionary keyed by diagram origin key, and logs them
 * as information. It then lets the base class do the merge, drops each diagram the master links
 * afterwards, and logs any leftovers as a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;


namespace Evvitor.Plugin.AmlSerialization.Converter
{
    internal class ConsolidateLinkedItemsExt : ConsolidateLinkedItems
    {
        public const string GROUP__CONSOLIDATE_LINKED_ITEMS = "Consolidate linked items";

        /// <summary>
        /// Placeholder {4} receives the accumulated slave text, where each entry starts with a line
        /// break, so every slave lands on its own line below the master.
        /// </summary>
        private const string MESSAGE__CONSOLIDATION_CANDIDATES = "Found linked master item '{0}' of type '{1}' with origin key '{2}' from origin app '{3}', that has to be consolidated with this/these slave(s):{4}";
        private const string MESSAGE__SLAVE = "Found {0}. linked slave item '{1}' of type '{2}' with origin key '{3}' from origin app '{4}'.";

        private readonly string _protocolPrefix;
        private readonly bool _reportDetails;
        /// <summary>
        /// Only Run assigns this field; if MapSlavesToMaster is reached without a prior Run, it is
        /// null and both report calls do nothing because of their null-conditional access.
        /// </summary>
        private Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.ConverterOptions _options;

        public ConsolidateLinkedItemsExt(AmlOperationSetting settings) : this((OperationSetting)settings)
        {
        }

        public ConsolidateLinkedItemsExt(OperationSetting settings) : base(settings)
        {
            // With null settings, _reportDetails keeps its default of false, which turns all
            // reporting off even though the setting itself defaults to true.
            if (settings == null) return;

            this._reportDetails = SettingHelper.GetValueBool(settings, "ReportDetails", true);
            this._protocolPrefix = settings.TryGetValue("ProtocolPrefix", out var value) ? value.Value : string.Empty;
        }

        /// <summary>
        /// Fills linkedDiagrams with one readable entry per diagram origin key and appends one line
        /// per slave, numbered from 1, to slavedata. Master diagrams go in first; a slave diagram
        /// with a new key adds an entry, and one whose key is already present extends it. Example:
        /// master links D1 and slave 1 links D1 and D2, giving D1 "from master ... and another time
        /// from child 1 ..." and D2 "additionally from child 1 ...".
        /// </summary>
        private static void CollectLinkedDiagramsFromMasterAndSlaves(IItem master, IEnumerable<IItem> slaves, ref string slavedata, Dictionary<string, string> linkedDiagrams)
        {
            var slaveCounter = 1;

            foreach (var d in master.GetLinkedDiagrams().ExcludeAssociationDiagrams())
                if (!linkedDiagrams.ContainsKey(d.OriginKey)) linkedDiagrams[d.OriginKey] = "from master: \"" + d.TryGetDebuggingName() + "\" of type " + d.Type;

            foreach (var slave in slaves)
            {
                slavedata += "\r\n" + string.Format(MESSAGE__SLAVE, slaveCounter, slave.TryGetDebuggingName(), slave.Type, slave.OriginKey, slave.OriginApp);

                foreach (var d in slave.GetLinkedDiagrams().ExcludeAssociationDiagrams())
                    if (!linkedDiagrams.ContainsKey(d.OriginKey)) linkedDiagrams[d.OriginKey] = $"additionally from child {slaveCounter}: \"{d.TryGetDebuggingName()}\" of type {d.Type}";
                    else linkedDiagrams[d.OriginKey] += $" and another time from child {slaveCounter}: \"{d.TryGetDebuggingName()}\" of type {d.Type}";

                slaveCounter++;
            }
        }

        /// <summary>
        /// Joins all entries into one line, with the prefix before the first entry and " / "
        /// between the rest, each followed by its origin key, in the dictionary's enumeration
        /// order. An empty dictionary yields an empty string.
        /// </summary>
        private static string PrepareLinkedDiagramsReportingInfo(Dictionary<string, string> linkedDiagrams, string prefix)
        {
            var reportLinkedDiagrams = new StringBuilder();
            foreach (var diagramOriginKey in linkedDiagrams.Keys)
                reportLinkedDiagrams.Append((reportLinkedDiagrams.Length == 0 ? prefix : " / ") + linkedDiagrams[diagramOriginKey] + " with OriginKey: " + diagramOriginKey);
            return reportLinkedDiagrams.ToString();
        }

        /// <summary>
        /// Uses the same message text as the information entry but a different classification; a
        /// null is passed in place of the OriginKey or OriginApp property when that value is null
        /// or empty.
        /// </summary>
        private static void ReportConsolidatedItemMissesLinkedDiagrams(Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.ConverterOptions options, IItem master, string group, string slavedata, string linkeddata)
        {
            options?.ReportLog?.Log(ReportLogType.Warning, group, string.Format(MESSAGE__CONSOLIDATION_CANDIDATES, master.TryGetDebuggingName(), master.Type, master.OriginKey, master.OriginApp, slavedata),
                new ReportLogMessageProperty("Classification", "ConsolidatedItemMissesLinkedDiagrams"),
                new ReportLogMessageProperty("RunTimeType", master.GetEntityTypeDebuggingName()),
                new ReportLogMessageProperty("EntityType", master.Type),
                new ReportLogMessageProperty("Kind", master.Kind.ToString()),
                !string.IsNullOrEmpty(master.OriginKey) ? new ReportLogMessageProperty("OriginKey", master.OriginKey) : null,
                !string.IsNullOrEmpty(master.OriginApp) ? new ReportLogMessageProperty("OriginApp", master.OriginApp) : null,
                new ReportLogMessageProperty("Name", master.TryGetDebuggingName()),
                new ReportLogMessageProperty("Details", linkeddata)
            );
        }

        /// <summary>
        /// Information counterpart of the warning above, written before the merge with the full
        /// list of diagrams to handle.
        /// </summary>
        private static void ReportFoundLinkedItemsToConsolidate(Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.ConverterOptions options, IItem master, string group, string slavedata, string linkeddata)
        {
            options?.ReportLog?.Log(ReportLogType.Information, group, string.Format(MESSAGE__CONSOLIDATION_CANDIDATES, master.TryGetDebuggingName(), master.Type, master.OriginKey, master.OriginApp, slavedata),
                new ReportLogMessageProperty("Classification", "FoundLinkedItemsToConsolidateWithLinkedDiagrams"),
                new ReportLogMessageProperty("RunTimeType", master.GetEntityTypeDebuggingName()),
                new ReportLogMessageProperty("EntityType", master.Type),
                new ReportLogMessageProperty("Kind", master.Kind.ToString()),
                !string.IsNullOrEmpty(master.OriginKey) ? new ReportLogMessageProperty("OriginKey", master.OriginKey) : null,
                !string.IsNullOrEmpty(master.OriginApp) ? new ReportLogMessageProperty("OriginApp", master.OriginApp) : null,
                new ReportLogMessageProperty("Name", master.TryGetDebuggingName()),
                new ReportLogMessageProperty("Details", linkeddata)
            );
        }

        /// <summary>
        /// Stores the options before delegating, because MapSlavesToMaster has no options parameter
        /// and reads them from _options.
        /// </summary>
        public override bool Run(IEntity entity, Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.ConverterOptions options)
        {
            this._options = options;
            return base.Run(entity, options);
        }

        protected override void MapSlavesToMaster(IMethod method, Evvitor.Base.Framework.Services.ReleaseCycleBehaviourBase releaseBehavior, IItem master, IEnumerable<IItem> slaves)
        {
            if (_reportDetails)
            {
                var slavedata = "";
                var linkedDiagrams = new Dictionary<string, string>();
                // The protocol prefix is prepended directly, with no separator, and only when it
                // has non-whitespace content.
                var group = (!string.IsNullOrWhiteSpace(_protocolPrefix)) ? (_protocolPrefix + GROUP__CONSOLIDATE_LINKED_ITEMS) : GROUP__CONSOLIDATE_LINKED_ITEMS;

                CollectLinkedDiagramsFromMasterAndSlaves(master, slaves, ref slavedata, linkedDiagrams);
                var linkeddata = PrepareLinkedDiagramsReportingInfo(linkedDiagrams, "Linked diagram(s) to handle - ");
                ReportFoundLinkedItemsToConsolidate(this._options, master, group, slavedata, linkeddata.ToString());

                // The merge runs between the two reports so that the second can compare against
                // the master's links after consolidation.
                base.MapSlavesToMaster(method, releaseBehavior, master, slaves);

                // Removing every diagram the master now links leaves only those diagrams from the
                // collection step that the master does not link after the merge.
                foreach (var d in master.GetLinkedDiagrams().ExcludeAssociationDiagrams())
                    linkedDiagrams.TryRemove(d.OriginKey);

                linkeddata = PrepareLinkedDiagramsReportingInfo(linkedDiagrams, "Not handled linked diagram(s) - ");
                // Because the prefix is non-empty, the length check is true exactly when at least
                // one diagram remains.
                if (linkeddata.Length > 0) ReportConsolidatedItemMissesLinkedDiagrams(this._options, master, group, slavedata, linkeddata.ToString());
            }
            else
            {
                base.MapSlavesToMaster(method, releaseBehavior, master, slaves);
            }
        }
    }
}
