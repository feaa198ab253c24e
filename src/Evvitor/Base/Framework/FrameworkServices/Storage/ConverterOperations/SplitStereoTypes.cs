/*
 * Splits one stereotype item into one item per target type and points each referencing item at the
 * copy of its own type. The constructor requires non-empty EntityTypes and TargetTypes settings.
 * Run finds items of the entity types whose ATX_STEREO_TYPE equals the item's origin key. With
 * none found, the item takes the first target type and a copy is made for each further target.
 * Otherwise types come from the referencing items' stereotype mappings. The original item and new
 * copies are stored together with their dependencies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Splits stereotypes on existing elements. Creates new ones for all given values. 
	/// Useful for repairing de-register issues.
	/// </summary>
	public class SplitStereoTypes : CustomEntityOperationBase
	{
		private const string _idAttribute = "AT_ID";
		private const string _stereoTypeAttribute = "ATX_STEREO_TYPE";
		private readonly HashSet<string> _entityTypes;
		private readonly HashSet<string> _targetTypes;
		/// <summary>
		/// Initializes a new instance of the <see cref="SplitStereoTypes"/> class.
		/// </summary>
		public SplitStereoTypes(OperationSetting settings)
		{
			if (settings == null)
			{
				throw new ArgumentNullException(nameof(settings));
			}

			// A missing setting yields an empty set, which the checks below reject with
			// ArgumentNullException.
			_entityTypes = (settings.TryGetValue("EntityTypes", out var setting)
				               ? setting.SplitValueToHashSet()
				               : Enumerable.Empty<string>()).ToHashSet();
			_targetTypes = (settings.TryGetValue("TargetTypes", out setting)
				                ? setting.SplitValueToHashSet()
				                : Enumerable.Empty<string>()).ToHashSet();
			if (_entityTypes.IsEmpty())
			{
				throw new ArgumentNullException(nameof(settings), "EntityTypes is empty.");
			}

			if (_targetTypes.IsEmpty())
			{
				throw new ArgumentNullException(nameof(settings), "TargetTypes is empty.");
			}
		}

		/// <inheritdoc />
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			if (!(entity is IItem item)) return false;
			if (entity.Storage == null) return false;
			if (_entityTypes.IsEmpty()) return false;
			if (_targetTypes.IsEmpty()) return false;

			var ruleSet = GetRuleSet(item.Storage);
			var method = GetMethod(item.Storage);
			// The search returns every item of the entity types whose stereotype attribute equals
			// this item's origin key, sorted by that attribute.
			var affectedItems = StorageFindEntitiesUtility.FindEntities(item.Storage,
				StorageUtility.YieldThis<OrderByAttribute>(new OrderByAttribute(_stereoTypeAttribute)), -1, null,
				_entityTypes, new ViewAttributeFilter(_stereoTypeAttribute, item.OriginKey,
				ViewAttributeFilter.ViewAttributeFilterOperator.Equals));

			var entitiesToStore = new List<IEntity> { item };
			// The item gets a default type up front; which target counts as first follows the
			// set's enumeration order.
			item.Type = _targetTypes.First();
			// Example: with targets A, B and C and no referencing items, the item becomes A and
			// copies of types B and C are created.
			if (!affectedItems.Any())
			{
				if (_targetTypes.Count > 1)
				{
					foreach (var target in _targetTypes.Skip(1))
					{
						var newItem = CreateNewStereoTypeItem(item, target);
						entitiesToStore.Add(newItem);
					}
				}

				item.Storage.StoreWithDependencies(entitiesToStore);
				return true;
			}

			// The flag becomes true once the original item has been typed, so only the first
			// qualifying referencing item claims the original.
			var isFirst = false;
			var referenceLookup = new Dictionary<string, IItem>();
			foreach (var affectedItem in affectedItems)
			{
				// A referencing item is skipped when it has no element type or stereotype, or when
				// its first mapping is missing, is not a target type or is unknown to the method.
				var stereotypeElement = ruleSet.GetElementType(affectedItem);
				if (stereotypeElement == null) continue;
				if (stereotypeElement.StereoType == null) continue;

				var first = stereotypeElement.StereoType.OrderedMappings.FirstOrDefault();
				if (first == null) continue;
				if (!_targetTypes.Contains(first.EntityTypeString)) continue;
				if (!method.ItemTypes.ContainsKey(first.EntityTypeString)) continue;
				if (!isFirst)
				{
					// The original adopts the mapped type of the first qualifying item, replacing
					// the default set above.
					item.Type = first.EntityTypeString;
					if (!referenceLookup.ContainsKey(first.EntityTypeString))
					{
						referenceLookup[first.EntityTypeString] = item;
					}

					isFirst = true;
					continue;
				}

				// Example: with mappings A, B, B, A, the first claims the original as A. The
				// second gets a new B copy. The third is pointed to that copy, and the fourth to
				// the original.
				if (referenceLookup.ContainsKey(first.EntityTypeString))
				{
					var reference = referenceLookup[first.EntityTypeString].OriginKey;
					StorageUtility.SetAttributeValue(affectedItem, _stereoTypeAttribute, CultureInfo.InvariantCulture,
						reference);
					continue;
				}

				var newItem = CreateNewStereoTypeItem(item, first.EntityTypeString);
				if (!referenceLookup.ContainsKey(first.EntityTypeString))
				{
					referenceLookup[first.EntityTypeString] = newItem;
				}

				StorageUtility.SetAttributeValue(affectedItem, _stereoTypeAttribute, CultureInfo.InvariantCulture,
					newItem.OriginKey);
				entitiesToStore.Add(newItem);
			}

			item.Storage.StoreWithDependencies(entitiesToStore);
			return true;
		}

		/// <summary>
		/// Creates a transient item of the source's kind with an origin key. It copies every
		/// attribute except AT_ID, then sets AT_ID to the source ID plus "_" and the target type,
		/// e.g. "S1" and "B" give "S1_B", or to a new GUID when the source has no ID.
		/// </summary>
		private IItem CreateNewStereoTypeItem(IItem sourceItem, string targetType)
		{
			var newItem = StorageUtility.EnsureOriginKey(sourceItem.Storage.CreateTransientItem(sourceItem.Kind));
			newItem.Type = targetType;
			foreach (var attribute in sourceItem.GetAttributes().Where(a => a.Type != _idAttribute))
			{
				StorageUtility.SetAttributeValue(newItem, attribute.Type, attribute.Culture, attribute.Value);
			}

			var attr = sourceItem.GetAttribute(_idAttribute, CultureInfo.InvariantCulture);
			var value = attr != null ? $"{attr.Value}_{targetType}" : Guid.NewGuid().ToString();
			StorageUtility.SetAttributeValue(newItem, _idAttribute, CultureInfo.InvariantCulture, value);
			return newItem;
		}
	}
}
