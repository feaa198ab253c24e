using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Services.ContextService;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
#pragma warning disable 1591

    /// <summary>
    /// Configured step of the AML import that hands the work to an operation named in Settings,
    /// created for the context of the storage being converted. Like CustomOperation, a failure is
    /// logged and rethrown unless CatchException is true; then the step reports no change.
    /// </summary>
    public class AmlOperation : ConverterEntry
    {
        [XmlAttribute]
        [DefaultValue(false)]
        public bool CatchException { get; set; }

        [XmlElement("Settings")]
        [DefaultValue(null)]
        public AmlOperationSetting Settings { get; set; }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            return this.Run(options, () => this.CreateOperation(storage).Run(storage, options), null);
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            return this.Run(options, () => this.CreateOperation(entity?.Storage).Run(entity, options), entity);
        }

        public override bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
        {
            // An empty sequence returns false before any operation is created.
            if (entities.IsEmpty()) return false;

            return this.Run(options, () => this.CreateOperation(entities.First().Storage).Run(entities, options), null);
        }

        /// <summary>
        /// A new operation for every run, stamped with this entry's Id so its log lines match the
        /// configured step.
        /// </summary>
        private CustomOperationBase CreateOperation(IStorage storage)
        {
            IContext context = storage?.GetFromApplicationLayerStorage(als => als.Context);
            return this.Settings.GetInstance(c => c.Id = this.Id, context);
        }

        private bool Run(ConverterOptions options, Func<bool> run, IEntity entity)
        {
            if (!string.IsNullOrWhiteSpace(Id)) options?.EventLog?.LogInformation(0, "{Name}: {Id}", nameof(AmlOperation), Id);

            try
            {
                return run();
            }
            catch (Exception ex)
            {
                if (entity != null)
                    options?.EventLog?.LogException(ex, 0, $"Entity name '{entity.TryGetDebuggingName()}', type '{entity.Type}', origin key {entity.OriginKey} and origin application {entity.OriginApp}.");
                else
                    options?.EventLog?.LogException(ex, 0);
                options?.EventLog?.LogEvent(null, System.Diagnostics.TraceEventType.Error, 0, "{0} --- Converter id: {1} --- Converter implementation: {2}",
                    "Unable to run converter step",
                    string.IsNullOrWhiteSpace(Id) ? "[missing]" : Id,
                    Settings?.Implementation
                    );
                if (!CatchException) throw;
                return false;
            }
        }
    }
#pragma warning restore 1591
}
