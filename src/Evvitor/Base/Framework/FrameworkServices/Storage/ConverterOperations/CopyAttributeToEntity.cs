using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Converter operation class for copying attributes of an entity to other entities.
	/// The method CustomEntityOperationBase.Run is performed on each entity in the storage.
	/// </summary>
	public class CopyAttributeToEntity : CustomEntityOperationBase
	{
		private readonly HashSet<CultureInfo> _cultures = new HashSet<CultureInfo>();

		private readonly HashSet<string> _attributes;
		private readonly HashSet<string> _targetOriginKeys;
		private readonly bool _forceOverwrite;

		/// <summary>
		/// Initializes a new instance of the <see cref="CopyAttributeToEntity" /> class.
		/// Operation class for copying attributes (source) to other entities (target)
		/// </summary>
		/// <param name="context">The method context</param>
		/// <param name="settings">The given settings from the parameter file - these can be used as references for code</param>
		public CopyAttributeToEntity(IContext context, OperationSetting settings)
		{
			if (settings != null)
			{
				_attributes = GetHashSetSetting("Attributes", settings, out var kvSetting);
				var cultureStrings = GetHashSetSetting("Cultures", settings, out kvSetting);
				if (cultureStrings != null)
				{
					foreach (var cultureString in cultureStrings)
					{
						// Culture settings are LCIDs, so each entry must parse as an integer;
						// int.Parse throws otherwise.
						_cultures.Add(CultureInfo.GetCultureInfo(int.Parse(cultureString)));
					}
				}
				else
				{
					// Without a Cultures setting the invariant culture and every data culture are
					// used.
					_cultures.Add(CultureInfo.InvariantCulture);
					foreach (var dataCulture in context.DataCultures)
					{
						_cultures.Add(dataCulture);
					}
					LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, "For the converter CopyAttributeToEntity, all data cultures are used.");
				}

				_targetOriginKeys = GetHashSetSetting("TargetOriginKeys", settings, out kvSetting);

				// ForceOverwrite defaults to false when the setting is absent.
				_forceOverwrite = settings.TryGetValue("ForceOverwrite", out kvSetting) && kvSetting.GetValue<bool>();
			}
		}

		private static HashSet<string> GetHashSetSetting(string key, OperationSetting settings, out KeyValueSetting kvs)
		{
			if (!settings.TryGetValue(key, out kvs))
			{
				return null;
			}

			return kvs.SplitValueToHashSet();
		}

		/// <summary>
		/// Method Converter operation on entity level
		/// </summary>
		/// <param name="entity">Given entity to convert</param>
		/// <param name="options">The converter options of the convert call</param>
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			// Without both Attributes and TargetOriginKeys the operation does nothing for any
			// entity.
			if (_attributes == null)
			{
				return false;
			}

			if (_targetOriginKeys == null)
			{
				return false;
			}

			var converted = false;
			foreach (var culture in _cultures)
			{
				foreach (var a in _attributes)
				{
					var attribute = entity.GetAttribute(a, culture);
					if (attribute != null)
					{
						// The result is OR-ed so that one successful copy marks the whole entity
						// as converted.
						converted |= SetEntityAttribute(entity, attribute);
					}
				}
			}

			return converted;
		}

		private bool SetEntityAttribute(IEntity entity, IAttribute sourceAttribute)
		{
			try
			{
				// Only the first target key that loads is written to; the loop returns as soon as
				// one entity is found.
				foreach (var originKey in _targetOriginKeys)
				{
					var storable = entity.Storage.LoadByOriginKey<IEntity>(originKey);
					if (storable != null)
					{
						// Without ForceOverwrite an existing non-empty target value is kept.
						if (_forceOverwrite || string.IsNullOrEmpty(storable.GetAttributeValue<string>(sourceAttribute.Type, sourceAttribute.Culture)))
						{
							storable.SetAttributeValue(sourceAttribute.Type, sourceAttribute.Culture, sourceAttribute.Value, null);
						}
						// Returns true even when the value was kept, so a found target counts as
						// converted.
						return true;
					}
				}
			}
			// keep this structure as it is: Found templates doesn't have an Owner so "SetAttributeValue" throws an exception
			catch (ApplicationLayerStorage.MethodValidationException exception)
			{
				LoggingUtility.LogException(exception);
			}
			return false;
		}
	}
}
