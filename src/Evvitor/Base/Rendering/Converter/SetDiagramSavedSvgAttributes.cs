/*
 * Storage conversion operation that renders diagrams to SVG and stores the markup in
 * culture-specific diagram attributes, one per renderer and editing mode. The constructor reads
 * diagram types, LCIDs, renderer keys and a keep-existing flag from the operation settings. Either
 * Run overload collects diagrams, from an entity's related diagrams or from a storage-wide query.
 * It narrows the storage's data cultures to the configured LCIDs when any are given, then passes
 * each diagram to PerformConversion. Both overloads return true when at least one attribute was
 * written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using DiagramHelper = Evvitor.Base.Framework.FrameworkServices.Utilities.DiagramHelper;

namespace Evvitor.Base.Rendering.Converter
{
    public class SetDiagramSavedSvgAttributes : CustomOperationBase
    {
        private const string FIXED_RENDER_KEY = "Fixed";

        // ReSharper disable FieldCanBeMadeReadOnly.Local
        private readonly IContext _context;
        private readonly HashSet<string> _diagramTypes;
        private readonly bool _keepExistingAttributes;
        /// <summary>
        /// Every combination is rendered once with the editing-mode flag set and once without; the
        /// attribute type is derived from the renderer key together with this flag.
        /// </summary>
        private readonly List<bool> _allIsInEditingModes = new List<bool> { true, false };

        // ReSharper restore FieldCanBeMadeReadOnly.Local

        private IEnumerable<int> _lcids;

        private HashSet<string> _renderers;

        public SetDiagramSavedSvgAttributes(IContext context, OperationSetting settings)
        {
            _context = context;

            if(settings != null)
            {
                KeyValueSetting setting;
                _diagramTypes = settings.TryGetValue("DiagramTypes", out setting)
                    ? setting.SplitValueToHashSet()
                    : new HashSet<string>();

                _lcids = settings.TryGetValue("Lcids", out setting) ? setting.GetValues<int>() : Enumerable.Empty<int>();

                _renderers = settings.TryGetValue("Renderers", out setting)
                    ? setting.SplitValueToHashSet()
                    : new HashSet<string>();

                bool keepExistingAttributes;

                // Only a value that parses as true enables keeping; a missing or unparsable
                // setting leaves the flag false.
                _keepExistingAttributes = settings.TryGetValue("KeepExistingAttribute", out setting) &&
                                          bool.TryParse(setting.Value, out keepExistingAttributes) &&
                                          keepExistingAttributes;
            }
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            var diagrams = Enumerable.Empty<IDiagram>();
            if(context is IItem item)
            {
                diagrams = item.GetLinkedDiagrams();
            }
            else if(context is IShape shape)
            {
                diagrams = shape.Diagram.YieldThis();
            }
            else if(context is IDiagram diagram)
            {
                diagrams = diagram.YieldThis();
            }
            else if(context is IFolder folder)
            {
                diagrams = folder.GetChildDiagrams();
            }

            IEnumerable<CultureInfo> cultures = context.Storage.GetDataCultures();
            if(_lcids.IsNotEmpty())
            {
                cultures = cultures.Intersect(_lcids.Select(lcid => CultureInfo.GetCultureInfo(lcid)));
            }

            // Only diagrams whose type is listed are processed, so with no configured types
            // nothing matches; a diagram without a type is matched as the empty string.
            var allDiagramsToProcess = diagrams.Where(x => _diagramTypes.Contains(x.Type ?? string.Empty));
            var result = false;
            foreach(IDiagram diagram in allDiagramsToProcess)
            {
                if(PerformConversion(diagram, cultures))
                {
                    result = true;
                }
            }

            return result;
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            // The last filter mode is Include when diagram types are configured and Ignore when
            // none are. A query that fails to execute leaves the list empty, and the run returns
            // false.
            var query = new EntityQuery(typeof(IDiagram).YieldThis(), null, _diagramTypes, null, null, null, null, null,
                LastVersionStrategy.DoNotDetect, SearchArgsFilterMode.Include, SearchArgsFilterMode.Ignore,
                _diagramTypes.IsNotEmpty() ? SearchArgsFilterMode.Include : SearchArgsFilterMode.Ignore);
            IEnumerable<IEntity> allDiagrams = Enumerable.Empty<IEntity>();
            if(context.Execute(query))
            {
                allDiagrams = query.SearchResult;
            }

            IEnumerable<CultureInfo> cultures = context.GetDataCultures();
            if(_lcids.IsNotEmpty())
            {
                cultures = cultures.Intersect(_lcids.Select(lcid => CultureInfo.GetCultureInfo(lcid)));
            }

            var result = false;
            foreach(IEntity diagram in allDiagrams)
            {
                if(PerformConversion(diagram as IDiagram, cultures))
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the available layouts into a new dictionary so removals leave the source
        /// untouched, always drops the Fixed layout, and keeps only the configured renderer keys
        /// when some are given. The keys are snapshot with ToList because entries are removed
        /// during the loop.
        /// </summary>
        private IDictionary<string, Framework.FrameworkServices.Configuration.LayoutConfiguration.LayoutRef> GetRendererKeys(IDiagram diagram)
        {
            var renderers = new Dictionary<string, Framework.FrameworkServices.Configuration.LayoutConfiguration.LayoutRef>(
                RenderingUtility.GetAvailableLayouts(diagram, _context));

            renderers.TryRemove(FIXED_RENDER_KEY);

            if(_renderers?.IsNotEmpty() == true)
            {
                foreach(string definedRenderer in renderers.Keys.ToList())
                {
                    if(!_renderers.Contains(definedRenderer))
                    {
                        renderers.TryRemove(definedRenderer);
                    }
                }
            }

            return renderers;
        }

        private bool PerformConversion(IDiagram diagram, IEnumerable<CultureInfo> cultures)
        {
            if(diagram == null)
            {
                return false;
            }

            var anythingConverted = false;
            // The renderer lookup is re-evaluated for each editing mode and culture pair. Example:
            // two modes, three cultures and two renderers give twelve render calls per diagram,
            // fewer when existing values are kept.
            foreach(var isInEditingMode in _allIsInEditingModes)
            foreach(CultureInfo culture in cultures)
            foreach(Framework.FrameworkServices.Configuration.LayoutConfiguration.LayoutRef rendererRef in this.GetRendererKeys(diagram).Values)
            {
                string type = RenderingUtility.GetRelatedSvgAttributeType(rendererRef.Key, isInEditingMode);
                string alreadyExistingValue = diagram.GetAttributeValue<string>(type, culture);
                // With the keep flag set, any non-blank stored value blocks re-rendering of that
                // combination; without it the combination is rendered and compared.
                if(_keepExistingAttributes && !string.IsNullOrWhiteSpace(alreadyExistingValue))
                {
                    continue;
                }

                Stream renderedStream = null;
                try
                {
                    renderedStream = RenderingUtility.RenderToStream(diagram, "SVG", culture, rendererRef.Key,
                        isInEditingMode, true);
                    if(renderedStream == null)
                    {
                        continue;
                    }

                    var sr = new StreamReader(renderedStream);
                    var val = sr.ReadToEnd();
                    // Disposing the reader also disposes the rendered stream; the Close in finally
                    // covers paths where rendering or reading threw first.
                    sr.Dispose();
                    // Writing only when the SVG text differs means a re-run over unchanged
                    // diagrams reports no conversion.
                    if(string.IsNullOrEmpty(alreadyExistingValue) || !alreadyExistingValue.Equals(val))
                    {
                        DiagramHelper.SetStringToFileRelatedAttribute(diagram, type, culture, val, "svg");
                        anythingConverted = true;
                    }
                }
                catch(Exception e)
                {
                    // A failure is logged with the diagram's origin key and the loop continues
                    // with the next combination, so one failing render does not stop the others.
                    LoggingUtility.LogException(diagram.GetEventLog(),
                        e, 0, "At diagram with origin key " + diagram.OriginKey,
                        System.Diagnostics.TraceEventType.Error);
                }
                finally
                {
                    renderedStream?.Close();
                }
            }

            return anythingConverted;
        }
    }
}
