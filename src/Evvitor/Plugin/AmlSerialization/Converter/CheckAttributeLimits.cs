/*
 * Reports text attribute values that exceed a configured maximum length. The constructor reads the
 * attribute type, optional LCIDs and the limit from the settings. Run unwraps a proxy entity and
 * passes it to PerformCheck, which picks the attributes to inspect: one per configured LCID, or
 * every culture of the type. It hands each one to the three-argument overload. That overload
 * writes an Error entry to the report log for each text value longer than the limit, with
 * properties describing the entity and its diagram path. The entity is not changed, and Run
 * returns false in every case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
	internal class CheckAttributeLimits : CustomEntityOperationBase
	{
		private const string GROUP__CHECK_ATTRIBUTE_LIMITS = "Check attribute limits";
		private const string MESSAGE__ATTRIBUTE_TYPE_NOT_VALID_FOR_ENTITY = "Attribute type '{0}' on LCID {1} not valid for entity '{2}' of type '{3}' with origin key '{4}'.";
		private const string MESSAGE__CECK_MAXIMUM_TEXT_LENGTH_OVERFLOW = "The attribute '{0}' with the limit '{1}' fixed to the value {2} has currently a value of {3} and might be truncated automatically to the limit for {4} '{5}'. RECOMMENDATION: Check and, if appropriate, shorten attribute text and transfer extra length to the description.";
		private readonly IEnumerable<int> _attributeLcids;
		private readonly string _attributeType;
		private readonly int _maximumTextLength;

		private AmlOperationSetting _settings;

		public CheckAttributeLimits(AmlOperationSetting settings)
		{
			_settings = settings;

			// Without settings the fields keep their defaults: null LCIDs, a null type and a limit
			// of 0, so Run stops at the type check.
			if (_settings is {})
			{
				_attributeLcids = _settings.TryGetValue("AttributeLcids", out var setting) ? setting.GetValues<int>() : new List<int>();
				_attributeType = _settings.TryGetValue("AttributeType", out setting) ? setting.GetValue<string>() : string.Empty;
				// A limit of 0, the default, turns off the length check; string values then
				// produce the event log error further down.
				_maximumTextLength = _settings.TryGetValue("MaximumTextLength", out setting) ? setting.GetValue<int>() : 0;
			}
		}

		public override bool Run(IEntity entity, ConverterOptions options = null)
		{
			if (string.IsNullOrWhiteSpace(_attributeType))
			{
				if (options is ({ EventLog: { } eventLog }))
				{
					eventLog.LogError(0, "Check attribute limits Attribute type not specified!");
				}

				return false;
			}

			// A proxy is replaced by its OriginEntity so attributes are read from the underlying
			// entity; other entities are checked as given.
			var localEntity = ((entity as EntityProxy)?.OriginEntity) ?? entity;

			return PerformCheck(localEntity, options);
		}

		private bool PerformCheck(IEntity entity, ConverterOptions options = null)
		{
			// With LCIDs configured, only those cultures are checked; otherwise every attribute of
			// the type that the entity returns is checked.
			if (_attributeLcids.IsNotEmpty())
			{
				foreach (var cultureInfoId in _attributeLcids)
				{
					try
					{
						// Only MethodValidationException is handled in these loops. Any other
						// exception leaves the method and ends the check for this entity, such as
						// one from CultureInfo.GetCultureInfo for an unknown LCID.
						var cultureInfo = CultureInfo.GetCultureInfo(cultureInfoId);
						var attribute = entity.GetAttribute(_attributeType, cultureInfo);

						// The overload ignores a null attribute, so no message is written for a
						// culture without a value.
						PerformCheck(entity, attribute, options);
					}
					catch (ApplicationLayerStorage.MethodValidationException mve)
					{
						if (options is ({ EventLog: { } eventLog }))
						{
							eventLog.LogError(0, $"Check attribute limits ({mve.Message}): Attribute type '{{0}}' on LCID {{1}} not valid for entity '{{2}}' of type '{{3}}' with origin key '{{4}}'.", _attributeType, cultureInfoId, entity.GetDebuggingName(), entity.Type, entity.OriginKey);
						}
					}
				}
			}
			else
			{
				foreach (var attribute in entity.GetAttributes(_attributeType.YieldThis()))
				{
					try
					{
						PerformCheck(entity, attribute, options);
					}
					catch (ApplicationLayerStorage.MethodValidationException mve)
					{
						if (options is ({ EventLog: { } eventLog }))
						{
							eventLog.LogError(0, $"Check attribute limits ({mve.Message}): Attribute type '{{0}}' on LCID {{1}} not valid for entity '{{2}}' of type '{{3}}' with origin key '{{4}}'.", _attributeType, attribute.Culture.LCID, entity.GetDebuggingName(), entity.Type, entity.OriginKey);
						}
					}
				}
			}

			// The result does not depend on the findings, which are reported only through the
			// logs.
			return false;
		}

		private void PerformCheck(IEntity entity, IAttribute attribute, ConverterOptions options)
		{
			if (attribute is null)
			{
				return;
			}

			var value = attribute.Value;
			// Only string values are inspected; attributes of any other value type produce no
			// message at all.
			if (value is string textValue)
			{
				if (_maximumTextLength > 0)
				{
					// Example: with a limit of 80 and a 95-character value, the report states the
					// limit 80 and the current length 95.
					if (textValue.Length > _maximumTextLength)
					{
						var item = entity as IItem;
						// Only items have shapes. An item gets its path from the first shape's
						// diagram, while a diagram entity supplies its own path, so at most one
						// Diagram path property is non-null.
						var shape = entity is IItem ? item.GetShapes().FirstOrDefault() : null;

						// Properties that do not apply to the entity, such as OriginApp for items,
						// are passed as null entries.
						if (options is ({ } converterOptions))
						{
							converterOptions.ReportLog?.Log(ReportLogType.Error, GROUP__CHECK_ATTRIBUTE_LIMITS,
								string.Format(MESSAGE__CECK_MAXIMUM_TEXT_LENGTH_OVERFLOW, _attributeType, "MaximumTextLength", _maximumTextLength, textValue.Length, entity.GetEntityTypeDebuggingName(), entity.TryGetDebuggingName()),
								new ReportLogMessageProperty("Classification", entity is IDiagram ? "DiagramAttributeLimit" : "ItemAttributeLimit"),
								new ReportLogMessageProperty("RunTimeType", entity.GetEntityTypeDebuggingName()),
								new ReportLogMessageProperty("EntityType", entity.Type),
								new ReportLogMessageProperty("Kind", entity is IItem ? (entity as IItem).Kind.ToString() : "[missing]"),
								new ReportLogMessageProperty("OriginKey", entity.OriginKey),
								entity is IDiagram ? new ReportLogMessageProperty(nameof(entity.OriginApp), entity.OriginApp) : null,
								new ReportLogMessageProperty("Name", entity.TryGetDebuggingName()),
								entity is IDiagram ? new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(entity as IDiagram)) : null,
								shape?.Diagram is { } ? new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(shape.Diagram)) : null,
								new ReportLogMessageProperty("AttributeValue", textValue));
						}
					}
				}
				else if (options is ({ EventLog: { } eventLog }))
				{
					// Reached only for a string value when the limit is 0 or less.
					eventLog.LogError(0, $"Check attribute limits Attribute limit undefined or attribute value type ({value.GetType().Name}) limit check not supported!");
				}
			}
		}
	}
}
