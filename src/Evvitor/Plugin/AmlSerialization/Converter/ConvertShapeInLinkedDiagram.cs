/*
 * For an item, changes the type of each shape that represents it on its linked diagrams from one
 * configured type to another. The constructor reads From and To; Run collects the item's linked
 * diagrams, drops association diagrams, gathers the item's shapes from each and passes every shape
 * to PerformConversion, returning true if any shape changed.
 */
using System;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    internal class ConvertShapeInLinkedDiagram : CustomEntityOperationBase
    {
        private readonly string _from;
        private readonly string _to;

        public ConvertShapeInLinkedDiagram(AmlOperationSetting settings)
        {
            if(settings != null)
            {
                _from = settings.TryGetValue("From", out var setting) ? setting.Value : null;
                _to = settings.TryGetValue("To", out setting) ? setting.Value : null;
            }
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            // Only items are handled; a missing From or To makes the run a no-op.
            if(context == null || !(context is IItem) || string.IsNullOrEmpty(_from) || string.IsNullOrEmpty(_to))
            {
                return false;
            }

            var item = (IItem)context;
            var storage = item.Storage;

            var diagrams = item.GetLinkedDiagrams().ExcludeAssociationDiagrams();
            if(diagrams.IsEmpty())
            {
                return false;
            }

            var shapes = diagrams.SelectMany(x => x.GetShapesOf(item));
            if(shapes.IsEmpty())
            {
                return false;
            }

            var changed = false;
            foreach(var shape in shapes)
            {
                // Every shape must be visited, so the loop does not stop at the first change.
                if(PerformConversion(shape))
                {
                    changed = true;
                }
            }

            return changed;
        }

        private bool PerformConversion(IShape shape)
        {
            // The match ignores case, so a From of "abc" also converts shapes typed "ABC"; the new
            // type is written exactly as configured.
            if(shape.Type.Equals(_from, StringComparison.OrdinalIgnoreCase))
            {
                shape.Type = _to;
                return true;
            }

            return false;
        }
    }
}
