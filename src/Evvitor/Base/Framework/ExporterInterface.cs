using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.Method;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Defines an exporter interface for exporting framework entities.
    /// </summary>
    /// <seealso cref="IPlugin" />
    public interface IExporter : IPlugin
    {
        /// <summary>
        /// If false, always select one storage.
        /// </summary>
        bool IsMultiStorageExportSupported { get; }

        /// <summary>
        /// Indicates whether export is parallel.
        /// </summary>
        bool IsParallelExportSupported { get; }

        /// <summary>
        /// Starts the export asynchronously.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="settings">The settings as memory stream.</param>
        /// <param name="selection">The entites to export.</param>
        /// <param name="pluginOptions">The plugin options.</param>
        /// <param name="callback">The callback method.</param>
        /// <param name="state">The state from callback method.</param>
        /// <returns>A <see cref="IAsyncOperation" />.</returns>
        IAsyncOperation BeginExport(ContextToken token, string settings, IEnumerable<IEntity> selection, PluginOptions pluginOptions, AsyncCallback callback, object state);

        /// <summary>
        /// Stops the asready started export.
        /// </summary>
        /// <param name="asyncOperation">The async operation that was started.</param>
        bool EndExport(IAsyncOperation asyncOperation);
    }

    /// <summary>
    /// Defines an exporter interface for exporting framework entities.
    /// </summary>
    /// <seealso cref="IExporter" />
    public interface IExporter2 : IExporter, IPlugin, IIconResource
    {
        /// <summary>
        /// Contains entites created by exporter after successful <see cref="IExporter.BeginExport(ContextToken, string, IEnumerable{IEntity}, PluginOptions, AsyncCallback, object)" />.
        /// </summary>
        /// <value>
        /// The exported entities.
        /// </value>
        ReadOnlyCollection<IEntity> ExportedEntities { get; }
    }
}
