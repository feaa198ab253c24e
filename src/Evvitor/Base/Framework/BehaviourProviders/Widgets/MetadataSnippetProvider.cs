/*
 * Builds the payload for a widget that shows one property of a related element. The given proxy's
 * entity carries an origin key, which is loaded from storage and wrapped in a proxy. It also
 * carries the name of the property to show. That property is looked up in the related element's
 * detail view data source, and its value is read and classified by data type. Everything is
 * returned as an anonymous object holding key, value, type, localized name, reference keys and a
 * read-only flag. Any step that yields nothing ends in an error result.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Globalization;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets
{
	public class MetadataSnippetProvider : IWidgetProvider
	{
		public OperationDataResult<object> GetData(ProxyBase proxy, FacetViewSelection selection)
		{
			if (proxy == null)
			{
				return new OperationDataResult<object>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
			}

			// The origin key stored on the proxy's own entity decides which element is loaded; the
			// selection only supplies the context and its storage.
			var originKey = RelatedEntitiesContext.GetOriginKey(proxy.PrimaryEntity, "application/x-attribute.originkey");
			if (originKey == null)
			{
				return new OperationDataResult<object>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
			}

			var storage = selection.Token.Context.Storage;
			var entity = storage.LoadByOriginKey<IEntity>(originKey);
			if (entity == null)
			{
				return new OperationDataResult<object>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
			}

			var relatedProxy = ProxyBase.Get(selection.Token.Context, entity);
			if (relatedProxy == null)
			{
				return new OperationDataResult<object>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
			}

			var attributeKey = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "ATX_VALID_FOR_FACETVIEW_PROPERTY", CultureInfo.InvariantCulture);
			if (string.IsNullOrWhiteSpace(attributeKey))
			{
				return new OperationDataResult<object>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
			}

			// The facet only has to resolve; a null result means the rules cannot place the loaded
			// entity, and the action is reported as not performable.
			var relatedFacet = selection.Token.Context.Rules.DetermineFacet(entity);
			if (relatedFacet == null)
			{
				return new OperationDataResult<object>(null, OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);
			}

			// The detail view token is derived for the related proxy's type hierarchy, and the
			// property lookup runs against that token's extended-filter variant for the related
			// proxy.
			if (!ContextToken.TryCreateDetailViewContextToken(
				selection.Token, relatedProxy.PrimaryEntityType.InheritanceHierarchy, out var contextToken))
			{
				return new OperationDataResult<object>(null, OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);
			}

			var dataSource = contextToken.FacetView.DataSource;
			var property = dataSource.GetProperty(
				ContextToken.CreateContextTokenWithExtendedFilters(contextToken, relatedProxy), attributeKey);
			if (property == null)
			{
				return new OperationDataResult<object>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
			}

			// A plain attribute, or a property whose group item is not a related context, takes
			// its attribute type's data type, with Unknown when no attribute type comes back; only
			// non-attribute properties backed by a RelatedContextBase are classified as Related.
			AttributeDataType attributeDataType;
			if (property.IsAttribute(selection.Token.Context, out var attributeType)
			    || !(property.GroupItem is RelatedContextBase))
			{
				attributeDataType = attributeType?.DataType ?? AttributeDataType.Unknown;
			}
			else
			{
				attributeDataType = AttributeDataType.Related;
			}

			var value = property.Getter(relatedProxy, selection.Token);
			switch (attributeDataType)
			{
				case AttributeDataType.Date:
					// A missing date stays empty; any other date is rendered in data culture short
					// format.
					value = ((DateTime?)value)
					         ?.ToString("d", ExternalServices.GetDataCulture());
					break;
				// Value and multi-selection types get the extra selectableValues list, built from
				// the element type's primary mapped entity type; a property that is not an
				// attribute cannot supply that list and yields an error instead.
				case AttributeDataType.MultiSelectionValue:
				case AttributeDataType.Value:
					if (property.IsAttribute(selection.Token.Context, out attributeType))
					{
						var elementType = selection.Token.Context.RuleSet.GetElementType(entity);
						return new OperationDataResult<object>(new
						{
							key = attributeKey,
							value,
							dataType = attributeDataType,
							name = property.GetLocalizedDisplayName(selection.Token.Context.Storage),
							referenceElementKey = entity.OriginKey,
							referenceFacetKey = relatedProxy.FacetType.Name,
							referenceViewKey = "Detail",
							selectableValues = attributeType
								.CompleteSelectableValues(elementType.GetPrimaryMappedEntityType(selection.Token.Context), entity),
							readonly_ = property.IsReadOnly
						});
					}

					return new OperationDataResult<object>(null, OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);
				// When the group item is a related context, read-only comes from that context
				// rather than from the property.
				case AttributeDataType.Related:
					return new OperationDataResult<object>(new
					{
						key = attributeKey,
						value,
						dataType = attributeDataType,
						name = property.GetLocalizedDisplayName(selection.Token.Context.Storage),
						referenceElementKey = entity.OriginKey,
						referenceFacetKey = relatedProxy.FacetType.Name,
						referenceViewKey = "Detail",
						readonly_ = property.GroupItem is RelatedContextBase relatedContextBase
							? relatedContextBase.ReadOnly
							: property.IsReadOnly
					});
			}

			// Dates, Unknown and every other data type share this payload, which has no
			// selectableValues.
			return new OperationDataResult<object>(new
			{
				key = attributeKey,
				value,
				dataType = attributeDataType,
				name = property.GetLocalizedDisplayName(selection.Token.Context.Storage),
				referenceElementKey = entity.OriginKey,
				referenceFacetKey = relatedProxy.FacetType.Name,
				referenceViewKey = "Detail",
				readonly_ = property.IsReadOnly
			});
		}
	}
}
