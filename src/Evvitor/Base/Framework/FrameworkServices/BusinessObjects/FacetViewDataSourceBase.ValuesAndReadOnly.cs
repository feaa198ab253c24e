/*
 * Builds getter and setter delegates for a proxy's attribute values, collects a proxy's property
 * values into a dictionary, decides whether a proxy is read-only, removes diagram shapes for a
 * container-mapped relation and maps properties by API name. The generic getter reads the current
 * data culture and, for viewers or when editor-mode fallback is enabled, falls back to the default
 * data culture and then to any stored culture. GetValues fills the dictionary by invoking each
 * property's Getter delegate with the proxy and token. IsReadOnly runs an ordered chain of checks
 * in which the first decisive check sets the result.
 */
namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using System.Globalization;
	using System.Linq;
	using System.Text.RegularExpressions;
	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Method;
	using Evvitor.Base.Framework.Services;
	using Evvitor.Base.Framework.Storage;
	using Evvitor.Base.Framework.Utilities;
	using Attribute = Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute;

	/// <summary>
	/// An <see cref="IFacetViewDataSource"/> for <see cref="ProxyBase"/>s that works with the proxies' primary entities.
	/// </summary>
	public abstract partial class FacetViewDataSourceBase : IFacetViewDataSource
	{
		/// <summary>
		/// Contains the primary entity and the relation type.
		/// </summary>
		protected class EntityWithRelation
		{
			/// <summary>
			/// Creates a new instance of the <see cref="EntityWithRelation"/> class.
			/// </summary>
			/// <param name="entity">The entity</param>
			/// <param name="relation">The relation type.</param>
			public EntityWithRelation(IEntity entity, HierarchicalElementRelationType relation)
			{
				this.Entity = entity;
				this.Relation = relation;
			}

			/// <summary>
			/// Gets the <see cref="IEntity"/>.
			/// </summary>
			public IEntity Entity { get; }

			/// <summary>
			/// Gets the <see cref="HierarchicalElementRelationType"/>.
			/// </summary>
			public HierarchicalElementRelationType Relation { get; }
		}

		/// <summary>
		/// The delegate is chosen once per attribute. Html takes the plain-text getter only when
		/// AsPlainText is set and otherwise falls through to the generic path. Invariant-culture
		/// attributes read only the invariant culture and get no fallback.
		/// </summary>
		private Func<ProxyBase, ContextToken, object> GetAttributeValueGetter(Attribute attribute, IAttributeType attributeType)
		{
			switch (attributeType.DataType)
			{
				case AttributeDataType.CombinedValue:
					return this.GetAttributeValueGetterForCombinedValue(attribute, attributeType);
				case AttributeDataType.MaskedText:
					return this.GetAttributeValueGetterForMaskedText(attribute, attributeType);
				case AttributeDataType.Html when attribute.AsPlainText:
					return this.GetAttributeValueGetterForPlainTextHtml(attribute, attributeType);
				case AttributeDataType.LinksValue:
					return this.GetAttributeValueGetterForLinksValue(attribute, attributeType);
			}

			if (attributeType.IsInvariantCulture)
			{
				return (p, t) => p.GetAttributeValue(attribute.Key, CultureInfo.InvariantCulture);
			}

			return (p, t) =>
			{
				// The data culture is read on each call rather than when the delegate is built, so
				// it reflects the culture current at read time.
				CultureInfo dataCulture = ExternalServices.GetDataCulture();
				object value = p.GetAttributeValue(attribute.Key, dataCulture);

				// Without this condition the empty data-culture value is returned unchanged.
				if (FacetView.ShowFallbackInEditorMode || t.Role == Role.Viewer)
				{
					if (AttributeUtility.IsEmpty(attributeType, value))
					{
						// When the data culture already is the default culture, a second read
						// would return the same empty value, so both fallbacks are skipped.
						if (dataCulture != t.Context.DefaultDataCulture)
						{
							value = p.GetAttributeValue(attribute.Key, t.Context.DefaultDataCulture);

							if (AttributeUtility.IsEmpty(attributeType, value))
							{
								// Last resort: among all stored culture values of the key, ordered
								// by ascending LCID, the first non-empty one wins. For example,
								// values stored under LCIDs 1031 and 1033 yield the 1031 value.
								// The result is null if none is non-empty.
								value = p.PrimaryEntity.GetAttributes(attribute.Key.YieldThis()).OrderBy(a => a.Culture.LCID).FirstOrDefault(a => !AttributeUtility.IsEmpty(attributeType, a.Value))?.Value;
							}
						}
					}
				}

				return value;
			};
		}

		private Func<ProxyBase, ContextToken, object> GetAttributeValueGetterForCombinedValue(Attribute attribute, IAttributeType attributeType)
		{
			// A missing value becomes an empty CombinedValue, so this getter never returns null.
			return (p, t) => p.GetAttributeValue(attribute.Key, attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture()) ?? new CombinedValue();
		}

		private Func<ProxyBase, ContextToken, object> GetAttributeValueGetterForLinksValue(Attribute attribute, IAttributeType attributeType)
		{
			return (p, t) => p.GetAttributeValue(attribute.Key, attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture()) ?? new LinksValue();
		}

		private Func<ProxyBase, ContextToken, object> GetAttributeValueGetterForMaskedText(Attribute attribute, IAttributeType attributeType)
		{
			if (attributeType.IsInvariantCulture)
			{
				// The stored text is never returned. A non-null value becomes 5 to 9 asterisks,
				// because the upper bound of Random.Next is exclusive, so the length varies
				// between calls. Null stays null, so "no value" remains distinguishable.
				return (p, t) => p.GetAttributeValue(attribute.Key, CultureInfo.InvariantCulture) != null ? new string('*', this._random.Next(5, 10)) : null;
			}

			return (p, t) => p.GetAttributeValue(attribute.Key, ExternalServices.GetDataCulture()) != null ? new string('*', this._random.Next(5, 10)) : null;
		}

		private Func<ProxyBase, ContextToken, object> GetAttributeValueGetterForPlainTextHtml(Attribute attribute, IAttributeType attributeType)
		{
			if (attributeType.IsInvariantCulture)
			{
				return (p, t) => p.GetAttributeValue(attribute.Key, CultureInfo.InvariantCulture)?.ToString()?.HtmlToPlainText();
			}

			return (p, t) =>
			{
				CultureInfo dataCulture = ExternalServices.GetDataCulture();
				// The HTML is converted to plain text before the emptiness test, so markup without
				// text counts as empty. Fallback here goes only one level, to the default data
				// culture, unlike the generic getter.
				string value = p.GetAttributeValue(attribute.Key, dataCulture)?.ToString()?.HtmlToPlainText();

				if (FacetView.ShowFallbackInEditorMode || t.Role == Role.Viewer)
				{
					if (string.IsNullOrEmpty(value))
					{
						if (dataCulture != t.Context.DefaultDataCulture)
						{
							value = p.GetAttributeValue(attribute.Key, t.Context.DefaultDataCulture)?.ToString()?.HtmlToPlainText();
						}
					}
				}

				return value;
			};
		}

		/// <summary>
		/// Each setter writes to the same culture the matching getter reads: invariant for
		/// invariant-culture attributes, otherwise the data culture current at call time.
		/// </summary>
		private Action<ProxyBase, ContextToken, object> GetAttributeValueSetter(Attribute attribute, IAttributeType attributeType)
		{
			if (attributeType.DataType == AttributeDataType.CombinedValue)
			{
				return (p, t, v) => p.SetAttributeValue(attribute.Key, attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture(), v);
			}

			if (attributeType.DataType == AttributeDataType.MaskedText)
			{
				return (p, t, v) =>
				{
					// A value that is not a string, or that matches _maskedTextRegex, is discarded
					// and the stored value stays unchanged.
					if (v is string strV && !this._maskedTextRegex.IsMatch(strV))
					{
						p.SetAttributeValue(attribute.Key, attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture(), v);
					}
				};
			}

			return (p, t, v) => p.SetAttributeValue(attribute.Key, attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture(), v);
		}

		/// <summary>
		/// Either the selection or the proxy may be given, and the missing one is derived from the
		/// other. Without a proxy the result is an empty dictionary.
		/// </summary>
		private IDictionary<string, object> GetValues(ContextToken token, FacetViewSelection selection, ProxyBase proxy, string groupKey = null, bool extendedInfo = false)
		{
			var values = new Dictionary<string, object>();

			if (proxy == null && selection != null)
			{
				proxy = this.GetProxy(selection);
			}

			if (selection == null && proxy != null)
			{
				selection = this.GetSelection(token, proxy);
			}

			if (proxy == null)
			{
				// No information or values can be provided if proxy is null
				return values;
			}

			if (!this._excludeInfoFromValues)
			{
				// The "__Info" entry uses the selection overloads when a selection is known and
				// the token overloads otherwise. extendedInfo switches to the extended variant.
				values.Add("__Info", selection == null ? (extendedInfo ? proxy.GetExtendedInfo(token) : proxy.GetInfo(token)) : (extendedInfo ? proxy.GetExtendedInfo(selection) : proxy.GetInfo(selection)));
			}

			// A groupKey limits the output to that single group. Otherwise every group returned
			// for the token is included.
			var targetGroups = groupKey == null ? this.GetGroups(token) : this.GetGroup(groupKey).YieldThis();

			foreach (FacetViewGroup group in targetGroups)
			{
				foreach (FacetViewProperty item in group.Properties)
				{
					// The first group that contains a key wins. Later duplicates are skipped,
					// which also avoids an exception from Dictionary.Add. A property must be
					// available for the proxy and must pass the token's tag filters.
					if (!values.ContainsKey(item.GroupItem.Key) && this.IsPropertyAvailable(token, proxy, item) && item.GroupItem.IsValidByTags(token.Filters))
					{
						values.Add(item.GroupItem.Key, item.Getter(proxy, token));
					}
				}
			}

			// Global properties are added after the group properties and only for keys not already
			// present. They are not checked for availability or tags.
			foreach (FacetViewProperty globalProperty in this.GetGlobalProperties(token).Where(p => !values.ContainsKey(p.GroupItem.Key)))
			{
				values.Add(globalProperty.GroupItem.Key, globalProperty.Getter(proxy, token));
			}

			return values;
		}

		/// <summary>
		/// A null token means editable. Otherwise a non-null result from isReadOnlyCheck overrides
		/// every later check. After that, the first check that fails makes the proxy read-only:
		/// edit permissions, element container, access, checked-out state, then author attributes.
		/// </summary>
		private bool IsReadOnly(ContextToken token, ProxyBase proxy, Func<ProxyBase, bool?> isReadOnlyCheck)
		{
			if (token == null)
			{
				return false;
			}

			bool? override_ = isReadOnlyCheck?.Invoke(proxy);

			if (override_.HasValue)
			{
				return override_.Value;
			}

			if (!token.TryValidate(EditPermissionsRequired(token), false))
			{
				return true;
			}

			ReleaseCycleBehaviourBase releaseBehaviour = token.Context?.Behaviours?.ReleaseBehaviour;

			if (releaseBehaviour != null && releaseBehaviour.IsElementContainer(proxy.PrimaryEntity))
			{
				return true;
			}

			if (!proxy.CanAccess(token))
			{
				return true;
			}

			if (!CanEditAccordingToCheckedOutAttribute(token, proxy))
			{
				return true;
			}

			if (!this.CanEditAccordingToAuthorAttributes(token, proxy))
			{
				return true;
			}

			// User entities are editable only by administrators, regardless of the later facet
			// check.
			if (proxy.PrimaryEntity is IUser)
			{
				if (UserUtility.IsAdmin(token.User))
				{
					return false;
				}

				return true;
			}

			// A proxy whose element type belongs to another facet is read-only only if that facet
			// is registered and the user cannot edit it. An unknown facet name leaves it editable.
			if (proxy.ElementType != null && !ReferenceEquals(proxy.ElementType.FacetType, token.Facet.Type))
			{
				if (Context.Facets.TryGetValue(proxy.ElementType.FacetType.Name, out Facet f) && !f.CanEdit(token.User))
				{
					return true;
				}
			}

			return false;
		}

		private bool IsReadOnlyByAlwaysEditableGroupItemAndMode(ContextToken token, ProxyBase proxy, IEditorCanBeAlwaysEditable alwaysEditableItem)
		{
			// This uses the two-argument IsReadOnly overload. The operands are evaluated left to
			// right and stop at the first true one.
			return this.MapToEditorMode || (this.IsReadOnly(token, proxy) || alwaysEditableItem.IsAlwaysEditable);
		}

		private bool IsReadOnlyByGroupItemsAndMode(ContextToken token, ProxyBase proxy, FacetViewGroup group)
		{
			// The count comparison is true when every item of the group is listed as read-only.
			// The cheaper mode and count tests run before IsReadOnly.
			return this.MapToEditorMode || group.Group.Items.Count == group.ReadOnlyItems.Count() || this.IsReadOnly(token, proxy) || !group.EditableItems.IsEmpty();
		}

		private bool IsReadOnlyByPermissionsAndAuthor(ContextToken token, ProxyBase proxy)
		{
			// For dialog proxies the permission check targets the entity proxy instead of the
			// dialog's primary entity.
			IEntity primaryEntity = ProxyBase.IsDialogProxy(proxy, out _, out EntityProxy entityProxy) ? entityProxy : proxy.PrimaryEntity;

			if (CanEditAccordingToCheckedOutAttribute(token, proxy) && this.CanEditAccordingToAuthorAttributes(token, proxy))
			{
				// Once the checked-out and author checks pass, a null token counts as editable.
				// Otherwise the EditElement permission decides.
				return token != null && !PermissionHelper.IsPermitted(token, primaryEntity, PermissionType.EditElement);
			}

			return true;
		}

		/// <summary>
		/// The diagram is the parent's mapped diagram for the primary mapping. Otherwise it is the
		/// parent's last version as seen by an editor through the system user. Only shapes of the
		/// child's element container that have no connections are deleted. The method returns true
		/// on every path.
		/// </summary>
		private bool RemoveChildRelationForContainerShapeMappedRelation(ProxyBase parent, ProxyBase child, HierarchicalElementRelationType relationType, RelationMapping mapping)
		{
			ReleaseCycleBehaviourBase releaseBehaviour = Context.Behaviours.ReleaseBehaviour;

			IItem childItem = releaseBehaviour.GetElementContainer(child.PrimaryEntity);

			IDiagram diagram;

			if (relationType.PrimaryMapping == mapping)
			{
				diagram = parent.GetMappedDiagram();
			}
			else
			{
				diagram = releaseBehaviour.GetLastVersionEntity(parent.PrimaryEntity, Role.Editor, Context.Storage.GetSystemUser(), LastVersionStrategy.DetectFromRole, false) as IDiagram;

				// A non-primary diagram that is not in process is left untouched.
				if (!releaseBehaviour.IsInStateInProcess(diagram))
				{
					return true;
				}
			}

			IEnumerable<IShape> shapes = diagram.GetShapes().Where(s => s.Item.PrimaryKey.Equals(childItem.PrimaryKey));

			// ToList materializes the query before any deletion, so deleting shapes does not alter
			// the sequence being enumerated.
			foreach (IShape shape in shapes.ToList())
			{
				if (!shape.GetConnectedShapes().Any())
				{
					Context.Storage.Delete(shape.PrimaryKey);
				}
			}

			return true;
		}

		private bool TryGetApiProperties(ContextToken token, out IDictionary<string, FacetViewProperty> properties, out string error)
		{
			// Comparison ignores case, so "Name" and "name" count as the same API name and
			// conflict.
			Dictionary<string, FacetViewProperty> propertyByApiName = new Dictionary<string, FacetViewProperty>(StringComparer.OrdinalIgnoreCase);
			// The out parameter points to the live dictionary, so on failure it holds the
			// properties collected before the conflict.
			properties = propertyByApiName;
			error = null;

			foreach (FacetViewProperty item in this.GetProperties(token))
			{
				string apiName = item.GroupItem.GetLocalizedDisplayName(token.Context.Storage, CultureInfo.InvariantCulture, CultureVariant.ApiName);

				if (string.IsNullOrWhiteSpace(apiName))
				{
					continue;
				}

				// Attributes whose type is unknown, or whose data type is one of those listed, are
				// left out of the API mapping.
				if (item.GroupItem is Attribute attribute && (!token.Context.Method.AttributeTypes.TryGetValue(attribute.Key, out IAttributeType attributeType) || attributeType.DataType.In(AttributeDataType.ConstNameReturn, AttributeDataType.Password, AttributeDataType.Action, AttributeDataType.CustomData, AttributeDataType.Related, AttributeDataType.SearchQuery)))
				{
					continue;
				}

				if (propertyByApiName.ContainsKey(apiName))
				{
					// The message names both the property keys and the group keys of the
					// conflicting pair.
					error = $"The API name {apiName} was configured for property {item.GroupItem.Key} (in group {item.Group.Key}) and property {propertyByApiName[apiName].GroupItem.Key} (in group {propertyByApiName[apiName].Group.Key}).";
					return false;
				}

				propertyByApiName.Add(apiName, item);
			}

			return true;
		}
	}
}
