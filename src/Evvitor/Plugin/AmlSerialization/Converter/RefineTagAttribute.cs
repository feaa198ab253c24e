/*
 * Renames tag entities in storage: each configured old tag name is mapped to a new name. The
 * constructor turns the operation settings into a name-to-name map and reads the reporting switch
 * and the log prefix. For each mapping, Run looks up the tag, first by its name in the default
 * data culture and then by its name without a culture. It writes the new name into every data
 * culture except the invariant one. The three report methods log whether a tag was found and which
 * cultures were changed, all under one group. Run returns true when at least one tag was renamed.
 */
namespace Evvitor.Plugin.AmlSerialization.Converter
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Storage;

    /// <summary>
    /// This class implements the <see cref="CustomStorageOperationBase"/> class.
    /// </summary>
    /// <seealso cref="CustomStorageOperationBase"/>
    public class RefineTagAttribute : CustomStorageOperationBase
    {
        #region Fields

        /// <summary>
        /// Initializes a readonly instance of <see cref="IContext"/>.
        /// </summary>
        private readonly IContext _context;

        /// <summary>
        /// Initializes a readonly instance of <see cref="IEnumerable{CultureInfo}"/>.
        /// </summary>
        private readonly IEnumerable<CultureInfo> _cultures;

        /// <summary>
        /// Initializes a readonly instance of <see cref="T:Dictionary`string`string"/>.
        /// </summary>
        private readonly Dictionary<string, string> _refinements = new Dictionary<string, string>();

        /// <summary>
        /// Initializes a readonly instance of the 'protocol prefix'.
        /// </summary>
        private readonly string _protocolPrefix;

        /// <summary>
        /// Initializes a readonly instance of the '<see cref="_reportRefine"/>'.
        /// </summary>
        private readonly bool _reportRefine;

        /// <summary>
        /// The group name '<see cref="GROUP__REFINE_TAGS"/>' for tag refine reporting.
        /// </summary>
        public const string GROUP__REFINE_TAGS = "Refine tag names";

        /// <summary>
        /// Found no tag '{0}'
        /// </summary>
        private const string MESSAGE__FOUND_NO_TAG_TO_REFINE = "Found no tag '{0}'";

        /// <summary>
        /// Found tag '{0}' in culture {1}
        /// </summary>
        private const string MESSAGE__FOUND_TAG_TO_REFINE = "Found tag '{0}' in culture {1}";

        /// <summary>
        /// Tag '{0}' refined for cultures {1}
        /// </summary>
        private const string MESSAGE__TAG_REFINED = "Tag '{0}' refined for cultures {1}";

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:RefineTagAttribute"/> class.
        /// </summary>
        /// <param name="context">The context service.</param>
        /// <param name="settings">The operation setting settings.</param>
        public RefineTagAttribute(IContext context, AmlOperationSetting settings)
        {
            // With null settings, no refinements are configured, so Run changes nothing and
            // returns false, and the reporting switch stays false.
            if (settings != null)
            {
                foreach (var setting in settings.Settings)
                {
                    // Every setting except "ReportRefine" becomes a refinement. The setting name
                    // is the tag name to find, and the setting value is the new name.
                    if (setting.Name == "ReportRefine")
                    {
                        continue;
                    }

                    // A repeated setting name overwrites the earlier value, so the last occurrence
                    // wins.
                    if (!this._refinements.ContainsKey(setting.Name))
                    {
                        this._refinements.Add(setting.Name, setting.Value);
                    }
                    else
                    {
                        this._refinements[setting.Name] = setting.Value;
                    }
                }

                // Reporting is on unless the setting says otherwise.
                this._reportRefine = settings.GetValueBool("ReportRefine", true);
                this._protocolPrefix = settings.TryGetValue("ProtocolPrefix", out var setting1) ? setting1.GetValue<string>() : string.Empty;
            }

            this._context = context;
            // The invariant culture is added to the data cultures, but Run skips it when writing
            // names.
            this._cultures = context.DataCultures.AppendUnique(CultureInfo.InvariantCulture);
        }

        #endregion

        #region Methods - Runtime

        /// <summary>
        /// Custom storage operation method which is executed before storage conversion.
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <param name="options">The converter options.</param>
        /// <returns>
        /// Indicates whether this entity will be evaluated.
        /// </returns>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Set once any tag is renamed. This becomes the result of the storage operation.
            var changed = false;
            // Only "OTX_TAG" entities that may be shown are searched, and no last-version
            // detection is done.
            var entities = storage.FindEntities(StorageUtility.YieldThis("OTX_TAG"), null, LastVersionStrategy.DoNotDetect, PermissionType.ShowElement);
            var defaultDataCulture = this._context?.DefaultDataCulture;

            foreach (var refinement in this._refinements)
            {
                // The first tag whose name in the default data culture equals the configured old
                // name is chosen; any later duplicates stay unchanged.
                var tag = entities.FirstOrDefault(t => t.GetAttributeValue<string>("AT_NAME", defaultDataCulture) == refinement.Key);
                if (tag != null)
                {
                    if (_reportRefine)
                    {
                        this.Report_FoundTagToRefineInDefaultCulture(options, defaultDataCulture, refinement, tag);
                    }
                }
                else
                {
                    // Fallback lookup that reads the name without a culture argument. It is used
                    // only when the default-culture lookup found nothing.
                    tag = entities.FirstOrDefault(t => t.GetAttributeValue<string>("AT_NAME") == refinement.Key);
                    if (_reportRefine && tag != null)
                    {
                        this.Report_FoundTagToRefineInAlternativeCulture(options, refinement, tag);
                    }
                    else if (_reportRefine && tag == null)
                    {
                        // A missing tag is logged as a warning and the refinement is skipped.
                        this.Report_FoundNoTagToRefine(options, refinement);
                    }
                }

                // The rename happens whether or not reporting is on. Reporting affects only the
                // log entries.
                if (tag != null)
                {
                    var LCIDs = new StringBuilder();
                    foreach (var culture in this._cultures)
                    {
                        // The invariant culture is left out, so the tag keeps its culture-neutral
                        // name value.
                        if (culture != CultureInfo.InvariantCulture)
                        {
                            // The new name overwrites any existing name in that culture.
                            tag.SetAttributeValue("AT_NAME", culture, refinement.Value);
                            // The LCIDs are gathered as a comma-separated list for the report. For
                            // example, de-DE and en-US give "1031, 1033".
                            if (this._reportRefine)
                            LCIDs.Append((LCIDs.Length > 0 ? ", " : "") + culture.LCID.ToString());
                        }
                    }

                    changed = true;

                    if (this._reportRefine)
                    {
                        // A found tag produces two entries: the found message, then this refined
                        // message listing the written cultures. Both carry the classification
                        // "FoundTagToRefineInAlternativeCulture", even when the tag was found in
                        // the default culture.
                        this.Report_FoundTagToRefineInAlternativeCulture(options, refinement, tag, LCIDs);
                    }
                }
            }

            // This is false when every configured tag name was missing or no refinements were
            // configured.
            return changed;
        }

        /// <summary>
        /// Reports the tag names for refining.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="refinement">The refinement.</param>
        private void Report_FoundNoTagToRefine(ConverterOptions options, KeyValuePair<string, string> refinement)
        {
            // Logs a Warning that names only the missing tag, because no entity is available.
            options?
                                        .ReportLog?
                                        .Log(ReportLogType.Warning, (!string.IsNullOrWhiteSpace(this._protocolPrefix) ? this._protocolPrefix + GROUP__REFINE_TAGS : GROUP__REFINE_TAGS), string.Format(MESSAGE__FOUND_NO_TAG_TO_REFINE, refinement.Key),
                                            new ReportLogMessageProperty("Classification", "FoundNoTagToRefine"),
                                            new ReportLogMessageProperty("Name", refinement.Key));
        }

        /// <summary>
        /// Reports the tag names for refining.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="refinement">The refinement.</param>
        /// <param name="tag">The tag.</param>
        private void Report_FoundTagToRefineInAlternativeCulture(ConverterOptions options, KeyValuePair<string, string> refinement, IEntity tag)
        {
            // The culture shown is that of the first name attribute whose value matches the old
            // name. If no attribute matches, the null-conditional gives null and the message shows
            // no culture.
            options?
                                        .ReportLog?
                                        .Log(ReportLogType.Information, (!string.IsNullOrWhiteSpace(this._protocolPrefix) ? this._protocolPrefix + GROUP__REFINE_TAGS : GROUP__REFINE_TAGS), string.Format(MESSAGE__FOUND_TAG_TO_REFINE, refinement.Key, tag.GetAttributes(new string[] { "AT_NAME" }).FirstOrDefault(a => a.Value.ToString() == refinement.Key)?.Culture.LCID),
                                            new ReportLogMessageProperty("Classification", "FoundTagToRefineInAlternativeCulture"),
                                            new ReportLogMessageProperty("RunTimeType", tag.GetEntityTypeDebuggingName()),
                                            new ReportLogMessageProperty("EntityType", tag.Type),
                                            !string.IsNullOrEmpty(tag.OriginKey) ? new ReportLogMessageProperty("OriginKey", tag.OriginKey) : null,
                                            !string.IsNullOrEmpty(tag.OriginApp) ? new ReportLogMessageProperty("OriginApp", tag.OriginApp) : null,
                                            new ReportLogMessageProperty("Name", tag.TryGetDebuggingName(true)));
        }

        /// <summary>
        /// Reports the tag names for refining.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="refinement">The refinement.</param>
        /// <param name="tag">The tag.</param>
        /// <param name="LCIDs">The string builder with lcids.</param>
        private void Report_FoundTagToRefineInAlternativeCulture(ConverterOptions options, KeyValuePair<string, string> refinement, IEntity tag, StringBuilder LCIDs)
        {
            // The message lists the cultures from the LCID builder. An empty builder gives an
            // empty culture list.
            options?
                                        .ReportLog?
                                        .Log(ReportLogType.Information, (!string.IsNullOrWhiteSpace(this._protocolPrefix) ? this._protocolPrefix + GROUP__REFINE_TAGS : GROUP__REFINE_TAGS), string.Format(MESSAGE__TAG_REFINED, refinement.Key, LCIDs.ToString()),
                                            new ReportLogMessageProperty("Classification", "FoundTagToRefineInAlternativeCulture"),
                                            new ReportLogMessageProperty("RunTimeType", tag.GetEntityTypeDebuggingName()),
                                            new ReportLogMessageProperty("EntityType", tag.Type),
                                            !string.IsNullOrEmpty(tag.OriginKey) ? new ReportLogMessageProperty("OriginKey", tag.OriginKey) : null,
                                            !string.IsNullOrEmpty(tag.OriginApp) ? new ReportLogMessageProperty("OriginApp", tag.OriginApp) : null,
                                            new ReportLogMessageProperty("Name", tag.TryGetDebuggingName(true)));
        }

        /// <summary>
        /// Reports the tag names for refining.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="defaultDataCulture">The default data culture.</param>
        /// <param name="refinement">The refinement.</param>
        /// <param name="tag">The tag.</param>
        private void Report_FoundTagToRefineInDefaultCulture(ConverterOptions options, CultureInfo defaultDataCulture, KeyValuePair<string, string> refinement, IEntity tag)
        {
            // The culture shown is the default data culture that was used for the lookup in Run.
            options?
                                        .ReportLog?
                                        .Log(ReportLogType.Information, (!string.IsNullOrWhiteSpace(this._protocolPrefix) ? this._protocolPrefix + GROUP__REFINE_TAGS : GROUP__REFINE_TAGS), string.Format(MESSAGE__FOUND_TAG_TO_REFINE, refinement.Key, defaultDataCulture.LCID),
                                            new ReportLogMessageProperty("Classification", "FoundTagToRefineInDefaultCulture"),
                                            new ReportLogMessageProperty("RunTimeType", tag.GetEntityTypeDebuggingName()),
                                            new ReportLogMessageProperty("EntityType", tag.Type),
                                            !string.IsNullOrEmpty(tag.OriginKey) ? new ReportLogMessageProperty("OriginKey", tag.OriginKey) : null,
                                            !string.IsNullOrEmpty(tag.OriginApp) ? new ReportLogMessageProperty("OriginApp", tag.OriginApp) : null,
                                            new ReportLogMessageProperty("Name", tag.TryGetDebuggingName(true)));
        }

        #endregion
    }
}
