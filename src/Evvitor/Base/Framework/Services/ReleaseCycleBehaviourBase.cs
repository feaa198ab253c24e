using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Hooks;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;

namespace Evvitor.Base.Framework.Services
{
	/// <summary>
	/// Represents the base class for release cycle behaviour.
	/// </summary>
	public abstract partial class ReleaseCycleBehaviourBase : BehaviourBase
	{
		private readonly IServiceBusService _releaseCycleServiceBusService;
		private ReleaseCycleBehaviourSetting _settings;
		private readonly string _elementReleased = "elementReleased";
		private readonly string _elementUpdated = "elementUpdated";
		private readonly string _elementValid = "elementValid";
		private readonly ThreadsafeDictionary<IPrimaryKey, IEntity> _updatingEntities = new ThreadsafeDictionary<IPrimaryKey, IEntity>();

		protected ReleaseCycleBehaviourBase(IContext context, ReleaseCycleBehaviourSetting settings) : base(context)
		{
			// Null entities sort after all versioned entities, so in an ascending sort they
			// collect at the end. Two nulls compare equal.
			this.VersionSorter = (e1, e2) =>
			{
				if (e1 == null && e2 == null)
					return 0;
				if (e1 == null && e2 != null)
					return 1;
				if (e1 != null && e2 == null)
					return -1;
				return GetVersion(e1).CompareTo(GetVersion(e2));
			};
			// Settings are applied before the service bus service is resolved. The sorter is
			// assigned first so that initialization can already rely on it.
			InitializeBaseSettings(settings);
			_releaseCycleServiceBusService = ServiceLocator.Current.GetService<IServiceBusService>();
		}

		/// <summary>
		/// Gets or sets the name of the attribute storing the major version.
		/// </summary>
		public string AttributeMajorVersion { get; set; }

		/// <summary>
		/// Gets or sets the name of the attribute storing the minor version.
		/// </summary>
		public string AttributeMinorVersion { get; set; }

		/// <summary>
		/// Gets the name of the attribute storing the process owner.
		/// </summary>
		public string AttributeProcessOwner { get; protected set; }

		/// <summary>
		/// Gets the name of the attribute storing the publisher.
		/// </summary>
		public string AttributeReleasedBy { get; protected set; }

		/// <summary>
		/// Gets the name of the attribute storing the publication date.
		/// </summary>
		public string AttributeReleasedOn { get; protected set; }

		/// <summary>
		/// Gets the name of the attribute storing the reviewer.
		/// </summary>
		public string AttributeReviewer { get; private set; }

		/// <summary>
		/// Gets the name of the attribute storing the start date of the validity.
		/// </summary>
		public string AttributeValidFrom { get; protected set; }

		/// <summary>
		/// Gets the name of the attribute storing the end date of the validity.
		/// </summary>
		public string AttributeValidUntil { get; protected set; }

		/// <summary>
		/// Gets or sets the container relation type.
		/// </summary>
		public string ContainerRelationType { get; set; }

		/// <summary>
		/// Gets or sets the name of the relation type between variants.
		/// </summary>
		public string ElementContainerToElementContainerRelationType { get; set; }

		/// <summary>
		/// Gets or sets the name of the relation type between versions and variants.
		/// </summary>
		public string ElementContainerToVersionContainerRelationType { get; set; }

		/// <summary>
		/// Gets the value for the 'expired' workflow state.
		/// </summary>
		public string StateExpired { get; protected set; }

		/// <summary>
		/// Gets the value for the 'hide' workflow state.
		/// </summary>
		public string StateHide { get; protected set; }

		/// <summary>
		/// Gets the value for the 'inEffect' workflow state.
		/// </summary>
		public string StateInEffect { get; protected set; }

		/// <summary>
		/// Gets the value for the 'inProcess' workflow state.
		/// </summary>
		public string StateInProcess { get; protected set; }

		/// <summary>
		/// Gets the value for the 'inReview' workflow state.
		/// </summary>
		public string StateInReview { get; protected set; }

		/// <summary>
		/// Gets the value for the 'released' workflow state.
		/// </summary>
		public string StateReleased { get; protected set; }

		/// <summary>
		/// Gets the value for the 'show' workflow state.
		/// </summary>
		public string StateShow { get; protected set; }

