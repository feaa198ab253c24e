using System;
using System.Collections.Immutable;
using System.Linq;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using FrameworkServices = Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
	/// <summary>
	/// 	Service for determining mandatory logic of a release cycle using predefined attribute types.
	///     This behaviour should be always used to determine deletion rules and read only state of an element.
	/// 
	/// 	The following releaseCycleBehaviourSettings are available:
	/// </summary>
	/// <releaseCyclesBehaviourSettings name="StateReadyForRelease">
	///		<type>string</type>
	///		<default>AT_VALID_UNTIL</default>
	///		<description>The value of this attribute determines, if an entity is ready for release (informative)</description>
	/// </releaseCyclesBehaviourSettings>
	/// <releaseCyclesBehaviourSettings name="EditorAttribute">
	///		<type>string</type>
	///		<default>ATX_AUTHOR</default>
	///		<description>Attribute ID of the attribute, that contains the process editor</description>
	/// </releaseCyclesBehaviourSettings>
	public class ReleaseBehaviour : ReleaseCycleBehaviourBase
	{
		#region Internal Declarations

		private const string APPLICATION_ATTRIBUTE_STATE_EXPIRED_COUNTER = "application/x-attribute.state-expired-counter";
		private const string APPLICATION_ATTRIBUTE_STATE_READYFORRELEASE_COUNTER = "application/x-attribute.state-readyforrelease-counter";
		private const string APPLICATION_ATTRIBUTE_STATE_RELEASED_COUNTER = "application/x-attribute.state-released-counter";

		#endregion

		#region Constructors

		/// <summary>
		///   Initializes a new <i>ReleaseBehaviour</i> instance.
		/// </summary>
		/// <param name="context">
		///   An item context to check deletion state against.
		/// </param>
		/// <param name="settings">A <see cref="ReleaseCycleBehaviourSetting"/> containing rule related configuration.</param>
		public ReleaseBehaviour(IContext context, ReleaseCycleBehaviourSetting settings) : base(context, settings)
		{
			this.InitializeSettings(settings);
		}

		#endregion

		#region Properties

		/// <summary>
		///   Gets the ID of the attribute, that contains the process editor.
		/// </summary>
		public string AttributeProcessEditor { get; private set; }
		/// <summary>
		/// Gets the id of the attribute that represents the following release date
		/// </summary>
		public string StateReadyForRelease { get; private set; }

		#endregion

		#region Public Methods

		/// <summary>
		///		method to determine if a given entity can be deleted
		/// </summary>
		/// <param name="token">the ContextToken</param>
		/// <param name="entity">the entity to be checked</param>
		public override DeletionMode CanDelete(ContextToken token, IEntity entity)
		{
			if (token == null)
			{
				throw new ParameterException("token", "CanDelete");
			}
			if (entity == null)
			{
				throw new ParameterException("entity", "CanDelete");
			}

			DeletionMode deletionMode;
			// Privileged users may delete element containers outright, before any read-only or
			// state check applies.
			if (CanDeletePrivileged(token, entity, out deletionMode) == true)
			{
				return deletionMode;
			}

			var processInAdminMode = token.FacetView.DataSource is IAdminDataSource &&
				UserUtility.IsValidByRoles(token.FacetView, token);

			// A read-only entity can still be deleted in admin mode, which then widens the allowed
			// states in GetDeletionMode.
			if (IsReadOnly(entity))
			{
				if (!processInAdminMode)
				{
					return DeletionMode.None;
				}
				processInAdminMode = true;
			}

			return this.GetDeletionMode(token, entity, processInAdminMode);
		}

		/// <summary>
		///		override method to determine if a given entity is readonly with business logic
		/// </summary>
		/// <param name="entity">the entity to be checked</param>
		public override bool IsReadOnly(IEntity entity)
		{
			if (entity == null)
			{
				return false;
			}

			// Entities outside release management are read-only only when their collection context
			// includes All.
			if (!IsUnderReleaseManagement(entity))
			{
				return StorageUtility.GetReadOnlyCollectionContext(entity).In(ReadOnlyCollectionContext.All);
			}

			// Ready for release, released and expired versions cannot be edited.
			return this.IsInStates(entity, new string[] { StateReadyForRelease, StateReleased, StateExpired });
		}

		#endregion

		#region Protected Methods

		/// <summary>
		///		Initializes <i>ReleaseCycleBehaviourBase</i> with data from a <i>ReleaseCycleBehaviourSetting</i>.
		/// </summary>
		/// <param name="settings">
		///   A <c>ReleaseCycleBehaviourSetting</c> containing all rule related configuration.</param>
		protected void InitializeSettings(ReleaseCycleBehaviourSetting settings)
		{
			if (settings == null)
			{
				return;
			}

			KeyValueSetting keyValue;

			// Missing settings fall back to AT_VALID_UNTIL and ATX_AUTHOR. With null settings both
			// properties stay null.
			StateReadyForRelease = settings.TryGetValue("StateReadyForRelease", out keyValue) ? keyValue.Value : "AT_VALID_UNTIL";
			AttributeProcessEditor = settings.TryGetValue("EditorAttribute", out keyValue) ? keyValue.Value : "ATX_AUTHOR";
		}

		#endregion

		#region Private Methods

		private bool CanDeletePrivileged(ContextToken token, IEntity entity, out DeletionMode deletionMode)
		{
			deletionMode = DeletionMode.None;

			if (token == null || !token.User.IsPrivileged)
			{
				return false;
			}

			if (IsElementContainer(entity))
			{
				deletionMode = DeletionMode.ElementContainer;
				return true;
			}

			return false;
		}

		/// <summary>
		/// if an entity may be deleted this method returns the deletion mode. 
		/// </summary>
		private DeletionMode GetDeletionMode(ContextToken token, IEntity entity, bool evaluateSpecialDeletionMode)
		{
			var elementType = GetReleaseCycleElementType(entity);
			if (elementType == null)
			{
				return DeletionMode.Single;
			}

			// In admin mode every release state permits deletion and none restricts it. Otherwise
			// only versions still in process may be deleted.
			var allowingStates = evaluateSpecialDeletionMode
				? new string[] { StateInProcess, StateInReview, StateReadyForRelease, StateReadyForRelease, StateReleased, StateInEffect, StateExpired }
				: new string[] { StateInProcess };

			var restrictingStates = evaluateSpecialDeletionMode
				? new string[] { }
				: new string[] { StateReadyForRelease, StateReleased, StateInEffect };

			var elementContainer = GetElementContainer(entity);
			var allVersionContainers = GetVersionContainers(elementContainer);
			var versionContainer = GetVersionContainer(entity);
			var allVersionEntities = GetSubjacentVersionEntities(entity);

			// A single version in a restricting state blocks deletion of the whole selection.
			if (allVersionEntities.Any(e => IsInStates(e, restrictingStates)))
			{
				return DeletionMode.None;
			}

			var visibleAllVersionEntities = allVersionEntities.WithPermissions(this, token.User);

			// When the user cannot see every subjacent version, deleting could remove versions
			// hidden from them, so deletion is refused.
			if (allVersionEntities.Count() != visibleAllVersionEntities.Count())
			{
				return DeletionMode.None;
			}

			if (elementType.IsElementContainer(entity) && allVersionEntities.All(e => IsInStates(e, allowingStates)))
			{
				return DeletionMode.ElementContainer;
			}

			// A version container holding only master versions may be removed together with its
			// element container, but only when it is the sole version container.
			if (elementType.IsVersionContainer(entity) && allVersionEntities.All(e => IsMaster(e) && IsInStates(e, allowingStates)) && allVersionContainers.Count() == 1)
			{
				return DeletionMode.ElementContainer;
			}
			else if (elementType.IsVersionContainer(entity) && allVersionEntities.All(e => !IsMaster(e) && IsInStates(e, allowingStates)))
			{
				// With other version containers remaining, only this version container goes. If it
				// is the sole one, the element container goes with it.
				return allVersionContainers.Count() != 1 ? DeletionMode.VersionContainer : DeletionMode.ElementContainer;
			}

			// The checks below run from the most to the least inclusive mode. Their order decides
			// which mode wins when several conditions hold.
			if (IsUnderReleaseManagement(entity) && (elementType.IsVersionEntity(entity) || IsMaster(entity)))
			{
				if (!IsInStates(entity, allowingStates))
				{
					return DeletionMode.None;
				}

				// the selected entity is not part of a container
				if (elementContainer == null)
				{
					return DeletionMode.Version;
				}

				// last entity of the only existing version container can be deleted as element container => that will also destroy the version container
				if (allVersionContainers.Count() == 1 && GetSubjacentVersionEntities(versionContainer).Count() == 1)
				{
					return DeletionMode.ElementContainer;
				}

				// last master entity of a version container, but too many version containers => can't delete
				if (IsMaster(entity) && allVersionContainers.Count() > 1 && GetSubjacentVersionEntities(versionContainer).Count() == 1)
				{
					return DeletionMode.None;
				}

				// no version container type => element container deletion allowed
				if (!elementType.HasVersionContainerType && GetSubjacentVersionEntities(elementContainer).Count() == 1)
				{
					return DeletionMode.ElementContainer;
				}

				// last entity in the element version => can only be deleted together with the version
				if (GetSubjacentVersionEntities(versionContainer).Count() == 1)
				{
					return DeletionMode.VersionContainer;
				}

				// there are more versions, so this one may be deleted
				return DeletionMode.Version;
			}
			else if (IsUnderVisibilityManagement(entity) && elementType.IsVersionEntity(entity))
			{
				if (!elementType.HasElementContainerType)
				{
					return DeletionMode.All;
				}

				return DeletionMode.Version;
			}

			return DeletionMode.Single;
		}

		#endregion
	}
}
