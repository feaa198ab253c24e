using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// Converter step that runs a stored procedure of a database storage with the configured
    /// parameters. A storage that cannot run stored procedures reports no change.
    /// </summary>
    public class ExecuteStoredProcedure : ConverterEntry
    {
        [XmlElement("Parameter", Order = 0)]
        public SyncableLinkedList<KeyValueSetting> Parameters { get; } = new SyncableLinkedList<KeyValueSetting>();

        [XmlAttribute]
        public string StoredProcedureName { get; set; }

        #region Methods

        /// <summary>
        /// True when the storage ran the procedure.
        /// </summary>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (!storage.SupportsCommand<IExecuteStoredProcedureCommand>())
            {
                return false;
            }

            var command = new ExecuteStoredProcedureCommand(StoredProcedureName);
            foreach (var parameter in Parameters)
            {
                command.Parameters[parameter.Name] = parameter.Value;
            }

            return storage.Execute(command);
        }

        /// <summary>
        /// Stored procedures only run against a whole storage, never on entity sets or single
        /// entities.
        /// </summary>
        public override bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
        {
            throw new NotSupportedException("This operation is only supported on storage (root) level.");
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            throw new NotSupportedException("This operation is only supported on storage (root) level.");
        }

        #endregion Methods
    }
}