		/// <summary>
		/// Gets the ReadOnlyDictionary containing all configured workflow transitions.
		/// <see cref="ReleaseCycleTransition"/>
		/// </summary>
		public ReadOnlyDictionary<string, ReleaseCycleTransition> Transitions => this._settings.Transitions;

		/// <summary>
		/// Gets the ReadOnlyDictionary containing all configured release cycle element types.
		/// <see cref="ReleaseCycleElementType"/>
		/// </summary>
		public ReadOnlyDictionary<string, ReleaseCycleElementType> Types => this._settings.Types;

		/// <summary>
		/// Gets the configured types of the version containers.
		/// </summary>
		public HashSet<string> VersionContainerTypes { get; private set; }

		/// <summary>
		/// Gets the Comparison for sorting the model elements by version.
		/// </summary>
		protected Comparison<IEntity> VersionSorter { get; set; }

		/// <summary>
		/// Appends modifications to the workflow history.
		/// </summary>
		/// <param name="proxy">The proxy to get the token of the business object.</param>
		/// <param name="token">The context token.</param>
		/// <param name="culture">The culture of version's author and formatted date.</param>
		/// <param name="modificationText">The text to append to the workflow history.</param>
		public void AppendModificationsToWorkflowHistory(ProxyBase proxy, ContextToken token, CultureInfo culture, String modificationText)
		{
			if (proxy == null)
			{
				return;
			}

			if (token == null)
			{
				return;
			}

			if (culture == null)
			{
				return;
			}

			if (string.IsNullOrEmpty(modificationText))
			{
				return;
			}

			// Edits by the same user within one day are merged into a single modification event
			// instead of creating a new one each time. New text is put in front of the existing
			// ATX_CHANGES, so the newest changes come first.
			this.AppendToWorkflowHistoryByUserAndTimeInterval(token, proxy.PrimaryEntity, "OTX_EV_MODIFIED", e =>
			{
				var name = e.GetAttributeValue<string>("AT_NAME", culture);
				if (string.IsNullOrEmpty(name))
				{
					// The default name is only set when the merged event has no name yet in this
					// culture, so an existing name is never overwritten.
					e.SetAttributeValue("AT_NAME", c => token.Context.GetStrings(c).Localize("ReleaseCycleDiagram.EventAttributesChanged"));
				}
				var existingChanges = e.GetAttributeValue<string>("ATX_CHANGES", culture);
				if (string.IsNullOrEmpty(existingChanges))
				{
					e.SetAttributeValue("ATX_CHANGES", c => modificationText);
				}
				else
				{
					e.SetAttributeValue("ATX_CHANGES", c => modificationText + existingChanges);
				}
			}, TimeSpan.FromDays(1));
		}

		/// <summary>
		/// Appends the current state related either to an edited variant or version to the workflow history.
		/// </summary>
		/// <param name="entity">The entity to get the state from.</param>
		/// <param name="transitionKey">The key of the solved transition whose transition direction should be initially set.</param>
		/// <param name="neverSkipEvent">True to disable the workflow event skipping.</param>
		public bool AppendStateToWorkflowHistory(IEntity entity, String transitionKey, bool neverSkipEvent = false)
		{
			// A null entity gives a null type, and the lookup then fails, so the method returns
			// false instead of throwing.
			var entityType = entity?.Type;
			if (!TryGetReleaseCycleElementType(entityType, out var releaseCycleElementType) ||
				!Context.Method.AttributeTypes.TryGetValue(releaseCycleElementType.StateAttribute, out var stateAttributeType))
			{
				return false;
			}

			var state = entity.GetAttributeValue<String>(releaseCycleElementType.StateAttribute);
			// The method returns false when the state is blank or not one of the selectable values
			// of the state attribute. No history entry is written in that case.
			if (string.IsNullOrWhiteSpace(state) ||
				!stateAttributeType.AllSelectableValues.TryGetValue(state, out var stateValue))
			{
				return false;
			}

			return this.AppendToWorkflowHistory(entity, "OTX_EV_STATE_CHANGED", stateItem =>
			{
				stateItem.SetAttributeValue("AT_ID", CultureInfo.InvariantCulture, state);
				stateItem.SetAttributeValue("AT_NAME", c => stateValue.GetLocalizedDisplayName(Context.Storage, c, CultureVariant.Standard, string.Empty));
				stateItem.SetAttributeValue("application/x-attribute.release-cycle.transition-key", transitionKey);
			}, neverSkipEvent) != null;
		}

