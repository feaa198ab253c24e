/*
 * Rewrites shape references in the stored SVG and editor XML of element types that use the
 * hierarchy layout and have a "LegacyDetailed" layout. Each referenced entity key is replaced with
 * the origin key of that entity's release container. Run queries entities whose attributes contain
 * the shape-id marker and passes both attribute strings through the same regex replacement. It
 * writes both back when either changed, and it returns whether any entity was updated.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

// ReSharper disable once CheckNamespace
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    [Obsolete("Old converter should not be used anymore")]
    public class FixVersionKeysInEditorGraphicForHierarchicalLayouts : CustomStorageOperationBase
    {
        private readonly IContext _context;
        private readonly Regex    _regex;

        public FixVersionKeysInEditorGraphicForHierarchicalLayouts(IContext context,
            OperationSetting settings)
        {
            _context = context;
            // Two alternatives are matched: a javascript ShapeClick call with a one-digit suffix,
            // and a data-pz-shape-id attribute with one or more digits; both capture the key under
            // the same group name "guid" so the replacer can read it either way.
            _regex = new Regex(@"(""javascript:parent.DiagramEditor_ShapeClick\(&quot;RenderInternKey_(?<guid>[a-fA-F0-9\-]+)_\d&quot;\)"")|(data-pz-shape-id=""RenderInternKey_(?<guid>[a-fA-F0-9\-]+)_\d+"")");
        }
        
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // The type qualifies only if its layout configuration has "LegacyDetailed" and the
            // rule set's element type names "HierarchyLayout"; a type unknown to the rule set
            // yields null and is excluded.
            var types = _context.LayoutConfig.Types.Where(x => x.Value.Layouts.ContainsKey("LegacyDetailed") && _context.RuleSet.GetElementType(x.Key)?.LayoutName == "HierarchyLayout").Select(x => x.Key);
            var entities    = storage.UseFindArgs().WithTypeStrings(types).Filter(Or.Combine(
                new ViewAttributeFilter("application/x-attribute.rendered-svg.Fixed", "data-pz-shape-id=\"RenderInternKey_", ViewAttributeFilter.ViewAttributeFilterOperator.Contains),
                new ViewAttributeFilter("application/x-attribute.editor-xml"        , "data-pz-shape-id=\"RenderInternKey_", ViewAttributeFilter.ViewAttributeFilterOperator.Contains)
            )).Execute();

            var changed = false;
            foreach (var entity in entities)
            {
                var svg    = StorageUtility.GetAttributeValue<string>(entity, "application/x-attribute.rendered-svg.Fixed", System.Globalization.CultureInfo.InvariantCulture);
                var xml    = StorageUtility.GetAttributeValue<string>(entity, "application/x-attribute.editor-xml", System.Globalization.CultureInfo.InvariantCulture);
                var replSvg = ReplaceReferencedVersionKeysWithContainerKeys(storage, svg);
                var replXml = ReplaceReferencedVersionKeysWithContainerKeys(storage, xml);
                // Both attributes are written together even when only one of them changed.
                if (replSvg != svg || replXml != xml)
                {
                    StorageUtility.SetAttributeValue(entity, "application/x-attribute.rendered-svg.Fixed"      , replSvg);
                    StorageUtility.SetAttributeValue(entity, "application/x-attribute.editor-xml"              , replXml);
                    changed = true;
                }
            }

            return changed;
        }

        private string ReplaceReferencedVersionKeysWithContainerKeys(IStorage storage, string value)
        {
            // A missing attribute passes through as null, so it compares equal afterwards and does
            // not count as a change.
            if (value == null) return value;
            return _regex.Replace(value, m =>
            {
                var guid = m.Groups["guid"].Value;
                // Any match whose key is empty or does not load an entity is kept verbatim.
                if (string.IsNullOrEmpty(guid)) return m.Value;
                var referenced = StorageUtility.LoadByOriginKey<IEntity>(storage, guid);
                if (referenced == null) return m.Value;
                var container = _context.Behaviours.ReleaseBehaviour.GetElementContainer(referenced);
                // Only the key inside the match is swapped, keeping the prefix and numeric suffix,
                // e.g. "RenderInternKey_<key>_3" keeps "_3"; an entity with no container keeps its
                // own origin key.
                return m.Value.Replace(guid, (container ?? referenced).OriginKey);
            });
        }
    }
}
