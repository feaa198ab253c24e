using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Plugins
{
	/// <summary>
	/// Base of the exporters: BeginExport takes the context token, settings XML, selection and
	/// options, then runs <see cref="DoExport"/> on its own thread; EndExport waits for it,
	/// rethrows what it threw and returns its result.
	/// </summary>
	public abstract class SimpleExporter : SimplePlugin, IExporter, IIconResource
	{
		private bool _succeeded;

		/// <summary>
		/// Null lets clients show their default exporter icon.
		/// </summary>
		public virtual string IconResourceString => null;

		public virtual bool IsMultiStorageExportSupported => false;

		public virtual bool IsParallelExportSupported => false;

		/// <summary>
		/// The entities to export.
		/// </summary>
		protected IEnumerable<IEntity> Selection { get; private set; }

		public IAsyncOperation BeginExport(ContextToken token, string settings, IEnumerable<IEntity> selection, PluginOptions pluginOptions, AsyncCallback callback, object state)
		{
			// The settings are read before the thread starts, so invalid settings XML fails here,
			// in the caller's thread. The selection is taken as it is now.
			var settingsBuilder = new SettingsBuilder();
			settingsBuilder.FromXml(settings);
			SettingCollection = settingsBuilder.ToSettingCollection();
			Settings = settings;
			ContextToken = token;
			Selection = (selection ?? Enumerable.Empty<IEntity>()).ToList();
			PluginOptions = pluginOptions;
			_succeeded = false;

			var operation = new AsyncOperation(callback, state, () => _succeeded = DoExport(), GetType().Name);
			operation.Start();
			return operation;
		}

		/// <summary>
		/// Waits for the export begun with <see cref="BeginExport"/> and returns whether it
		/// succeeded; an exception of the export is thrown here.
		/// </summary>
		public bool EndExport(IAsyncOperation asyncOperation)
		{
			if (!(asyncOperation is AsyncOperation operation))
			{
				throw new ArgumentException("The operation was not begun by this exporter.", nameof(asyncOperation));
			}

			operation.AsyncWaitHandle.WaitOne();
			operation.ThrowCatchedException();
			return _succeeded;
		}

		/// <summary>
		/// Runs the export of <see cref="Selection"/>; returns whether it succeeded.
		/// </summary>
		protected abstract bool DoExport();
	}
}