		/// <summary>
		/// Adds query results of a diagram to a release cycle diagram
		/// and sends messages to the service bus.
		/// </summary>
		/// <param name="entity">The entity related to the diagram.</param>
		/// <param name="items">The items which shall be added to the release cycle diagram.</param>
		/// <param name="constraintOperator">Constraint option where the result items are added to.</param>
		public bool AppendToWorkflowHistory(IEntity entity, IEnumerable<IItem> items, ConstraintOperator constraintOperator)
		{
			// A release cycle diagram must not receive a history of its own. Passing one is
			// rejected rather than resolved to a further diagram.
			if (entity is IDiagram diagram && diagram.IsReleaseCycleDiagram())
			{
				throw new ParameterException("diagram", nameof(AppendToWorkflowHistory));
			}

			// This reassigns diagram. From here on it refers to the entity's release cycle
			// diagram, not the entity itself.
			if (!entity.TryGetOrCreateReleaseCycleDiagram(out diagram))
			{
				// Entity does not support releases
				return false;
			}

			var result = diagram.AddReleaseCycleDiagramShapes(items, constraintOperator);
			(entity as EntityProxy).TryRunServiceHooks("AVTX_EVENT_WORKFLOW_RELEASE_UPDATED", false);

			return result;
		}

		/// <summary>
		/// Appends an event to the workflow history.
		/// </summary>
		/// <param name="entity">The entity for which the event shall be added to its release cycle diagram.</param>
		/// <param name="eventItemType">The event type.</param>
		/// <param name="attributeValueSetter">Specifies attribute values.</param>
		/// <param name="neverSkipEvent">True to disable the workflow event skipping.</param>
		/// <returns>The new added diagram event or null when nothing has been added.</returns>
		public IItem AppendToWorkflowHistory(IEntity entity, String eventItemType, Action<IEntity> attributeValueSetter, bool neverSkipEvent = false)
		{
			if (!entity.TryGetOrCreateReleaseCycleDiagram(out var diagram))
			{
				// Unlike the overload above, this one throws on every missing prerequisite. The
				// messages use "<NULL>" when there is no origin key to show.
				throw new ParameterException(nameof(entity), $"Release cycle diagram could not be found or created for entity {entity.TryGet(d => d.OriginKey, "<NULL>")}.");
			}

			if (!Context.Method.TryFindEntityType(entity?.Type, out var entityType))
			{
				throw new ParameterException(nameof(entity), $"Invalid entity type for entity {entity.TryGet(d => d.OriginKey, "<NULL>")}.");
			}

			if (!TryGetReleaseCycleElementType(entityType.Name, out var releaseCycleElementType))
			{
				throw new ParameterException(nameof(entity), $"Invalid release element cycle type for entity {entity.TryGet(d => d.OriginKey, "<NULL>")}.");
			}

			if (!entityType.AttributeTypes.TryGetValue(releaseCycleElementType.StateAttribute, out var stateType))
			{
				throw new ParameterException(nameof(entity), $"No State attribute for entity {entity.TryGet(d => d.OriginKey, "<NULL>")}.");
			}

			var state = entity.GetAttributeValue<String>(releaseCycleElementType.StateAttribute);
			// The state is read before the event is added, so the service bus message carries the
			// state the entity had when the event was recorded.
			if (!neverSkipEvent)
			{
				if (SkipEventCreation(entity, state, eventItemType))
				{
					return null;
				}

				// The first release cycle event must equal the state of an entity.
				if (diagram.GetShapes().IsEmpty() && !releaseCycleElementType.InitialState.Equals(state))
				{
					return null;
				}
			}

			var evt = diagram.AddReleaseCycleDiagramEvent(eventItemType, attributeValueSetter);

			// Counts every shape whose AT_ID equals the new event's AT_ID, the new event included.
			// The first event with a given id therefore reports 1 as NumberOfSameStatesForElement.
			var sameStatesCount = diagram.GetShapes().Count(item => item.Item.GetAttributeValue<String>("AT_ID") == evt.GetAttributeValue<String>("AT_ID"));

			var parameters = new Dictionary<String, Object>
			{
				{ "NumberOfSameStatesForElement", sameStatesCount }
			};
			this.SendServiceBusMessage(entity, eventItemType, releaseCycleElementType, state, parameters);

			(entity as EntityProxy).TryRunServiceHooks("AVTX_EVENT_WORKFLOW_RELEASE_UPDATED", false);

			return evt;
		}

