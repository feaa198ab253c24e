/*
 * Writes informational report entries about diagrams, grouped by diagram type, as a custom
 * converter operation. Both overridden Run entry points turn their input (a whole storage, or an
 * item, shape, diagram or folder) into a diagram sequence and pass it to the public list overload,
 * which does all the reporting. Settings read once in the constructor decide whether per-type
 * counts, per-diagram details and one chosen attribute value are reported. Every overload returns
 * false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Plugin.AmlSerialization.Converter {
    public class CheckDiagramTypes : CustomOperationBase {
        #region Private fields

        /// <summary>
        /// Format arguments are the diagram's debugging name, its type and its origin key.
        /// </summary>
        private const string MESSAGE__FOUND_DIAGRAM = "Found diagram '{0}' of type '{1}' with origin key '{2}'.";
        private const string MESSAGE__FOUND_DIAGRAMS_OF_TYPE = "Found {0} diagrams of type '{1}'.";

        /// <summary>
        /// Attribute name whose value is added to each detail entry; when it is blank, no attribute
        /// lookup happens and the AttributeType and AttributeValue properties are left out.
        /// </summary>
        private readonly string _reportAttribute = "";

        /// <summary>
        /// True unless the settings turn it off, including when settings are null or the key is
        /// absent.
        /// </summary>
        private readonly bool _reportCounter = true;

        private readonly bool _reportDetails = true;

        /// <summary>
        /// Cultures searched when reading the report attribute.
        /// </summary>
        private readonly IEnumerable<CultureInfo> _cultures;

        /// <summary>
        /// Stays null when settings are null; the group name only uses it when it is not blank.
        /// </summary>
        private readonly string _protocolPrefix;

        #endregion

        #region Public fields

        /// <summary>
        /// Report group name, placed after the optional protocol prefix.
        /// </summary>
        public const string GROUP__CHECK_DIAGRAM_TYPES = "Check diagram types (just for information)";

        #endregion

        #region Constructor

        public CheckDiagramTypes(IContext context, AmlOperationSetting settings)
        {
            if (settings != null)
            {
                _reportCounter = settings.GetValueBool("ReportCounter", true);

                _reportDetails = settings.GetValueBool("ReportDetails", true);

                _protocolPrefix = settings.TryGetValue("ProtocolPrefix", out var prefix)
                    ? prefix.Value
                    : string.Empty;

                _reportAttribute = settings.TryGetValue("ReportAttribute", out var att)
                    ? att.GetValue<string>()
                    : string.Empty;
            }

            // Adds the invariant culture to the context's data cultures so attribute values stored
            // without a data culture are also searched.
            _cultures = context.DataCultures.AppendUnique(CultureInfo.InvariantCulture);
        }

        #endregion

        #region Public methods

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Sorting by type here makes the list overload report types in sorted order, because
            // Distinct keeps first-appearance order.
            var entities = storage.FindEntities(new[] { typeof(IDiagram) }).OfType<IDiagram>()
                .OrderBy(d => d.Type);

            // An empty storage returns false without any log entry.
            if (entities.IsEmpty())
            {
                return false;
            }

            return Run(entities, options);
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // Entities of any other kind keep this empty sequence, so the list overload returns
            // false without reporting.
            var ents = Enumerable.Empty<IDiagram>();

            if (entity is IItem)
            {
                ents = ((IItem)entity).GetLinkedDiagrams();
            }
            else if (entity is IShape)
            {
                // A shape is reported through the single diagram it belongs to.
                ents = ((IShape)entity).Diagram.YieldThis();
            }
            else if (entity is IDiagram)
            {
                ents = ((IDiagram)entity).YieldThis();
            }
            else if (entity is IFolder)
            {
                ents = ((IFolder)entity).GetChildDiagrams();
            }

            return Run(ents, options);
        }

        public bool Run(IEnumerable<IDiagram> entities, ConverterOptions options)
        {
            if (entities.IsEmpty())
            {
                return false;
            }

            // Materialised once because each per-type query below enumerates the list again.
            var ents = entities.ToList();

            // The event log entry is written only when this operation has a non-blank Id.
            if (!string.IsNullOrWhiteSpace(Id) && options != null)
            {
                options.EventLog?.LogInformation(0, "{Name} ({Count}): {Id}",
                    nameof(CheckDiagramTypes), ents.Count, Id);
            }

            foreach (var type in ents.Where(d => d != null).Select(d => d.Type).Distinct().ToList())
            {
                // Lazy query, evaluated once by Count() and again by the detail loop.
                var diagrams = ents.Where(d => d?.Type == type);

                if (_reportCounter)
                {
                    // For example, three diagrams of type X give "Found 3 diagrams of type 'X'."
                    // under the group name.
                    options?.ReportLog?.Log(ReportLogType.Information,
                        $"{(!string.IsNullOrWhiteSpace(_protocolPrefix) ? _protocolPrefix : "")}{GROUP__CHECK_DIAGRAM_TYPES}",
                        string.Format(MESSAGE__FOUND_DIAGRAMS_OF_TYPE, diagrams.Count(), type),
                        new ReportLogMessageProperty("Classification", "CountDiagramsOfType"),
                        new ReportLogMessageProperty("RunTimeType", "Diagram"),
                        new ReportLogMessageProperty("EntityType", type)
                    );
                }

                if (_reportDetails)
                {
                    var counter = 0;

                    foreach (var diagram in diagrams)
                    {
                        // The counter is incremented before the null check. Null entries do not
                        // match any type, so diagrams [a, b] of one type give classifications
                        // ending _1 and _2.
                        counter++;

                        if (diagram != null)
                        {
                            // Takes the first attribute, across all searched cultures, whose value
                            // converts to a non-blank string; it stays null when no report
                            // attribute is configured or nothing matches.
                            var attr = (string.IsNullOrWhiteSpace(_reportAttribute) ? null : 
                                diagram.GetAttributes(
                                    _reportAttribute.YieldThis(),
                                    _cultures)
                                ?.FirstOrDefault(a => a.Value != null && !string.IsNullOrWhiteSpace(a.Value.ToString()))
                            );

                            // Falls back to an empty string so AttributeValue is always present
                            // when an attribute is configured.
                            var value = !string.IsNullOrWhiteSpace(attr?.Value?.ToString()) ? attr?.Value?.ToString() : "";

                            // The optional properties are passed as null when the diagram has no
                            // origin key or origin app, or when no report attribute is configured.
                            // The classification combines the type and counter, for example
                            // FoundDiagramOfType_#X#_2 for the second diagram of type X.
                            options?.ReportLog?.Log(ReportLogType.Information,
                                $"{(!string.IsNullOrWhiteSpace(_protocolPrefix) ? _protocolPrefix : "")}{GROUP__CHECK_DIAGRAM_TYPES}",
                                string.Format(MESSAGE__FOUND_DIAGRAM,
                                    diagram.TryGetDebuggingName(true),
                                    diagram.Type, diagram.OriginKey),
                                new ReportLogMessageProperty("Classification",
                                    $"FoundDiagramOfType_#{type}#_{counter}"),
                                new ReportLogMessageProperty("RunTimeType",
                                    diagram.GetEntityTypeDebuggingName()),
                                new ReportLogMessageProperty("EntityType", diagram.Type),
                                new ReportLogMessageProperty("Kind", "[missing]"),
                                !string.IsNullOrEmpty(diagram.OriginKey)
                                    ? new ReportLogMessageProperty("OriginKey", diagram.OriginKey)
                                    : null,
                                !string.IsNullOrEmpty(diagram.OriginApp)
                                    ? new ReportLogMessageProperty("OriginApp", diagram.OriginApp)
                                    : null,
                                new ReportLogMessageProperty("Name",
                                    diagram.TryGetDebuggingName(true)),
                                new ReportLogMessageProperty("Diagram path",
                                    MountUnallocatedProcess.Path(diagram)),
                                !string.IsNullOrWhiteSpace(_reportAttribute)
                                    ? new ReportLogMessageProperty("AttributeType",
                                        _reportAttribute)
                                    : null,
                                !string.IsNullOrWhiteSpace(_reportAttribute)
                                    ? new ReportLogMessageProperty("AttributeValue", value)
                                    : null
                            );
                        }
                    }
                }
            }

            // Reports only; the result is false on every path.
            return false;
        }

        #endregion

    }
}
