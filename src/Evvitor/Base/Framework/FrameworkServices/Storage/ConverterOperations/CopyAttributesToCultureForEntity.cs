/*
 * Copies one attribute's value from a source culture into each target culture whose target
 * attribute is still blank, and can then delete the source attribute. The constructor fixes the
 * attribute types and the target cultures. It also fixes either a source culture or the rule for
 * choosing one, which DetermineSourceAndTargetCultures applies to each entity. Run turns off the
 * application layer storage's force validation for the whole copy and restores the previous state
 * in a finally block. An early return or an exception therefore still re-enables it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class CopyAttributesToCultureForEntity : CustomEntityOperationBase
    {
        private readonly string _sourceAttributeType;
        private readonly CultureInfo _sourceCulture;
        private readonly string _targetAttributeType;
        private readonly IEnumerable<CultureInfo> _targetCultures;
        private readonly bool _useFirstMaintainedCulture;
        private readonly bool _deleteInSourceCulture;
        private readonly IContext _context;

        public CopyAttributesToCultureForEntity(IContext context, OperationSetting settings)
        {
            _context = context;

            if (settings != null)
            {
                _useFirstMaintainedCulture = settings.TryGetValue("UseFirstMaintainedCulture", out var useFirstMaintainedCultureValue) && useFirstMaintainedCultureValue.ValueToBool();
                // SourceCulture is an LCID. A positive value is used directly, while 0 or a
                // missing key falls back to the default data culture. With
                // UseFirstMaintainedCulture set, the field is left null instead, so the culture is
                // chosen per entity.
                var sourceCultureValue = settings.TryGetValue("SourceCulture", out var tempValue) ? tempValue.ValueToInt() : 0;
                if (sourceCultureValue > 0)
                {
                    _sourceCulture = CultureInfo.GetCultureInfo(sourceCultureValue);
                }
                else if (!_useFirstMaintainedCulture)
                {
                    _sourceCulture = context.DefaultDataCulture;
                }

                // TargetCultures is split into separate LCID strings; entries that do not parse as
                // integers are logged as warnings and skipped, so the list may end up empty.
                var targetCultureValues = (settings.TryGetValue("TargetCultures", out tempValue) ? tempValue.SplitValueToHashSet() : Enumerable.Empty<string>());
                var tempTargetCultures = new List<CultureInfo>();
                foreach (var item in targetCultureValues)
                {
                    if (int.TryParse(item, out sourceCultureValue))
                    {
                        tempTargetCultures.Add(CultureInfo.GetCultureInfo(sourceCultureValue));
                    }
                    else
                    {
                        context.EventLog.LogEvent(this, TraceEventType.Warning, 0, "{LCID} is not a valid LCID. (CopyAttributesToCulture)", item);
                    }
                }
                // Whenever settings are given this list is assigned, even when empty. The
                // all-data-cultures fallback in DetermineSourceAndTargetCultures therefore applies
                // only when settings were null, and an empty list makes Run return false.
                _targetCultures = tempTargetCultures;

                _sourceAttributeType = settings.TryGetValue("SourceAttributeType", out tempValue) ? tempValue.Value : null;
                _targetAttributeType = settings.TryGetValue("TargetAttributeType", out tempValue) ? tempValue.Value : null;
                _deleteInSourceCulture = settings.TryGetValue("DeleteInSourceCulture", out tempValue) && tempValue.ValueToBool();
            }
        }

        /// <summary>
        /// Re-enables force validation only if SetForceValidation reported it was on before, so a
        /// storage that was already disabled stays disabled.
        /// </summary>
        private static void ResetForceValidation(ApplicationLayerStorage applicationLayerStorage, bool currentForceValidation)
        {
            if (currentForceValidation)
            {
                applicationLayerStorage?.EnableForceValidation();
            }
        }

        /// <summary>
        /// Returns the previous ForceValidation value after disabling it; a null storage yields
        /// false, so the matching ResetForceValidation does nothing.
        /// </summary>
        private static bool SetForceValidation(ApplicationLayerStorage applicationLayerStorage)
        {
            if (applicationLayerStorage == null)
            {
                return false;
            }

            var oldForceValidation = applicationLayerStorage.ForceValidation;
            applicationLayerStorage.DisableForceValidation();
            return oldForceValidation;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (string.IsNullOrWhiteSpace(_sourceAttributeType) || string.IsNullOrWhiteSpace(_targetAttributeType))
            {
                return false;
            }

            if (entity == null)
            {
                return false;
            }

            // Only an entity wrapped in EntityProxy exposes the storage whose validation is
            // switched; for any other entity the saved flag is false and nothing is toggled.
            var applicationLayerStorage = (entity as EntityProxy)?.Storage;
            var currentForceValidation = SetForceValidation(applicationLayerStorage);

            try
            {
                DetermineSourceAndTargetCultures(entity, out var sourceCulture, out var targetCultures);

                if (sourceCulture == null || targetCultures.IsEmpty())
                {
                    return false;
                }

                var entityChanged = false;
                var sourceAttribute = entity.GetAttribute(_sourceAttributeType, sourceCulture);

                if (sourceAttribute == null || sourceAttribute.Value == null)
                {
                    return false;
                }

                foreach (var targetCulture in targetCultures)
                {
                    // Existing non-blank target values are kept; only a null or whitespace target
                    // receives the source value.
                    if (string.IsNullOrWhiteSpace(entity.GetAttributeValue(_targetAttributeType, targetCulture, true)))
                    {
                        entity.SetAttributeValue(_targetAttributeType, targetCulture, sourceAttribute.Value);
                        entityChanged = true;
                    }
                }

                if (_deleteInSourceCulture)
                {
                    // The source attribute is kept when deleting it would remove the same
                    // attribute, that is, when the types match and the source culture is among the
                    // targets. Deletion does not set entityChanged and happens even when no target
                    // was filled.
                    if (!sourceCulture.In(targetCultures) || _sourceAttributeType != _targetAttributeType)
                    {
                        entity.Storage.Delete(sourceAttribute.PrimaryKey);
                    }
                }

                return entityChanged;
            }
            finally
            {
                ResetForceValidation(applicationLayerStorage, currentForceValidation);
            }
        }

        private void DetermineSourceAndTargetCultures(IEntity entity, out CultureInfo sourceCulture, out IEnumerable<CultureInfo> targetCultures)
        {
            sourceCulture = _sourceCulture;
            // A non-null value in the default data culture is preferred, then the first non-null
            // value in any culture.
            if (_useFirstMaintainedCulture)
            {
                var attributes = entity.GetAttributes(_sourceAttributeType.YieldThis());
                var firstAttribute = attributes.FirstOrDefault(a => a.Culture == _context.DefaultDataCulture && a.Value != null)
                                     ?? attributes.FirstOrDefault(a => a.Value != null);
                sourceCulture = firstAttribute?.Culture;
            }

            // If still unresolved, the invariant culture is used when it holds a value, otherwise
            // the default data culture.
            if (sourceCulture == null && entity.GetAttributeValue(_sourceAttributeType, CultureInfo.InvariantCulture) != null)
            {
                sourceCulture = CultureInfo.InvariantCulture;
            }

            if (sourceCulture == null)
            {
                sourceCulture = _context.DefaultDataCulture;
            }

            targetCultures = _targetCultures ?? _context.DataCultures.Except(_context.DefaultDataCulture.YieldThis());
        }
    }
}
