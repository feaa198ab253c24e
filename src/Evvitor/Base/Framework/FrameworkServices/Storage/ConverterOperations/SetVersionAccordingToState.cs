/*
 * Sets the major and minor version of a versioned entity to fit its release-cycle state, using the
 * context's release behaviour. Released entities move to a major version. Expired entities are
 * placed just below the lowest released version in their container. All other entities move to a
 * minor version. An entity whose version already fits its state is left alone, and each change is
 * written to the report log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class SetVersionAccordingToState : CustomEntityOperationBase
    {
        private readonly IContext _context;
        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;

        public SetVersionAccordingToState(IContext context, OperationSetting setting)
        {
            _context = context;
            _releaseBehaviour = _context?.Behaviours.ReleaseBehaviour;
        }

        /// <summary>
        /// Returns false for null or non-version entities and when no change is needed, and true
        /// after a version was set.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (entity == null || !_releaseBehaviour.IsVersionEntity(entity))
            {
                return false;
            }
            // desiredVersion is read even when TryGetVersion fails, so hasVersion guards the
            // "already fits" checks below.
            var hasVersion = _releaseBehaviour.TryGetVersion(entity, out var desiredVersion);
            var desiredMinorVersion = desiredVersion.Minor;
            var desiredMajorVersion = desiredVersion.Major;
            var currentState = _releaseBehaviour.GetCurrentState(entity);
            if (_releaseBehaviour.IsInStateCategoryReleased(entity))
            {
                // A released entity at minor 0, for example 3.0, already has a major version and
                // is left unchanged; 2.4 would be passed to IncrementMajorVersion.
                if (desiredMinorVersion == 0 && hasVersion)
                {
                    return false;
                }
                _releaseBehaviour.IncrementMajorVersion(entity);
            }
            else if (_releaseBehaviour.IsInStateExpired(entity))
            {
                if (!_releaseBehaviour.TryGetReleaseCycleElementType(entity.Type, out var releaseCycleElementType))
                {
                    return false;
                }
                // For types that support variants the sibling versions are gathered under the
                // version container, otherwise under the element container.
                var elementContainer = releaseCycleElementType.SupportsVariants ? _releaseBehaviour.GetVersionContainer(entity) : _releaseBehaviour.GetElementContainer(entity);
                var releaseCycleVersions = _releaseBehaviour.GetSubjacentVersionEntities(elementContainer);
                var releasedVersionFound = false;
                // Starts at the highest possible version so that the first released version found
                // becomes the minimum.
                var minReleaseMajorVersion = new Version(int.MaxValue, 0);
                // Maps each major number to the highest version seen with it; for example, 1.0,
                // 1.3 and 2.0 give {1: 1.3, 2: 2.0}.
                var releaseCycles = new Dictionary<int, Version>();
                foreach (var otherEntity in releaseCycleVersions)
                {
                    if (!_releaseBehaviour.TryGetVersion(otherEntity, out var otherVersion))
                    {
                        continue;
                    }
                    if (!releaseCycles.TryGetValue(otherVersion.Major, out var otherMajorVersionCycleMax))
                    {
                        releaseCycles.Add(otherVersion.Major, otherVersion);
                    }
                    else if (otherVersion > otherMajorVersionCycleMax)
                    {
                        releaseCycles[otherVersion.Major] = otherVersion;
                    }
                    // Every version counts toward the per-major maximum above, but only versions
                    // in the released state count toward the minimum.
                    if (_releaseBehaviour.GetCurrentState(otherEntity) != _releaseBehaviour.StateReleased)
                    {
                        continue;
                    }
                    releasedVersionFound = true;
                    if (otherVersion < minReleaseMajorVersion)
                    {
                        minReleaseMajorVersion = otherVersion;
                    }
                }
                if (releasedVersionFound)
                {
                    // An expired entity is placed one major below the lowest released version,
                    // after that major's last minor. With 3.0 as the lowest released version and a
                    // 2.2 present, the result is 2.3; with no 2.x present it is 2.0. With 1.0 as
                    // the lowest, the result is 0.1, or 0.5 if a 0.4 exists.
                    var newMajorVersion = minReleaseMajorVersion.Major - 1;
                    var newMinorVersion = newMajorVersion == 0 ? 1 : 0;
                    if (releaseCycles.TryGetValue(newMajorVersion, out var lastVersionOfDecrementedMajorVersion))
                    {
                        newMinorVersion = lastVersionOfDecrementedMajorVersion.Minor + 1;
                    }
                    StorageUtility.SetAttributeValue(entity, _releaseBehaviour.AttributeMajorVersion, CultureInfo.InvariantCulture, newMajorVersion, null);
                    StorageUtility.SetAttributeValue(entity, _releaseBehaviour.AttributeMinorVersion, CultureInfo.InvariantCulture, newMinorVersion, null);
                }
                else
                {
                    // When no sibling version is released, the expired entity is passed to
                    // IncrementMinorVersion.
                    _releaseBehaviour.IncrementMinorVersion(entity);
                }
            }
            else
            {
                // Any other state expects a minor version: an entity at 1.2 is left alone, while
                // 2.0 or an entity without a version is passed to IncrementMinorVersion.
                if (desiredMinorVersion != 0 && hasVersion)
                {
                    return false;
                }
                _releaseBehaviour.IncrementMinorVersion(entity);
            }

            // currentState was read before the change, while the logged version is read after it.
            options.ReportLog.Log(
                ReportLogType.Information,
                nameof(SetVersionAccordingToState),
                "Version was set",
                new ReportLogMessageProperty("originKey", entity.OriginKey),
                new ReportLogMessageProperty("version", _releaseBehaviour.GetVersion(entity).ToString()),
                new ReportLogMessageProperty("name", StorageUtility.GetDisplayName(entity, null)),
                new ReportLogMessageProperty("state", currentState));

            return true;
        }
    }
}
