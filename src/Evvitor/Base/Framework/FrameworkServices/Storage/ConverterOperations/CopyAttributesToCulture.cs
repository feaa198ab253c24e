using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	///     This operation will copy any entity matching the filtering rules from the
	///     source culture to all supplied target cultures.
	/// </summary>
	public class CopyAttributesToCulture : CustomStorageOperationBase
	{
		/// <summary>
		///     Gets or sets a value indicating whether to delete the same entity/attribute in the
		///     source language.
		/// </summary>
		private readonly bool _deleteInSourceCulture;

		/// <summary>
		///     Gets or sets the list of attribute types to affect.
		/// </summary>
		/// <value>
		///     The attribute types.
		/// </value>
		private readonly List<string> _attributeTypes;

		/// <summary>
		///     Gets or sets the source culture.
		/// </summary>
		/// <value>
		///     The source culture.
		/// </value>
		private CultureInfo _sourceCulture;

		/// <summary>
		///     Gets or sets the list of target cultures.
		/// </summary>
		/// <value>
		///     The target cultures.
		/// </value>
		private IEnumerable<CultureInfo> _targetCultures;

		/// <summary>
		/// A missing or non-positive source LCID falls back to the context's default data culture.
		/// </summary>
		public CopyAttributesToCulture(IContext context, OperationSetting settings)
		{
			if (settings != null)
			{
				int cultureLcid = settings.TryGetValue("SourceCulture", out var setting) ? setting.ValueToInt() : 0;
				_sourceCulture = cultureLcid > 0 ? CultureInfo.GetCultureInfo(cultureLcid) : context.DefaultDataCulture;

				var targetCultureValues = settings.TryGetValue("TargetCultures", out setting)
											  ? setting.SplitValueToHashSet()
											  : Enumerable.Empty<string>();

				var targetCultures = new List<CultureInfo>();
				foreach (string v in targetCultureValues)
				{
					// Entries that are not integers are logged and skipped, so an all-invalid list
					// leaves the targets empty and Run returns false.
					if (int.TryParse(v, out cultureLcid))
					{
						targetCultures.Add(CultureInfo.GetCultureInfo(cultureLcid));
					}
					else
					{
						context.EventLog.LogEvent(
							this,
							TraceEventType.Warning,
							0,
							"{LCID} is not a valid LCID. (CopyAttributesToCulture)",
							v);
					}
				}

				_targetCultures = targetCultures;
				_attributeTypes = settings.TryGetValue("AttributeTypes", out setting)
									  ? setting.SplitValueToHashSet().ToList()
									  : new List<string>();
				_deleteInSourceCulture = settings.TryGetValue("DeleteInSourceCulture", out setting) && setting.ValueToBool();
			}
		}

		/// <summary>
		/// Restores force validation only if it was on before SetForceValidation turned it off.
		/// </summary>
		private static void ResetForceValidation(
			ApplicationLayerStorage applicationLayerStorage,
			bool currentForceValidation)
		{
			if (currentForceValidation)
			{
				applicationLayerStorage?.EnableForceValidation();
			}
		}

		/// <summary>
		/// Returns the previous flag so the caller can restore it afterwards; with no application
		/// layer it reports false and nothing changes.
		/// </summary>
		private static bool SetForceValidation(ApplicationLayerStorage applicationLayerStorage)
		{
			if (applicationLayerStorage == null)
			{
				return false;
			}

			var result = applicationLayerStorage.ForceValidation;
			applicationLayerStorage.DisableForceValidation();
			return result;
		}

		/// <summary>
		///     Runs the specified storage.
		/// </summary>
		/// <param name="storage">The storage.</param>
		/// <param name="options">The options.</param>
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			// Without attribute types the operation does nothing, rather than touching every
			// attribute.
			if (_attributeTypes.IsEmpty())
			{
				return false;
			}

			var als = storage as ApplicationLayerStorage;

			// These null fallbacks apply when no settings were given, because then the constructor
			// leaves both fields unset.
			_sourceCulture ??= als?.Context.DefaultDataCulture ?? storage.GetDefaultDataCulture();

			_targetCultures ??= als?.Context.DataCultures.Except(als.Context.DefaultDataCulture.YieldThis())
								  ?? storage.GetNotDefaultDataCulture();

			if (_sourceCulture == null || _targetCultures.IsEmpty())
			{
				return false;
			}

			var anyChange = false;
			// Validation is switched off during the copy and restored in finally, even when an
			// exception is thrown.
			bool currentForceValidation = SetForceValidation(als);
			try
			{
				IEnumerable<IEntity> items = StorageFindEntitiesUtility.FindEntities<IItem, IDiagram>(
					storage,
					null,
					null,
					_attributeTypes,
					new[] { _sourceCulture });

				foreach (IEntity context in items)
				{
					IEnumerable<IAttribute> attributes = context.GetAttributes(_attributeTypes);

					ILookup<string, IAttribute> attriutesByType = attributes.ToLookup(x => x.Type);
					foreach (var attributesOfType in attriutesByType)
					{
						var sourceAttribute = attributesOfType.FirstOrDefault(x => _sourceCulture.Equals(x.Culture));
						if (sourceAttribute == null)
						{
							continue;
						}

						foreach (var targetCulture in _targetCultures)
						{
							// Only blank target values, including whitespace, are filled, so
							// existing translations are kept.
							if (string.IsNullOrWhiteSpace(context.GetAttributeValue(attributesOfType.Key, targetCulture, true)))
							{
								context.SetAttributeValue(attributesOfType.Key, targetCulture, sourceAttribute.Value);

								anyChange = true;
							}
						}

						// The source attribute is deleted even when every target already had a
						// value and nothing was copied, unless the source culture is also a target.
						if (_deleteInSourceCulture && !_targetCultures.Contains(_sourceCulture))
						{
							storage.Delete(sourceAttribute.PrimaryKey);
						}
					}
				}

				return anyChange;
			}
			finally
			{
				ResetForceValidation(als, currentForceValidation);
			}
		}
	}
}
