/*
 * Base for converter steps that run per entity and can log progress. The collection overload
 * counts the entities, runs each one without stopping early, and reports true if any run did,
 * calling NotifyProgress after each.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public abstract class ProgressLogConverterEntry : ConverterEntry
    {
        [XmlAttribute]
        [DefaultValue(false)]
        public bool LogProgress { get; set; }

        public override bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
        {
            var result = false;

            var total = entities.Count();
            var index = 1;
            foreach(var entity in entities)
            {
                if(Run(entity, options))
                {
                    result = true;
                }

                // index starts at 1 so the last entity reports 100%; e.g. the third of four logs
                // 75%.
                NotifyProgress(options, index++, total, entity.GetDebuggingName(true));
            }

            return result;
        }

        protected void NotifyProgress(ConverterOptions options, int step, int max, string message)
        {
            // Logging is skipped when disabled, with no total, or without an event log; the logged
            // name includes the Id in quotes when set.
            if(LogProgress == false)
            {
                return;
            }
            if(max <= 0)
            {
                return;
            }

            var eventLog = options?.EventLog;
            if(eventLog == null)
            {
                return;
            }

            LoggingUtility.LogInformation(eventLog, 0, "{Name} {Value}: {Message}", $"{GetType().Name}{(string.IsNullOrEmpty(Id) ? "" : " \"" + Id + "\"")}", $"{(double)step / max:##0%}", message);
        }
    }
}
