/*
 * Builds a read-only text listing the items connected to the current item, each formatted with a
 * configured format string and joined by a configured separator. GetValue first reduces a shape or
 * diagram to its underlying item. It then works out which item types count as connected from the
 * release-cycle behaviour. It prefers the shapes on the association diagram of the item's latest
 * version. Only when that yields nothing does it fall back to direct source and target connections
 * filtered by the configured connection type. Connected items that are not version entities are
 * replaced by their latest version before formatting, and repeated texts are dropped. IsEmpty runs
 * the full GetValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	/// AttributeProvider which outputs connected elements based on the format string
	/// </summary>
	public class ConnectedItem : IAttributeValueProvider
	{
		private readonly string? _connectionType;
		private readonly string _formatString;
		private readonly string? _itemType;
		private readonly string? _separator;
		/// <summary>
		/// Fetched in the constructor. GetValue replaces it with a new lookup from the service
		/// locator when the stored instance is a FixedContextService, and this service supplies the
		/// role used for every version lookup.
		/// </summary>
		private IContextService _contextService;

		/// <summary>
		/// Initializes a new instance of the <see cref="ConnectedItem"/> class.
		/// </summary>
		/// <param name="settings">ProviderSetting.</param>
		public ConnectedItem(ProviderSetting<IAttributeValueProvider>? settings)
		{
			// When settings is null, only this field is set. GetValue then returns an empty string
			// at the item type check.
			this._contextService = ServiceLocator.Current.GetService<IContextService>(null);
			if(settings != null)
			{
				// ItemType and FormatString are required, and a missing or blank value throws
				// ParameterException. ConnectionType may stay null, and Separator defaults to an
				// empty string.
				this._itemType = settings.TryGetValue("ItemType", out var setting) ? setting.Value : null;
				if(string.IsNullOrWhiteSpace(this._itemType))
				{
					throw new ParameterException(nameof(_itemType), ".ctor");
				}

				this._formatString = settings.TryGetValue("FormatString", out setting) ? setting.Value : null;
				if(string.IsNullOrWhiteSpace(this._formatString))
				{
					throw new ParameterException(nameof(this._formatString), ".ctor");
				}

				this._connectionType = settings.TryGetValue("ConnectionType", out setting) ? setting.Value : null;
				this._separator = settings.TryGetValue("Separator", out setting) ? setting.Value : string.Empty;
			}
		}

		/// <summary>
		/// Determines whether this instance [can write] the specified context.
		/// </summary>
		/// <param name="context">Current context.</param>
		/// <param name="entity">Current entity.</param>
		/// <param name="culture">Current culture.</param>
		/// <param name="type">Current type.</param>
		/// <returns><c>true</c> if this instance [can write] the specified context; otherwise, <c>false</c>.</returns>
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="context">Current context.</param>
		/// <param name="entity">Current entity.</param>
		/// <param name="culture">Current culture.</param>
		/// <param name="type">Current type.</param>
		/// <returns>ConnectedItems.</returns>
		/// <exception cref="ParameterException">The entity does not resolve to an item.</exception>
		public object? GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// A shape is replaced by its item and a diagram by its linked object item. If the
			// result is not an item, ParameterException is thrown.
			if(entity is IShape shape)
			{
				entity = shape.Item;
			}

			if(entity is IDiagram diagram)
			{
				entity = diagram.GetLinkedObjectItem();
			}

			if(entity is not IItem item)
			{
				throw new ParameterException(nameof(item), "GetValue");
			}

			// Without a method from the item's application-layer storage no entity types can be
			// resolved, so the result is an empty string rather than null.
			IMethod? sourceMethod = item.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
			if(sourceMethod == null)
			{
				return string.Empty;
			}

			if(string.IsNullOrWhiteSpace(this._itemType))
			{
				return string.Empty;
			}

			var releaseCycleBehaviour = context.Behaviours?.ReleaseBehaviour;
			var itemRelaseCycleElement = releaseCycleBehaviour?.GetReleaseCycleElementType(item);
			var targetReleaseCycleElement = releaseCycleBehaviour?.GetReleaseCycleElementType(this._itemType!);
			// The connected types are the version type and the element container type of the
			// configured item type's release-cycle element, with null entries removed.
			var connectedElementTypes =
				new[]
				{
					targetReleaseCycleElement?.VersionType,
					targetReleaseCycleElement?.ElementContainerType
				}.ExcludeNullValues();

			// If the configured item type has no release-cycle element, the configured item type
			// alone counts as connected.
			if(targetReleaseCycleElement == null)
			{
				connectedElementTypes = StorageUtility.YieldThis(this._itemType!);
			}

			if(this._contextService is FixedContextService)
			{
				this._contextService = ServiceLocator.Current.GetService<IContextService>(null);
			}

			var userService = ServiceLocator.Current.GetService<IUserService>();
			var foundElementsInCurrentCycle = new List<IItem>();
			// The association-diagram search needs a release behaviour, a release-cycle element
			// for the item and a user service. Otherwise the list stays empty and the
			// direct-connection fallback below runs.
			if(releaseCycleBehaviour != null && itemRelaseCycleElement != null && userService != null)
			{
				var SourceItemType = item is not null ? sourceMethod.FindEntityType(item) as IItemType : null;
				if(SourceItemType != null)
				{
					IDiagram? sourceDiagram = null;
					bool associationDiagramFound = true;
					// The latest version is chosen for the current role and user. The flag ends
					// false when no version is found, or when an item or diagram version has no
					// association diagram.
					var sourceVersionEntity = releaseCycleBehaviour.GetLastVersionEntity(
						item,
						this._contextService.CurrentRole,
						userService.CurrentUserEntity,
						LastVersionStrategy.DetectFromRole);
					if(sourceVersionEntity == null)
					{
						associationDiagramFound = false;
					}

					if(sourceVersionEntity is IItem sourceVersionEntityItem
					   && !sourceVersionEntityItem.TryGetAssociationDiagram(out sourceDiagram!))
					{
						associationDiagramFound = false;
					}

					if(sourceVersionEntity is IDiagram sourceVersionEntityDiagram
					   && !sourceVersionEntityDiagram.TryGetAssociationDiagram(
						   out sourceDiagram!))
					{
						associationDiagramFound = false;
					}

					if(associationDiagramFound)
					{
						// Only shapes whose item type is one of the connected types are collected.
						foreach(var diagramShape in sourceDiagram!.GetShapes())
						{
							if(diagramShape.Item?.Type is not null && diagramShape.Item.Type.In(connectedElementTypes))
							{
								foundElementsInCurrentCycle.Add(diagramShape.Item);
							}
						}
					}
				}
			}
			bool hasAssociationDiagrams = false;
			bool hasNoAssociationDiagrams = false;


			// hasNoAssociationDiagrams is set true when the diagram type registered under the
			// version type names an association diagram. If no diagram type is registered, the
			// item type registered under it is checked the same way.
			if(itemRelaseCycleElement != null && sourceMethod.DiagramTypes.TryGetValue(itemRelaseCycleElement.VersionType, out var diagramType))
			{
				hasNoAssociationDiagrams = !string.IsNullOrWhiteSpace(diagramType.AssociationDiagram);
			}
			else if(itemRelaseCycleElement != null && sourceMethod.ItemTypes.TryGetValue(itemRelaseCycleElement.VersionType, out var itemType))
			{
				hasNoAssociationDiagrams = !string.IsNullOrWhiteSpace(itemType.AssociationDiagram);
			}
			// Direct connections are used only when the association diagram gave nothing. Source
			// and target items of the connected types, joined by the configured connection type,
			// are merged without duplicates. hasAssociationDiagrams records whether this fallback
			// found any.
			if(foundElementsInCurrentCycle.IsEmpty())
			{
				foundElementsInCurrentCycle =
					item.GetConnectedSourceItems(connectedElementTypes.ToHashSet(), StorageUtility.YieldThis(this._connectionType).ToHashSet())
					.Concat(item.GetConnectedTargetItems(connectedElementTypes.ToHashSet(), StorageUtility.YieldThis(this._connectionType).ToHashSet())).Distinct().ToList();

				hasAssociationDiagrams = foundElementsInCurrentCycle.IsNotEmpty();
			}

			var isElementContainer = itemRelaseCycleElement?.IsElementContainer(item) == true;

			List<string> connectedItems = new();

			if (hasAssociationDiagrams && isElementContainer && hasNoAssociationDiagrams)
			{
				//When there are directly connected elements and the current Item is an element container and its version type defines an association diagram then return nothing
				return null;
			}

			foreach (var connectedItem in foundElementsInCurrentCycle)
			{
				var connectedEntity = connectedItem as IEntity;
				// A non-version item is swapped for its latest version for the current role and
				// user, and stays itself when none is found. With no release behaviour, items are
				// formatted as they are.
				if (releaseCycleBehaviour?.IsVersionEntity(connectedItem) == false)
				{
					connectedEntity = releaseCycleBehaviour.GetLastVersionEntity(
						connectedItem,
						this._contextService.CurrentRole,
						userService!.CurrentUserEntity,
						LastVersionStrategy.DetectFromRole) ?? connectedItem;
				}

				var formattedString = connectedEntity.Format(this._formatString, context, culture);

				// Blank texts are skipped, and Distinct below keeps one copy of repeated texts.
				// For example, texts "A", "A", "B" with separator "; " give "A; B".
				if (!string.IsNullOrWhiteSpace(formattedString))
				{
					connectedItems.Add(formattedString);
				}
			}

			return string.Join(this._separator, connectedItems.Distinct());
		}

		/// <summary>
		/// Determines whether the provided value is empty.
		/// </summary>
		/// <param name="context">Current Context.</param>
		/// <param name="entity">Current Entity.</param>
		/// <param name="culture">Current culture.</param>
		/// <param name="type">Current type.</param>
		/// <returns><c>true</c> if the value is empty; otherwise, <c>false</c>.</returns>
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// IsEmpty computes the full value. When the method knows the attribute type, that
			// type's emptiness rule decides. Otherwise only a null result counts as empty, so an
			// empty string counts as a value.
			if(!MethodHelper.TryGetAttributeType(context.Method, type, out var attributeType))
			{
				return this.GetValue(context, entity, culture, type) == null;
			}

			return attributeType.IsEmpty(this.GetValue(context, entity, culture, type));
		}

		/// <summary>
		/// Writing is not supported.
		/// </summary>
		/// <param name="context">Current context.</param>
		/// <param name="entity">Current entity.</param>
		/// <param name="culture">Current culture.</param>
		/// <param name="type">Current type.</param>
		/// <param name="value">Value to set.</param>
		/// <exception cref="NotSupportedException">Always thrown.</exception>
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object? value)
		{
			throw new NotSupportedException();
		}
	}
}
