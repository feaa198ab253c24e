using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Plugins
{
	/// <summary>
	/// Base of the importers: BeginImport takes the context token, settings XML, target storage
	/// and options, then runs <see cref="DoImport"/> on its own thread; EndImport waits for it,
	/// rethrows what it threw and returns its result.
	/// </summary>
	public abstract class SimpleImporter : SimplePlugin, IImporter
	{
		private readonly List<IEntity> _importedEntities = new List<IEntity>();
		private bool _succeeded;

		/// <summary>
		/// Null lets clients show their default importer icon.
		/// </summary>
		public virtual string IconResourceString => null;

		public ReadOnlyCollection<IEntity> ImportedEntities => _importedEntities.AsReadOnly();

		public virtual bool IsParallelImportSupported => false;

		public virtual bool IsUpdateImportSupported => false;

		/// <summary>
		/// The storage the import writes into.
		/// </summary>
		protected IStorage Storage { get; private set; }

		public IAsyncOperation BeginImport(ContextToken contextToken, string settings, IStorage storage, PluginOptions pluginOptions, AsyncCallback callback, object state)
		{
			// The settings are read before the thread starts, so invalid settings XML fails here,
			// in the caller's thread.
			var settingsBuilder = new SettingsBuilder();
			settingsBuilder.FromXml(settings);
			SettingCollection = settingsBuilder.ToSettingCollection();
			Settings = settings;
			ContextToken = contextToken;
			Storage = storage;
			PluginOptions = pluginOptions;
			_importedEntities.Clear();
			_succeeded = false;

			var operation = new AsyncOperation(callback, state, () => _succeeded = DoImport(), GetType().Name);
			operation.Start();
			return operation;
		}

		/// <summary>
		/// Waits for the import begun with <see cref="BeginImport"/> and returns whether it
		/// succeeded; an exception of the import is thrown here.
		/// </summary>
		public bool EndImport(IAsyncOperation asyncOperation, ProxyBase taskProxy = null)
		{
			if (!(asyncOperation is AsyncOperation operation))
			{
				throw new ArgumentException("The operation was not begun by this importer.", nameof(asyncOperation));
			}

			operation.AsyncWaitHandle.WaitOne();
			operation.ThrowCatchedException();
			return _succeeded;
		}

		/// <summary>
		/// Runs the import into <see cref="Storage"/>; returns whether it succeeded.
		/// </summary>
		protected abstract bool DoImport();

		/// <summary>
		/// Adds entities to <see cref="ImportedEntities"/>, skipping nulls.
		/// </summary>
		protected void AddImportedEntities(IEnumerable<IEntity> entities)
		{
			if (entities == null)
			{
				return;
			}

			foreach (var entity in entities)
			{
				if (entity != null)
				{
					_importedEntities.Add(entity);
				}
			}
		}
	}
}
