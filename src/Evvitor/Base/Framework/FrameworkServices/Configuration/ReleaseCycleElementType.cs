/*
 * Holds the XML settings for one release-cycle element type. These name the entity types used as
 * element container, version container, version and variant, plus the type's transition
 * references, state hints and viewer states. The Is… methods compare a given entity or type string
 * with those configured names. The two container checks also require the item's Kind to match.
 * OnVariantCreated and OnVersionCreated run the configured handlers in list order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Events;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration {
	[DebuggerDisplay("{Key,nq}")]
	public class ReleaseCycleElementType : SettingsBase {
		/// <summary>
		/// Cache for ViewerStates, filled on the first read.
		/// </summary>
		private OrderedSet<string> _viewerStates;

		public ReleaseCycleElementType() {
			// Transitions is created once here from OrderedTransitions and keyed by each
			// reference's Key. Unlike EmailBehaviourSetting, no comparer is passed.
			Transitions = OrderedTransitions.CreateDictionary(t => t.Key);
		}

		[XmlArray("CoronaLikeTypes", Order = 9)]
		[XmlArrayItem("CxnRef")]
		public HashSet<CxnType> CoronaLikeTypes { get; set; }

		[XmlAttribute("ElementContainerType")]
		[DefaultValue(null)]
		public string ElementContainerType { get; set; }

		[XmlIgnore]
		public bool HasElementContainerType => !string.IsNullOrWhiteSpace(ElementContainerType);

		[XmlIgnore]
		public bool HasVersionContainerType => !string.IsNullOrWhiteSpace(VersionContainerType);

		[XmlAttribute("InitialMajorVersion")]
		[DefaultValue(0)]
		public int InitialMajorVersion { get; set; }

		[XmlAttribute("InitialMinorVersion")]
		[DefaultValue(0)]
		public int InitialMinorVersion { get; set; }

		[XmlAttribute("InitialState")]
		[DefaultValue(null)]
		public string InitialState { get; set; }

		[XmlAttribute("IsRestricted")]
		[DefaultValue(false)]
		public bool IsRestricted { get; set; }

		/// <summary>
		/// 1 when elements of this type change state without transitions: the keys of its
		/// transition references are then offered as states directly.
		/// </summary>
		[XmlAttribute("IsTransitionless")]
		[DefaultValue(0)]
		public int IsTransitionless { get; set; }

		[XmlAttribute("Key")] public string Key { get; set; }

		[XmlAttribute("MasterTypeColor")]
		[DefaultValue(null)]
		public string MasterTypeColor { get; set; }

		[XmlArray("StateHints", Order = 14)]
		[XmlArrayItem("StateHint")]
		public SyncableLinkedList<StateHintProviderSettings> OrderedStateHints { get; } = new SyncableLinkedList<StateHintProviderSettings>();

		[XmlArray("Transitions", Order = 11)]
		[XmlArrayItem("Ref")]
		public SyncableLinkedList<ReleaseCycleTransitionRef> OrderedTransitions { get; } = new SyncableLinkedList<ReleaseCycleTransitionRef>();

		[XmlArray("VariantCreatedEvent", Order = 13)]
		[XmlArrayItem("EventHandler")]
		public SyncableLinkedList<ProviderSetting<IVariantCreated>> OrderedVariantCreatedEventHandlers { get; } = new SyncableLinkedList<ProviderSetting<IVariantCreated>>();

		[XmlArray("VersionCreatedEvent", Order = 12)]
		[XmlArrayItem("EventHandler")]
		public SyncableLinkedList<ProviderSetting<IVersionCreated>> OrderedVersionCreatedEventHandlers { get; } = new SyncableLinkedList<ProviderSetting<IVersionCreated>>();

		[XmlAttribute("StateAttribute")]
		[DefaultValue(null)]
		public string StateAttribute { get; set; }

		[XmlIgnore]
		public bool SupportsVariants {
			get {
				// Variants need element container, version container and version types to all be
				// set. VariantType itself is not checked here.
				return !string.IsNullOrWhiteSpace(ElementContainerType)
				       && !string.IsNullOrWhiteSpace(VersionContainerType)
				       && !string.IsNullOrWhiteSpace(VersionType);
			}
		}

		[XmlIgnore]
		public bool SupportsVersions => HasElementContainerType && !string.IsNullOrWhiteSpace(VersionType);

		[XmlIgnore]
		public ReadOnlyDictionary<string, ReleaseCycleTransitionRef> Transitions { get; }

		[XmlAttribute("TypeColor")]
		[DefaultValue(null)]
		public string TypeColor { get; set; }

		[XmlAttribute("VariantType")]
		[DefaultValue(null)]
		public string VariantType { get; set; }

		[XmlAttribute("VersionContainerType")]
		[DefaultValue(null)]
		public string VersionContainerType { get; set; }

		[XmlAttribute("VersionType")]
		[DefaultValue(null)]
		public string VersionType { get; set; }

		[XmlIgnore]
		public OrderedSet<string> ViewerStates {
			get {
				if (_viewerStates == null) {
					// Parsed once by splitting on single spaces, so "Draft Released" gives Draft
					// and Released. Doubled spaces give empty strings. Changing
					// ViewerStatesInternal after the first read does not update the cached set.
					_viewerStates = ViewerStatesInternal != null ? new OrderedSet<string>(ViewerStatesInternal.Split(' ')) : new OrderedSet<string>();
				}

				return _viewerStates;
			}
		}
		
		[XmlAttribute("ViewerStates")]
		[DefaultValue(null)]
		public string ViewerStatesInternal { get; set; }

		/// <summary>
		/// Yields only the container types that are set, and then always yields VersionType, even
		/// when VersionType is null or blank.
		/// </summary>
		public IEnumerable<string> GetAllTypes() {
			if (HasElementContainerType) {
				yield return ElementContainerType;
			}

			if (HasVersionContainerType) {
				yield return VersionContainerType;
			}

			yield return VersionType;
		}

		public bool IsElementContainer(string entityTypeString) {
			if (string.IsNullOrWhiteSpace(entityTypeString)) {
				return false;
			}

			return entityTypeString == ElementContainerType;
		}

		public bool IsElementContainer(IEntity entity) {
			// An entity counts as an element container only if it is an IItem with Kind
			// ElementContainer and its Type equals ElementContainerType. The string overload
			// checks only the type name.
			if (!(entity is IItem item) || item.Kind != ItemKind.ElementContainer) {
				return false;
			}

			return IsElementContainer(item.Type);
		}

		/// <summary>
		/// A null entity gives a null type, which the string overload reports as false.
		/// </summary>
		public bool IsVariantDefinition(IEntity entity) {
			return IsVariantDefinition(entity?.Type);
		}

		public bool IsVariantDefinition(string entityTypeString) {
			if (string.IsNullOrWhiteSpace(entityTypeString)) {
				return false;
			}

			return entityTypeString == VariantType;
		}

		public bool IsVersionContainer(string entityTypeString) {
			if (string.IsNullOrWhiteSpace(entityTypeString)) {
				return false;
			}

			return entityTypeString == VersionContainerType;
		}

		public bool IsVersionContainer(IEntity entity) {
			if (!(entity is IItem item) || item.Kind != ItemKind.VersionContainer) {
				return false;
			}

			return IsVersionContainer(item.Type);
		}

		public bool IsVersionEntity(IEntity entity) {
			return IsVersionEntity(entity?.Type);
		}

		public bool IsVersionEntity(string entityTypeString) {
			if (string.IsNullOrWhiteSpace(entityTypeString)) {
				return false;
			}

			return entityTypeString == VersionType;
		}

		internal void OnVariantCreated(ProxyBase proxy, ProxyBase createdFrom) {
			// Each handler runs inside its own try. A failure is logged with its message at Error
			// level and its stack trace at Verbose level, and the loop goes on, so one failing
			// handler does not stop the handlers after it.
			foreach (ProviderSetting<IVariantCreated> eventHandler in OrderedVariantCreatedEventHandlers) {
				try {
					eventHandler.GetInstance()
					            .OnVariantCreated(proxy ?? throw new ArgumentNullException(nameof(proxy)), createdFrom ?? throw new ArgumentNullException(nameof(createdFrom)));
				}
				catch (Exception ex) {
					proxy.EventLog.LogEvent(this, TraceEventType.Error, 0, "Error instantiating/executing OnVariantCreated event handler '{Implementation}' for ReleaseCycleElementType '{Key}': {Message}", eventHandler.Implementation, Key, ex.Message);
					proxy.EventLog.LogEvent(this, TraceEventType.Verbose, 0, ex.StackTrace);
				}
			}
		}

		internal void OnVersionCreated(ProxyBase proxy, ProxyBase createdFrom) {
			// Same per-handler error handling as OnVariantCreated, for the version-created
			// handlers.
			foreach (ProviderSetting<IVersionCreated> eventHandler in OrderedVersionCreatedEventHandlers) {
				try {
					eventHandler.GetInstance()
					            .OnVersionCreated(proxy ?? throw new ArgumentNullException(nameof(proxy)), createdFrom ?? throw new ArgumentNullException(nameof(createdFrom)));
				}
				catch (Exception ex) {
					proxy.EventLog.LogEvent(this, TraceEventType.Error, 0, "Error instantiating/executing OnVersionCreated event handler '{Implementation}' for ReleaseCycleElementType '{Key}': {Message}", eventHandler.Implementation, Key, ex.Message);
					proxy.EventLog.LogEvent(this, TraceEventType.Verbose, 0, ex.StackTrace);
				}
			}
		}
	}
}
