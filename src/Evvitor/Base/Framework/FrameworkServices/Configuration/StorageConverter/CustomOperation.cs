/*
 * Runs a configurable converter step whose work lives in a CustomOperationBase implementation
 * chosen through Settings. Each Run overload of CustomOperation logs its Id when present and calls
 * the matching RunCustomConverter on OperationSetting. That method obtains an implementation via
 * GetInstance, copies the entry's Id onto it and calls its Run for a storage, an entity or a set
 * of entities. Failures are logged with the step Id and Settings.Implementation, then rethrown
 * unless CatchException is set, in which case the step reports false.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
#pragma warning disable 1591

    public class CustomOperation : ConverterEntry
    {
        /// <summary>
        /// False by default, so the exception propagates to the caller after logging; true turns
        /// the failure into a false result.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool CatchException { get; set; }
        [XmlElement("Settings")]
        [DefaultValue(null)]
        public OperationSetting Settings { get; set; }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            if (!string.IsNullOrWhiteSpace(Id)) options?.EventLog?.LogInformation(0, "{Name}: {Id}", nameof(CustomOperation), Id);

            try
            {
                // The value from RunCustomConverter, obtained via Settings.TryGet, is what this
                // step returns.
                return Settings.TryGet(s => s.RunCustomConverter(context, this, options));
            }
            catch (Exception ex)
            {
                options?.EventLog?.LogException(ex);
                // "[missing]" replaces a blank Id so the error line still names a step.
                options?.EventLog?.LogEvent(null, System.Diagnostics.TraceEventType.Error, 0, "{0} --- Converter id: {1} --- Converter implementation: {2}",
                    "Unable to run converter step",
                    string.IsNullOrWhiteSpace(Id) ? "[missing]" : Id,
                    Settings.Implementation
                    );
                // A bare throw keeps the original stack trace.
                if (!CatchException) throw;
                return false;
            }
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (!string.IsNullOrWhiteSpace(Id)) options?.EventLog?.LogInformation(0, "{Name}: {Id}", nameof(CustomOperation), Id);

            try
            {
                return Settings.TryGet(s => s.RunCustomConverter(context, this, options));
            }
            catch (Exception ex)
            {
                // Only this overload records which entity failed, by its debugging name, type,
                // origin key and origin application.
                options?.EventLog?.LogException(ex, exceptionInfo: $"Entity name '{context.TryGetDebuggingName()}', type '{context?.Type}', origin key {context.OriginKey} and origin application {context.OriginApp}.");
                options?.EventLog?.LogEvent(null, System.Diagnostics.TraceEventType.Error, 0, "{0} --- Converter id: {1} --- Converter implementation: {2}",
                    "Unable to run converter step",
                    string.IsNullOrWhiteSpace(Id) ? "[missing]" : Id,
                    Settings.Implementation
                    );
                if (!CatchException) throw;
                return false;
            }
        }

        public override bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
        {
            // An empty set returns false before logging or creating an implementation; the other
            // overloads have no such guard.
            if (entities.IsEmpty()) return false;

            if (!string.IsNullOrWhiteSpace(Id)) options?.EventLog?.LogInformation(0, "{Name}: {Id}", nameof(CustomOperation), Id);

            try
            {
                return Settings.TryGet(s => s.RunCustomConverter(entities, this, options));
            }
            catch (Exception ex)
            {
                options?.EventLog?.LogException(ex);
                options?.EventLog?.LogEvent(null, System.Diagnostics.TraceEventType.Error, 0, "{0} --- Converter id: {1} --- Converter implementation: {2}",
                    "Unable to run converter step",
                    string.IsNullOrWhiteSpace(Id) ? "[missing]" : Id,
                    Settings.Implementation
                    );
                if (!CatchException) throw;
                return false;
            }
        }
    }

    public class OperationSetting : ProviderSetting<CustomOperationBase>
    {

        [XmlIgnore]
        protected override string DefaultNamespace => "Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations";

        /// <summary>
        /// Id is set in the initializer passed to GetInstance, so it is in place before Run; the
        /// three overloads differ only in which Run they call.
        /// </summary>
        public bool RunCustomConverter(IEntity entity, ConverterEntry entry, ConverterOptions options)
        {
            return GetInstance(c =>
            {
                c.Id = entry.Id;
            }).Run(entity, options);
        }

        public bool RunCustomConverter(IEnumerable<IEntity> entities, ConverterEntry entry, ConverterOptions options)
        {
            return GetInstance(c =>
            {
                c.Id = entry.Id;
            }).Run(entities, options);
        }

        public bool RunCustomConverter(IStorage storage, ConverterEntry entry, ConverterOptions options)
        {
            return GetInstance(c =>
            {
                c.Id = entry.Id;
            }).Run(storage, options);
        }
    }
#pragma warning restore 1591
}
