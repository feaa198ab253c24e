/*
 * Fills the reason-for-revision attribute with "Initial" on released diagrams and items where it
 * is empty, as a storage-wide converter operation. A diagram or item type qualifies only if its
 * method definition holds the attribute as mandatory and its release cycle element type names that
 * same type as its version type. Run works only on an application-layer storage and needs a
 * release behaviour. It switches force validation off around the writes and back on at the end,
 * but only if it was on at entry.
 */
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class EnsureReasonForRevision : CustomStorageOperationBase
    {
        private const string  _reasonForRevisionAttributeType = "ATX_REASON_FOR_REVISION";

        private readonly IContext _context;

        private OperationSetting _settings;

        public EnsureReasonForRevision(IContext context, OperationSetting settings)
            : base()
        {
            _context = context;
            _settings = settings;
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            // Any other kind of storage returns false without being touched.
            if (!(context is ApplicationLayerStorage applicationLayerStorage))
            {
                return false;
            }

            var releaseBehaviour = _context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return false;
            }

            // The flag at entry is kept so that validation is re-enabled only when it was enabled
            // before; a storage that had it off is left off.
            var originalForceValidation = applicationLayerStorage.ForceValidation;
            if (originalForceValidation)
            {
                applicationLayerStorage.DisableForceValidation();
            }

            // A diagram type qualifies when its attribute types contain the reason attribute, that
            // attribute reference carries the Mandatory flag, and its release cycle element type
            // has a VersionType equal to the diagram type itself. A type whose element names a
            // different version type is left out.
            var applicableDiagramTypes = applicationLayerStorage.Context.Method.DiagramTypes
                .Where(dt => _reasonForRevisionAttributeType.In(dt.Value.AttributeTypes.Keys)
                             && applicationLayerStorage.Context.Method.GetAttributeTypeRef(dt.Key, _reasonForRevisionAttributeType).Kind.HasFlag(KindType.Mandatory))
                .Where(dt => releaseBehaviour.GetReleaseCycleElementType(dt.Key) != null
                             && releaseBehaviour.GetReleaseCycleElementType(dt.Key).VersionType == dt.Key);

            // Same selection as for diagrams, applied to item types.
            var applicableItemTypes = applicationLayerStorage.Context.Method.ItemTypes
                .Where(it => _reasonForRevisionAttributeType.In(it.Value.AttributeTypes.Keys)
                             && applicationLayerStorage.Context.Method.GetAttributeTypeRef(it.Key, _reasonForRevisionAttributeType).Kind.HasFlag(KindType.Mandatory))
                .Where(it => releaseBehaviour.GetReleaseCycleElementType(it.Key) != null
                             && releaseBehaviour.GetReleaseCycleElementType(it.Key).VersionType == it.Key);

            // The selected type keys are passed as a filter, so FindEntities returns only entities
            // of the qualifying types.
            var diagrams = applicationLayerStorage.FindEntities<IDiagram>(typeStringFilter: applicableDiagramTypes.Select(dt => dt.Key));
            var items = applicationLayerStorage.FindEntities<IItem>(typeStringFilter: applicableItemTypes.Select(it => it.Key));

            foreach (var diagram in diagrams)
            {
                // Only entities in the released state category get the default. A whitespace-only
                // value counts as empty and is replaced, while any other existing reason is kept.
                if (releaseBehaviour.IsInStateCategoryReleased(diagram) && string.IsNullOrWhiteSpace(diagram.GetAttributeValue<string>(_reasonForRevisionAttributeType, CultureInfo.InvariantCulture)))
                {
                    diagram.SetAttributeValue(_reasonForRevisionAttributeType, CultureInfo.InvariantCulture, "Initial");
                }
            }

            foreach (var item in items)
            {
                if (releaseBehaviour.IsInStateCategoryReleased(item) && string.IsNullOrWhiteSpace(item.GetAttributeValue<string>(_reasonForRevisionAttributeType, CultureInfo.InvariantCulture)))
                {
                    item.SetAttributeValue(_reasonForRevisionAttributeType, CultureInfo.InvariantCulture, "Initial");
                }
            }

            if (originalForceValidation)
            {
                applicationLayerStorage.EnableForceValidation();
            }

            return true;
        }
    }
}
