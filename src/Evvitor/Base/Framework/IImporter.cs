/*
 * Plugin contract for importing into a storage with a begin/end async pair. BeginImport takes
 * settings as a string and returns an IAsyncOperation. EndImport takes that operation back, with
 * an optional task proxy, and returns a bool. ImportedEntities exposes the imported entities
 * read-only.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.Method;
using System;
using System.Collections.ObjectModel;

namespace Evvitor.Base.Framework
{
    public interface IImporter : IPlugin, IIconResource
    {
        ReadOnlyCollection<IEntity> ImportedEntities { get; }

        bool IsParallelImportSupported { get; }

        bool IsUpdateImportSupported { get; }

        IAsyncOperation BeginImport(ContextToken contextToken, string settings, IStorage storage, PluginOptions pluginOptions, AsyncCallback callback, object state);

        bool EndImport(IAsyncOperation asyncOperation, ProxyBase taskProxy = null);
    }
}
