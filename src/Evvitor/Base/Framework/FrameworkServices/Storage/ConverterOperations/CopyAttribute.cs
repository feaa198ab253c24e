/*
 * Copies the values of one attribute type into another attribute type, optionally across cultures,
 * on entities that pass filters for entity type name, type string and item kind. The constructor
 * reads every setting once. Run for a single entity applies the filters and copies the values. Run
 * for a storage asks the backend which commands it supports, then either sends one bulk copy
 * command or searches for matching entities and passes them to Run.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	public class CopyAttribute : CustomOperationBase
	{
		private readonly HashSet<string> _entityTypes;
		private readonly HashSet<string> _entityTypeStrings;
		private readonly bool _forceOverwrite;

		private readonly HashSet<ItemKind> _itemKinds;
		private readonly string _sourceAttribute;
		private readonly CultureInfo _sourceCulture;
		private readonly string _targetAttribute;
		private readonly CultureInfo _targetCulture;

		public CopyAttribute(IContext context, OperationSetting settings)
		{
			if (settings != null)
			{
				_sourceAttribute = settings.TryGetValue("SourceAttribute", out var entry) ? entry.Value : null;
				_targetAttribute = settings.TryGetValue("TargetAttribute", out entry) ? entry.Value : null;

				int? sourceCulture = GetNullableIntSetting("SourceCulture", settings, out entry);
				int? targetCulture = GetNullableIntSetting("TargetCulture", settings, out entry);

				_forceOverwrite = settings.TryGetValue("ForceOverwrite", out entry) && entry.GetValue<bool>();

				_entityTypes = GetHashSetSetting("EntityTypes", settings, out entry);

				_entityTypeStrings = GetHashSetSetting("EntityTypeStrings", settings, out entry);

				// A name that does not parse as an ItemKind becomes null, and OfType drops it. So
				// a list of only unknown names yields an empty set, which makes Run reject every
				// item.
				_itemKinds = settings.TryGetValue("ItemKinds", out entry)
								 ? entry.SplitValueToHashSet()
									   .Select(ItemKindFromName)
									   .OfType<ItemKind>()
									   .ToHashSet()
								 : null;

				if (sourceCulture.HasValue)
				{
					_sourceCulture = CultureInfo.GetCultureInfo(sourceCulture.Value);
				}

				if (targetCulture.HasValue)
				{
					_targetCulture = CultureInfo.GetCultureInfo(targetCulture.Value);
				}

				// A target culture without a source culture is not left as it is. The source
				// becomes the context's default data culture, and a warning is logged.
				if (_sourceCulture == null && _targetCulture != null)
				{
					_sourceCulture = context.DefaultDataCulture;
					LoggingUtility.LogWarning(ExternalServices.SystemEventLog, 0, 
						"For the converter CopyAttribute, only the target culture has been provided. Source culture was automatically set to: {SourceCulture}", _sourceCulture.EnglishName);
				}
			}
		}

		/// <summary>
		/// Names that MethodHelper cannot resolve are skipped. The sequence is lazy, so the names
		/// are resolved only when the command or query enumerates it.
		/// </summary>
		private static IEnumerable<Type> EntityTypeNamesToTypes(IEnumerable<string> values)
		{
			foreach (var value in values.CheckNull())
			{
				var et = MethodHelper.GetEntityTypeFromName(value);

				if (et != null)
				{
					yield return et;
				}
			}
		}

		/// <summary>
		/// Returns null when the key is missing, and Run treats that as no filter. The entry that
		/// was found is handed back through kvs.
		/// </summary>
		private static HashSet<string> GetHashSetSetting(string key, OperationSetting settings, out KeyValueSetting kvs)
		{
			if (!settings.TryGetValue(key, out kvs))
			{
				return null;
			}

			return kvs.SplitValueToHashSet();
		}

		private static int? GetNullableIntSetting(string key, OperationSetting settings, out KeyValueSetting kvs)
		{
			if (!settings.TryGetValue(key, out kvs))
			{
				return null;
			}

			return kvs.ValueToInt();
		}

		private static ItemKind? ItemKindFromName(string v)
		{
			if (!Enum.TryParse(v, out ItemKind k))
			{
				return null;
			}

			return k;
		}

		public override bool Run(IEntity entity, ConverterOptions options)
		{
			if (string.IsNullOrEmpty(_sourceAttribute) || string.IsNullOrEmpty(_targetAttribute))
			{
				return false;
			}

			// A null filter set means no filter. The ?. together with == false rejects only when a
			// set exists and lacks the value.
			if (_entityTypes?.Contains(entity.GetEntityType().Name) == false)
			{
				return false;
			}

			// ReSharper disable once PossibleNullReferenceException
			if (_entityTypeStrings?.Contains(entity?.Type) == false)
			{
				return false;
			}

			if (entity is IItem item)
			{
				if (_itemKinds?.Contains(item.Kind) == false)
				{
					return false;
				}
			}

			var changed = false;

			// With no source culture the culture filter is null, and _targetCulture is then null
			// as well. Each attribute is therefore written back under its own culture into the
			// target attribute type.
			foreach (var attribute in entity.GetAttributes(
						 _sourceAttribute.YieldThis(),
						 _sourceCulture?.YieldThis()))
			{
				try
				{
					// The target is written only when it is empty in that culture or
					// ForceOverwrite is set.
					if (_forceOverwrite || string.IsNullOrEmpty(entity.GetAttributeValue<string>(_targetAttribute, _targetCulture ?? attribute.Culture)))
					{
						entity.SetAttributeValue(_targetAttribute, _targetCulture ?? attribute.Culture, attribute.Value);
					}

					// changed is set even when a filled target was left alone. The result means a
					// source attribute was processed, not that a value was written.
					changed = true;
				}
				catch (ApplicationLayerStorage.MethodValidationException e)
				{
					// Only method validation failures are caught and logged. That attribute is
					// skipped and the loop goes on, while any other exception leaves Run.
					e.LogException();
				}
			}

			return changed;
		}

		public override bool Run(IStorage storage, ConverterOptions options)
		{
			var supportsCommand = new EntityQuerySupport();
			// If the support query fails, or the backend supports neither the bulk command nor
			// search arguments, nothing is done and false is returned.
			if (storage.Execute(supportsCommand))
			{
				if (supportsCommand.SupportedCommandTypes.Contains(typeof(ICopyAttributeCommand)))
				{
					var query = new CopyAttributeCommand(_sourceAttribute, _targetAttribute)
					{
						EntityTypes = EntityTypeNamesToTypes(_entityTypes),
						EntityTypeStrings = _entityTypeStrings,
						ForceOverride = _forceOverwrite,
						ItemKinds = _itemKinds,
						SourceCulture = _sourceCulture,
						TargetCulture = _targetCulture
					};

					// The bulk command counts as success only when it reports at least one changed
					// entity.
					return storage.Execute(query) && query.ChangedEntitiesCount > 0;
				}

				if (supportsCommand.SupportedCommandTypes.Contains(typeof(ISearchArgs)))
				{
					return HandleManualSearchAndExecution(storage, options);
				}
			}

			return false;
		}

		private bool HandleManualSearchAndExecution(IStorage storage, ConverterOptions options)
		{
			// Each optional filter is set to Include only when its setting has values. The
			// attribute type filter is always Include, and the culture filter is Include only when
			// a source culture is set.
			var query = new EntityQuery(
				EntityTypeNamesToTypes(_entityTypes),
				_itemKinds,
				_entityTypeStrings,
				_sourceAttribute.YieldThis(),
				_sourceCulture?.YieldThis(),
				null,
				null,
				null,
				LastVersionStrategy.DetectFromRole,
				_entityTypes?.Count > 0 ? SearchArgsFilterMode.Include : SearchArgsFilterMode.Ignore,
				_itemKinds?.Count > 0 ? SearchArgsFilterMode.Include : SearchArgsFilterMode.Ignore,
				_entityTypeStrings?.Count > 0 ? SearchArgsFilterMode.Include : SearchArgsFilterMode.Ignore,
				SearchArgsFilterMode.Include,
				_sourceCulture != null ? SearchArgsFilterMode.Include : SearchArgsFilterMode.Ignore,
				SearchArgsFilterMode.Ignore,
				true);

			// Fails when the search fails or yields no result. Otherwise the found entities are
			// passed to Run with the same options.
			return storage.Execute(query) && query.SearchResult != null && Run(query.SearchResult, options);
		}
	}
}
