using System;
using System.IO;
using System.Xml.Serialization;
using DorlaNia.Common.AmlSerialization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Plugin.AmlSerialization.Converter;
using Evvitor.Plugin.AmlSerialization.Properties;

namespace Evvitor.Plugin.AmlSerialization
{
    public sealed partial class AmlConvertingImporter
    {
        #region private helpers
        /// <summary>
        /// Reads the converter configuration file (an <see cref="AmlConverter"/>) and runs it
        /// through the framework's storage converter on the temporary storage. A file that is no
        /// converter configuration throws, which fails the import.
        /// </summary>
        private void RunConversion(IContext importContext, IFileSystemBehaviour fileSystemBehaviour, ApplicationLayerStorage applicationLayerStorage, string filePath)
        {
            AmlConverter converter;
            using (Stream configurationFile = fileSystemBehaviour.Open(filePath))
            {
                try
                {
                    converter = (AmlConverter)new XmlSerializer(typeof(AmlConverter)).Deserialize(configurationFile);
                }
                catch (InvalidOperationException e)
                {
                    LogError(Resources.ParsingConverterConfigError);
                    throw new AmlImporterException(e);
                }
            }
            if (converter == null) throw new AmlImporterException(Resources.InvalidConverterConfigFile);

            // The operations of the configuration reach the import context through the
            // application layer storage they run on.
            converter.Storage = applicationLayerStorage;
            converter.Run(applicationLayerStorage, new ConverterOptions(PluginOptions.EventLog, PluginOptions.ReportLog));
        }
        #endregion
    }
}