		/// <summary>
		/// Gets a value indicating whether or not a user can approve an element.
		/// </summary>
		/// <param name="entity">The release cycle element.<see cref="ReleaseCycleElementType"/>)</param>
		/// <param name="user">The user.</param>
		/// <returns>True in case the release cycle element can be approved.</returns>
		public bool CanApprove(IEntity entity, IUser user)
		{
			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(CanApprove));
			}
			if (user == null)
			{
				throw new ParameterException(nameof(user), nameof(CanApprove));
			}

			var roles = user.GetRoles();
			if (roles == null)
			{
				return false;
			}
			// Only the approver role is checked. The entity is validated for null but not
			// otherwise examined.
			return roles.Contains(Role.Approver);
		}

		/// <summary>
		/// Gets a value indicating whether or not a user can create a new variant for a release cycle element.
		/// </summary>
		/// <param name="entity">The release cycle element.<see cref="ReleaseCycleElementType"/>)</param>
		/// <returns>True when the variant can be created, false otherwise.</returns>
		public bool CanCreateNewVariant(IEntity entity)
		{
			if (entity == null)
			{
				return false;
			}

			var entityReleaseCycleElementType = GetReleaseCycleElementType(entity);
			if (entityReleaseCycleElementType == null ||
				!entityReleaseCycleElementType.SupportsVariants ||
				!IsMaster(entity))
			{
				return false;
			}

			// Variants are allowed from any released-category state. From the in-process state
			// they are allowed only while the major version is still 0, that is, before the first
			// major release.
			if (IsInStateCategoryReleased(entity))
			{
				return true;
			}

			if (IsInStates(entity, StateInProcess) &&
				GetVersion(entity).Major == default(int))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Gets a value indicating whether or not a user can create a new version for a release cycle element.
		/// </summary>
		/// <param name="entity">The release cycle element.<see cref="ReleaseCycleElementType"/>)</param>
		/// <returns>True in case a version can be created for the release cycle element; false otherwise.</returns>
		public virtual bool CanCreateNewVersion(IEntity entity) => CanCreateNewVersion(entity, out _);

		/// <summary>
		/// Gets a value indicating whether or not a version can be created for a release cycle element.
		/// </summary>
		/// <param name="entity">
		/// The release cycle element. <see cref="ReleaseCycleElementType"/>.
		/// </param>
		/// <param name="message">
		/// An output parameter containing the error message in case a new version can not be created.
		/// </param>
		/// <returns>True in case a version can be created for the release cycle element; false otherwise.</returns>
		public virtual bool CanCreateNewVersion(IEntity entity, out String message)
		{
			message = null;
			if (entity == null)
			{
				message = "Entity is null.";
				return false;
			}

			// A user may still version an element under external version management when the
			// container's origin key equals that user's own origin key.
			if (IsUnderExternalVersionManagement(entity, out var externalContainerOriginKey))
			{
				if (!externalContainerOriginKey.Equals(this.GetCurrentUser()?.OriginKey))
				{
					message = "Entity is under external version management.";
					return false;
				}
			}

			var type = GetReleaseCycleElementType(entity);
			var containingDiagram = entity.GetDiagramOfEntity();
			// The shape limit of the containing diagram is checked before the type. This message
			// therefore takes priority over the type-related ones.
			if (containingDiagram.DiagramMaximumThresholdReached())
			{
				message = Resources.OpResult_NumberOfShapesMaximumExceeded;
				return false;
			}

			if (type == null)
			{
				message = "Entity has no release cycle element type.";
				return false;
			}

			if (!type.SupportsVersions)
			{
				message = "Entity does not support versions.";
				return false;
			}

			if (!type.IsVersionEntity(entity))
			{
				message = "Entity is not a version entity.";
				return false;
			}

			var ruleSet = Context.RuleSet;
			var elementType = ruleSet.GetElementType(entity);
			var user = GetCurrentUser();
			// Missing edit rights are tolerated only for architectural element types while
			// ArchitecturalPermissionsFeature is active.
			if (elementType != null &&
				!UserUtility.IsValidByRoles(elementType, user, editPermissionsRequired: true))
			{
				if (!(Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature") && elementType.IsArchitectural))
				{
					message = "Edit rights for the entity are missing.";
					return false;
				}
			}

			// For restricted types, a new version is allowed only when every version sharing the
			// container's major version is in a finished or visibility state. A container with
			// major 2 and one 2.x version still in review blocks the new version.
			if (type.IsRestricted)
			{
				// A variant-capable type keeps its versions under the version container. Otherwise
				// they sit directly under the element container.
				var container = type.SupportsVariants ?
					GetVersionContainer(entity) :
					GetElementContainer(entity);
				var containerVersion = GetVersion(container);
				var versions = GetSubjacentVersionEntities(container)
					.Where(v => GetVersion(v).Major == containerVersion.Major);
				return versions.All(v => IsInStates(v, StateExpired, StateReleased, StateInEffect, StateShow, StateHide));
			}

			return true;
		}

		/// <summary>
		/// Gets the deletion mode of a release cycle element.
		/// </summary>
		/// <param name="token">The context token.</param>
		/// <param name="entity">The release cycle element.<see cref="ReleaseCycleElementType"/>)</param>
		/// <returns>True when the release cycle element can be deleted, false otherwise.</returns>
		public virtual DeletionMode CanDelete(ContextToken token, IEntity entity)
		{
			if (entity == null)
			{
				return DeletionMode.None;
			}

			// Elements under release management can be deleted only while in process. Everything
			// else, including elements outside release management, is deleted as a single version.
			if (this.IsUnderReleaseManagement(entity) &&
				!IsInStates(entity, StateInProcess))
			{
				return DeletionMode.None;
			}

			return DeletionMode.Version;
		}

		/// <summary>
		/// Create a new variant for a release cycle element.
		/// </summary>
		/// <param name="token">The context token.</param>
		/// <param name="proxy">The proxy of the variant's master entity.<see cref="ProxyBase"/>)</param>
		/// <param name="variantSettingsDiagram">The diagram containing the variant settings; only used by Process Studio, not by Architecture Configurator.</param>
		/// <returns>The new variant or null in case there's no variant at all</returns>
		public virtual IEnumerable<ProxyBase> CreateNewVariant(ContextToken token, ProxyBase proxy, IDiagram variantSettingsDiagram)
		{
			if (token == null)
			{
				throw new ParameterException(nameof(token), nameof(CreateNewVariant));
			}
			if (proxy == null)
			{
				throw new ParameterException(nameof(proxy), nameof(CreateNewVariant));
			}

			if (!CanCreateNewVariant(proxy.PrimaryEntity))
			{
				throw new InvalidOperationException($"{proxy} does not support variants.");
			}

			var type = GetReleaseCycleElementType(proxy.PrimaryEntity);

			var oldVersionContainer = GetVersionContainer(proxy.PrimaryEntity);
			var oldElementContainer = GetElementContainer(proxy.PrimaryEntity);

			// Single requires exactly one variant definition among the linked items of the
			// settings diagram. Zero or several throw.
			var variantDefinition = variantSettingsDiagram.GetLinkedItems().Single(i => i.IsVariant());

			var oldVersionContainers = GetVersionContainers(oldElementContainer);
			// Variants are matched by the origin key of their variant definition, which makes the
			// call idempotent. An existing match returns its last version instead of creating a
			// copy.
			var stateOfExistingVariant = oldVersionContainers.FirstOrDefault(vc => VariantMetaData.GetConnectedVariant(token.Context.Storage, vc)?.Key == variantDefinition.OriginKey);
			if (stateOfExistingVariant != null)
			{
				// If there already is a variant with the same settings return it.
				return new List<ProxyBase>
				{
					ProxyBase.Get(token.Context, GetLastVersionEntity(stateOfExistingVariant, token, LastVersionStrategy.DetectFromRole))
				};
			}

			// The copy and all later rewiring run inside one transition scope for the master
			// entity.
			using (this.CreateTransistionExecutionScope(proxy.PrimaryEntity))
			{
				IEnumerable<ProxyBase> copies;
				IEnumerable<IEntity> externalDocuments;

				var variantProxy = proxy.CopyElementComplete(
					token, out copies, out externalDocuments,
					new StorageCopyOptions(token.User) { CopyNewVersion = true });

				if (variantProxy == null)
				{
					return Enumerable.Empty<ProxyBase>();
				}

				// The type is re-read from the copy, because the copied diagram's type decides the
				// version container type and the initial versions.
				type = GetReleaseCycleElementType(variantProxy.PrimaryEntity.Type);
				if (type == null)
				{
					return Enumerable.Empty<ProxyBase>();
				}

				variantProxy.SetAttributeValue("application/x-attribute.variant-source", CultureInfo.InvariantCulture, proxy.Id);

				// Shape metadata and linked documents are not carried over into the variant. The
				// same applies to external documents copied along with it.
				variantProxy.PrimaryEntity.DeleteDiagramShapeMetaData();
				variantProxy.PrimaryEntity.RemoveLinkedDocuments();

				foreach (var externalDocument in externalDocuments)
				{
					externalDocument.RemoveLinkedDocuments();
				}

				// For Variants link new version container and remove initial version container,
				// all other versions refer to the new version container through the copy method
				var elementContainer = GetElementContainer(proxy.PrimaryEntity);
				var oldVersionContainerOfInitial = GetVersionContainer(proxy.PrimaryEntity);

				// Create new VersionContainer Item
				var newVersionContainerType = Context.RuleSet.OrderedElementTypes
					.Single(e => e.PrimaryMapping.EntityTypeString == type.VersionContainerType);
				var newVersionContainer = (IItem)ProxyBase.Create(Context, newVersionContainerType).PrimaryEntity;
				var diagram = (IDiagram)variantProxy.PrimaryEntity;

				elementContainer.Connect(newVersionContainer);
				elementContainer.AddLinkedDiagram((IDiagram)variantProxy.PrimaryEntity);
				// The copy still points at the master's version container. It is moved to a new
				// container before the variant settings are connected to it.
				diagram.RemoveLinkedItem(oldVersionContainerOfInitial);
				diagram.AddLinkedItem(newVersionContainer);
				diagram.SetAttributeValue("application/x-attribute.release-cycle.version-container-originkey", newVersionContainer.OriginKey);

				foreach (var linkedItem in variantSettingsDiagram.GetLinkedItems())
				{
					newVersionContainer.Connect(linkedItem);
				}
				// A new variant always starts in process, whatever state the master was in.
				variantProxy.SetAttributeValue(type.StateAttribute, StateInProcess);

				foreach (var copy in copies)
				{
					// Only versioned copies are reset to the type's initial version numbers. All
					// copies become fully read-only and lose their localization flags.
					if (IsUnderVersionManagement(copy.PrimaryEntity) && IsVersionEntity(copy.PrimaryEntity))
					{
						SetVersion(copy.PrimaryEntity, type.InitialMajorVersion, type.InitialMinorVersion);
					}
					copy.PrimaryEntity.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);
					copy.PrimaryEntity.SetAttributeValue("application/x-attribute.readonly-collection-context", ReadOnlyCollectionContext.All);

					copy.PrimaryEntity.SetAttributeValue("application/x-attribute.release-cycle.is-element-localized", false);
					copy.PrimaryEntity.SetAttributeValue("application/x-attribute.release-cycle.is-flow-localized", false);
				}

				// Try to clear the custom data cache of the parent element container
				if (elementContainer is ItemProxy elementContainerItemProxy)
				{
					// The cached list of version containers would otherwise hide the new container
					// from GetVersionContainers.
					elementContainerItemProxy.RemoveCustomData("GetVersionContainersFromElementContainer");
				}

				type.OnVariantCreated(variantProxy, proxy);

				// The returned list holds all copies, not only the variant diagram proxy.
				return copies;
			}
		}

		/// <summary>
		/// Creates a new version of a release cycle element.<see cref="CreateNewVersion(ContextToken,ProxyBase)"/>
		/// <remarks>
		/// Transaction safe method, it creates an own transaction for safe execution.
		/// </remarks>
		/// </summary>
		/// <param name="token">The context token.</param>
		/// <param name="proxy">the release cycle element.<see cref="ReleaseCycleElementType"/>)</param>
		/// <returns>The newly created release cycle element (version) or null in case the version could not be created.</returns>
		public virtual ProxyBase CreateNewVersion(ContextToken token, ProxyBase proxy)
		{
			if (token == null)
			{
				throw new ParameterException(nameof(token), nameof(CreateNewVersion));
			}

			var externalDocuments = Enumerable.Empty<IEntity>();
			// The new version is created inside its own transaction. If an exception occurs before
			// Commit, nothing is committed.
			using (var scope = new TransactionScope(token.Context.Storage))
			{
				var newVersion = CreateNewVersion(token, proxy, out externalDocuments);
				scope.Commit();
				return newVersion;
			}
		}
	}
}
