/*
 * Clears the background colour of diagrams, either around a single entity or across a whole
 * storage, skipping diagram types listed in the "ExcludeDiagramTypes" setting. Both Run overloads
 * collect diagrams, drop excluded types and hand each remaining diagram to PerformConversion. They
 * return true if at least one diagram changed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class ResetDiagramBackground : CustomOperationBase
    {
        /// <summary>
        /// Empty by default, so with null settings or no such setting nothing is excluded.
        /// </summary>
        private readonly HashSet<string> _excludeDiagramTypes = new HashSet<string>();

        public ResetDiagramBackground(OperationSetting settings)
        {
            if (settings != null)
            {
                _excludeDiagramTypes = settings.TryGetValue("ExcludeDiagramTypes", out KeyValueSetting setting)
                                     ? setting.SplitValueToHashSet()
                                     : new HashSet<string>();
            }
        }

        /// <summary>
        /// An item contributes its linked diagrams, a shape its own diagram, a diagram itself, and
        /// a folder its child diagrams. Any other entity yields no diagrams and returns false.
        /// </summary>
        public override bool Run(IEntity context, ConverterOptions options)
        {
            var allDiagrams = Enumerable.Empty<IDiagram>();

            if (context is IItem item)
            {
                allDiagrams = item.GetLinkedDiagrams();
            }
            else if (context is IShape shape)
            {
                allDiagrams = StorageUtility.YieldThis(shape.Diagram);
            }
            else if (context is IDiagram diagram)
            {
                allDiagrams = StorageUtility.YieldThis(diagram);
            }
            else if (context is IFolder folder)
            {
                allDiagrams = folder.GetChildDiagrams();
            }

            // A null diagram is looked up as an empty type string, so the filter itself does not
            // throw on it.
            var matchedDiagrams = allDiagrams.Where(x => !_excludeDiagramTypes.Contains(x?.Type ?? string.Empty));

            bool result = false;
            // Every matched diagram is converted; the loop does not stop at the first change.
            foreach (var matchedDiagram in matchedDiagrams)
            {
                if (PerformConversion(matchedDiagram))
                {
                    result = true;
                }
            }

            return result;
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            var allDiagrams = context.GetAllDiagrams();
            var matchedDiagrams = allDiagrams.Where(x => !_excludeDiagramTypes.Contains(x?.Type ?? string.Empty));

            bool result = false;
            foreach (var item in matchedDiagrams)
            {
                if (PerformConversion(item as IDiagram))
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// A diagram whose colour is already Color.Empty is left alone and counts as unchanged; any
        /// other colour is replaced with Color.Empty.
        /// </summary>
        private bool PerformConversion(IDiagram diagram)
        {
            if (diagram.BackColor == Color.Empty)
            {
                return false;
            }

            diagram.BackColor = Color.Empty;

            return true;
        }
    }
}
