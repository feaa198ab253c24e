/*
 * Decides per item whether to release it or reopen it for editing, based on its own state and on
 * the diagrams that show it. Items already released or expired are made read-only and left alone.
 * Items in the show state or placed on a fixed diagram go to an embedded ChangeState operation
 * that targets the released state. All other items become editable with state AVT_IN_PROC, and
 * IsFixedEntity supplies the diagram test.
 */
using System;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class SetStateAndVersionAccordingToUsage : CustomEntityOperationBase
    {
        private readonly IContextService _contextService;
        private readonly string _preferedTransition;
        private ChangeState _changeStateConverter;
        private bool _changeSubjacent;
        private IContext _context;
        private bool _doNotIgnoreShow;
        private bool _ignoreConstraints;

        public SetStateAndVersionAccordingToUsage(IContext context, OperationSetting settings)
        {
            _context = context;
            _contextService = ServiceLocator.Current.GetService<IContextService>();
            // With null settings every flag stays false, including IgnoreConstraints, which
            // otherwise defaults to true when its key is missing.
            if (settings != null)
            {
                _doNotIgnoreShow = settings.TryGetValue("DoNotIgnoreShow", out var setting) ? setting.ValueToBool() : false;
                _ignoreConstraints = settings.TryGetValue("IgnoreConstraints", out setting) ? setting.ValueToBool() : true;
                _changeSubjacent = settings.TryGetValue("ChangeSubjacent", out setting) ? setting.ValueToBool() : false;
                _preferedTransition = settings.TryGetValue("PreferedTransition", out setting) ? setting.Value : null;
            }

            // The inner ChangeState is built once, always targets AVT_RELEASED and forwards the
            // flags read above.
            var changeStateSettings = new OperationSetting();
            changeStateSettings.Settings.Add(new KeyValueSetting() { Name = "TargetState", Value = "AVT_RELEASED" });
            changeStateSettings.Settings.Add(new KeyValueSetting() { Name = "IgnoreConstraints", Value = _ignoreConstraints ? "True" : "False" });
            changeStateSettings.Settings.Add(new KeyValueSetting() { Name = "ChangeSubjacent", Value = _changeSubjacent ? "True" : "False" });
            changeStateSettings.Settings.Add(new KeyValueSetting() { Name = "PreferedTransition", Value = _preferedTransition });
            _changeStateConverter = new ChangeState(changeStateSettings);
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (!(entity is IItem item))
            {
                return false;
            }

            var state = StorageUtility.GetAttributeValue<string>(item, "AT_STATE_1");
            // Already final: the item is locked for all edits and for diagram collection edits,
            // and false is returned.
            if ("AVT_RELEASED".Equals(state) || "AVTX_EXPIRED".Equals(state))
            {
                StorageUtility.SetAttributeValue(item, "application/x-attribute.readonly-context", System.Globalization.CultureInfo.InvariantCulture, ReadOnlyContext.All);
                StorageUtility.SetAttributeValue(item, "application/x-attribute.readonly-collection-context", System.Globalization.CultureInfo.InvariantCulture, ReadOnlyCollectionContext.Diagram);
                return false;
            }

            var majorVersion = StorageUtility.GetAttributeValue<int>(item, "AT_MAJOR_VERSION");
            var minorVersion = StorageUtility.GetAttributeValue<int>(item, "AT_MINOR_VERSION");
            // Center shapes are skipped, so the item counts as fixed only through diagrams where
            // it appears as an ordinary shape.
            var fixedInDiagram = item.GetShapes().Any(shape => !shape.IsCenterShape() && IsFixedEntity(shape.Diagram));
            if (!fixedInDiagram && _context?.Behaviours?.ReleaseBehaviour?.IsVersionEntity(item) == true)
            {
                // For version entities the version container is tried first, then the element
                // container; its shapes count even when they are center shapes.
                var element = _context.Behaviours.ReleaseBehaviour.GetVersionContainer(item) ?? _context.Behaviours.ReleaseBehaviour.GetElementContainer(item);
                if (element != null)
                {
                    fixedInDiagram = element.GetShapes().Where(shape => IsFixedEntity(shape.Diagram)).IsNotEmpty();
                }
            }
            if ("AVTX_SHOW".Equals(state) || fixedInDiagram)
            {
                // The ChangeState result is not used; this branch still returns true.
                _changeStateConverter.Run(item, options);
            }
            else
            {
                // For a proxy, the edits go to its origin item.
                var itemToEdit = (item as ItemProxy)?.OriginItem ?? item;
                StorageUtility.SetAttributeValue(itemToEdit, "application/x-attribute.readonly-context", System.Globalization.CultureInfo.InvariantCulture, ReadOnlyContext.None);
                StorageUtility.SetAttributeValue(itemToEdit, "application/x-attribute.readonly-collection-context", System.Globalization.CultureInfo.InvariantCulture, ReadOnlyCollectionContext.None);
                StorageUtility.SetAttributeValue(itemToEdit, "AT_MAJOR_VERSION", System.Globalization.CultureInfo.InvariantCulture, majorVersion);
                // The minor version is at least 1: 0 becomes 1 and 3 stays 3, while the major
                // version is written back unchanged.
                StorageUtility.SetAttributeValue(itemToEdit, "AT_MINOR_VERSION", System.Globalization.CultureInfo.InvariantCulture, Math.Max(1, minorVersion));
                StorageUtility.SetAttributeValue(itemToEdit, "AT_STATE_1", System.Globalization.CultureInfo.InvariantCulture, "AVT_IN_PROC");
            }

            return true;
        }

        /// <summary>
        /// Association diagrams are judged by the entity they belong to, so such a diagram is fixed
        /// when its element is.
        /// </summary>
        private bool IsFixedEntity(IEntity entity)
        {
            if (entity is IDiagram diagram && diagram.IsAssociationDiagram() && diagram.TryGetEntityFromAssociationDiagram(out var element))
            {
                entity = element;
            }

            var state = StorageUtility.GetAttributeValue<string>(entity, "AT_STATE_1");
            // The show state counts as fixed only when DoNotIgnoreShow is set.
            return "AVT_RELEASED".Equals(state) || "AVTX_READY_FOR_RELEASE".Equals(state) || "AVTX_EXPIRED".Equals(state) || (_doNotIgnoreShow && "AVTX_SHOW".Equals(state));
        }
    }
}
