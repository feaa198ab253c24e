/*
 * Calls the release behaviour's corona fixation for version entities whose AT_STATE_1 value equals
 * a configured state. The constructor reads the version types, the state and the action from
 * settings. It also captures the current user once, so every run fixates as that user. The
 * single-entity run checks type, state and mode in turn. The storage run needs configured types
 * and a parsed mode, then searches items and diagrams without a permission check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	public class FixateCoronaElementsBasedOnVersionElementState : CustomOperationBase
	{
		#region Fields

		private const string StateAttribute = "AT_STATE_1";
		private readonly IContext _context;
		private readonly ReleaseCycleBehaviourBase.FixateMode? _mode;
		private readonly IUser _user;
		private readonly string _versionState;
		private readonly IEnumerable<string> _versionTypes;
		#endregion

		#region Constructor
		public FixateCoronaElementsBasedOnVersionElementState(IContext context, SettingsBase settings)
		{
			_context = context;
			_user = _context.Storage.CurrentUserEntity;
			_versionTypes = settings.TryGetValue("VersionTypes", out var versionTypesSetting)
							? versionTypesSetting.SplitValueToHashSet()
							: Enumerable.Empty<string>();
			_versionState = settings.TryGetValue("VersionState", out var versionStateSetting)
							? versionStateSetting.Value
							: "";
			var actionToTake = settings.TryGetValue("ActionToTake", out var actionSetting)
							? actionSetting.Value
							: "";
			// An absent or unparsable ActionToTake, such as the empty default, leaves the mode
			// null, and both runs then return false.
			_mode = Enum.TryParse(actionToTake, out ReleaseCycleBehaviourBase.FixateMode mode)
							? mode
							: (ReleaseCycleBehaviourBase.FixateMode?)null;
		}
		#endregion

		#region Methods

		#region Overriden
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			// With no types configured this run accepts any type, whereas the storage run returns
			// false.
			if (!_versionTypes.IsEmpty()) {
				if (!_versionTypes.Contains(entity?.Type))
				return false;}

			// This is an ordinal match. If VersionState is unset the expected value is empty, and
			// an entity with no state value does not match it, since null never equals an empty
			// string here.
			if(!string.Equals(_versionState,
								entity?.GetAttributeValue<string>(StateAttribute, CultureInfo.InvariantCulture),
								StringComparison.Ordinal)) {
				return false;
			}

			if (!_mode.HasValue) {
				return false;
			}
			_context.Behaviours.ReleaseBehaviour.FixateCoronaObjects(entity, _user, _mode.Value);
			return true;
		}

		public override bool Run(IStorage storage, ConverterOptions options)
		{
			if (_versionTypes.IsEmpty() || !_mode.HasValue) {
				return false;
			}

			var items = storage.FindEntities(new[] { typeof(IItem), typeof(IDiagram) },
											typeStringFilter: _versionTypes,
											attributeTypeStringFilter: new[] { StateAttribute },
											cultureFilter: new[] { CultureInfo.InvariantCulture },
											searchPattern: _versionState,
											permissionType: PermissionType.None);
			foreach (var item in items) {
				_context.Behaviours.ReleaseBehaviour.FixateCoronaObjects(item, _user, _mode.Value);
			}
			return true;
		}
		#endregion

		#endregion
	}
}
