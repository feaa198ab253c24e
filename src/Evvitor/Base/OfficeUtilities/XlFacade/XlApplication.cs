namespace Evvitor.Base.OfficeUtilities.XlFacade {
    using static Evvitor.Base.Framework.FrameworkServices.Utilities.LoggingUtility;
    using System;
    using System.Globalization;
    using System.IO;

    using Syncfusion.Licensing;
    using Syncfusion.XlsIO;

    /// <summary>Encapsulates an Excel Open XML application instance.</summary>
    public sealed class XlApplication : IDisposable {
        /// <summary>
        /// The license is registered once per process in the static constructor, so it runs before
        /// any engine is created through this type.
        /// </summary>
        static XlApplication() => SyncfusionLicenseProvider.RegisterLicense("<syncfusion-license-key>");
        private IApplication _application;
        private bool disposedValue;
        private ExcelEngine _xlEngine;

        /// <summary>
        /// Construction goes only through WeakWrap, which turns any object that is not an
        /// IApplication into a null application and so an invalid wrapper.
        /// </summary>
        private XlApplication(IApplication application) {
            this._xlEngine = null;
            this._application = application;
        }

        /// <summary>
        ///     Gets a <see cref="IFormatProvider"/> appropriate for the
        ///     application.</summary>
        public IFormatProvider CustomNumberFormat {
            get {
                // The number format is cloned because the installed culture's format is read-only
                // and must not be changed. The as-cast leaves it null only if Clone returns
                // another type.
                NumberFormatInfo numberFormat = CultureInfo.InstalledUICulture.NumberFormat.Clone() as NumberFormatInfo;
                // Separators are overridden only when the engine is told not to use the system
                // ones. Otherwise the installed UI culture's separators are returned as they are.
                if(this.IsValid && !this._application.UseSystemSeparators && numberFormat != null) {
                    numberFormat.NumberDecimalSeparator = numberFormat.CurrencyDecimalSeparator = numberFormat.PercentDecimalSeparator = this._application.DecimalSeparator;
                    numberFormat.NumberGroupSeparator = numberFormat.CurrencyGroupSeparator = numberFormat.PercentGroupSeparator = this._application.ThousandsSeparator;
                }
                return numberFormat;
            }
        }

        /// <summary>
        ///     Gets or sets a flag that determines whether the application updates
        ///     the screen automatically.</summary>
        public bool IsScreenUpdating {
            get {
                return false;
            }
            set {
            }
        }

        /// <summary>
        ///     Gets a value indicating whether the <see cref="XlApplication"/>
        ///     object wraps a valid application object.</summary>
        public bool IsValid {
            get {
                return this._application != null;
            }
        }

        /// <summary>
        ///     Creates and returns a new instance of the
        ///     <see cref="XlApplication"/> class.</summary>
        /// <param name="createsSilentApplication">
        ///     Indicates whether the method should return a silent application
        ///     instance. But the flag is ignored and all calls will return a common
        ///     single application instances that is left in silent mode.</param>
        /// <returns>Returns the application instance.</returns>
        public static XlApplication CreateXlApplication(bool createsSilentApplication) {
            // Each call creates its own engine. The flag is ignored, and the wrapper keeps the
            // engine so that Quit or Dispose can release it.
            var engine = new ExcelEngine();
            // Only the wrapper created here owns the engine. Wrappers made with WeakWrap leave the
            // engine field null and never dispose it.
            XlApplication app = WeakWrap(engine.Excel);
            app._xlEngine = engine;
            return app;
        }

        /// <summary>
        ///     Wraps an <see cref="XlApplication"/> object around an application
        ///     object.</summary>
        /// <param name="obj">Specifies the object that wraps an application object
        /// </param>
        /// <returns>Returns the application wrapper object.</returns>
        public static XlApplication WeakWrap(object obj) {
            return new XlApplication(obj as IApplication);
        }

        /// <summary>
        ///     Creates and returns a new workbook instance.</summary>
        /// <returns>Returns the workbook instance.</returns>
        public XlWorkbook CreateWorkbook() {
            return XlWorkbook.WeakWrap(this._application.Workbooks.Create());
        }

        /// <summary>
        ///     Opens, binds to, and returns an existing workbook instance.</summary>
        /// <param name="path">Indicates the path to the workbook.</param>
        /// <param name="readOnly">Indicates whether the workbook is supposed to be
        ///     read read-only.</param>
        /// <remarks>
        ///     If the workbook is opened as read-only, the API creates an
        ///     automatically deleting temporary file copy and returns an
        ///     <see cref="XlWorkbook"/> object that wraps that file. Note that
        ///     modifications to the file will not be written back.</remarks>
        /// <returns>Returns the workbook instance or <c>null</c> on error.
        /// </returns>
        public XlWorkbook OpenWorkbook(string path, bool readOnly) {
            // An invalid application yields an invalid workbook wrapper instead of throwing, so
            // callers must check IsValid on the result.
            if(!this.IsValid) {
                return XlWorkbook.WeakWrap(null);
            }
            // decide to use a temp file
            string filename = path;
            // prepare cleanup
            AutoDeletingTempFile autoDeletingObject = null;
            if(readOnly) {
                // For read-only access, the workbook opened is a copy in the temp folder, so saves
                // never reach the source path. The copy is deleted only when this helper object is
                // finalized.
                autoDeletingObject = new AutoDeletingTempFile();
                filename = autoDeletingObject.Filename;
                // copy to temp file
                File.Copy(path, filename, overwrite: true);
            }
            // determine xlsm flag for open filter
            bool xlsm = false;
            // The extension is taken from the source path, not from the temp file name, because
            // the temp file always ends in ".tmp".
            switch(Path.GetExtension(path).ToLower()) {
            case ".xlsm":
            case ".xltm":
            case ".xlsx":
            case ".xltx":
                xlsm = true;
                break;
            }
            // open workbook
            IWorkbook workbook = null;
            try {
                // These memory reads do not force a collection. Only the catch block collects, and
                // then the open is retried exactly once.
                GC.GetTotalMemory(false);
                if(xlsm) {
                    workbook = this._application.Workbooks.Open(filename, ExcelOpenType.Automatic);
                } else {
                    workbook = this._application.Workbooks.Open(filename);
                }
                GC.GetTotalMemory(false);
            } catch(OutOfMemoryException) {
                GC.GetTotalMemory(false);
                GC.Collect();
                GC.GetTotalMemory(false);
                if(xlsm) {
                    workbook = this._application.Workbooks.Open(filename, ExcelOpenType.Automatic);
                } else {
                    workbook = this._application.Workbooks.Open(filename);
                }
            }
            // The temp helper is passed to the workbook wrapper so that the helper stays reachable
            // for as long as the wrapper exists.
            return XlWorkbook.WeakWrap(workbook, autoDeletingObject);
        }

        /// <summary>
        ///     Quits the application.</summary>
        /// <param name="forcesShutdown">
        ///     Indicates whether the API should force shut-down the application in
        ///     case another application or an operating system process is currently
        ///     trying to communicate with the related application instance.
        /// </param>
        public void Quit(bool forcesShutdown) {
            // A second Quit, or a Quit on a weak wrapper, does nothing because the application
            // field is already null.
            if(!this.IsValid) {
                return;
            }
            // close if forcing
            if(forcesShutdown && this._xlEngine != null) {
                // close kill...
                this._xlEngine.Dispose();
            }
            // invalidate state
            this._xlEngine = null;
            // Without forcesShutdown the engine is not disposed; it is only dropped here, and
            // Dispose can no longer release it afterwards.
            this._application = null;
        }

        /// <summary>
        ///     Runs a macro. This method is not supported.
        ///     <b>Do not use it in a distributed application.</b>
        /// </summary>
        /// <remarks>
        ///     It is not possible to implement this method for all underlying
        ///     Excel object models. The API will in future remove this method
        ///     entirely.</remarks>
        /// <param name="macro">This parameter is ignored.</param>
        /// <param name="args">This parameter is ignored.</param>
        /// <returns>This method always returns <c>null</c>.</returns>
        [Obsolete("Don't use this method. Not all underlying api objects can provide an implementation.")]
        public object RunMacro(string macro, params object[] args) {
            return null;
        }

        /// <summary>
        /// The disposing flag is always true because there is no finalizer. disposedValue makes
        /// repeated Dispose calls harmless.
        /// </summary>
        private void Dispose(bool disposing) {
            if(!this.disposedValue)
            {
                if(disposing) {
                    this._xlEngine?.Dispose();
                    this._xlEngine = null;
                    this._application = null;
                }

                this.disposedValue = true;
            }
        }

        /// <summary>
        ///     Provides an implementation of the <see cref="IDisposable"/> pattern
        ///     that releases both memory and non-memory resources. This is to call
        ///     when the object is no longer needed.</summary>
        public void Dispose() {
            // Do not change this code. Put cleanup code in Dispose(bool disposing)
            // above.
            this.Dispose(disposing: true);
        }

        /// <summary>
        /// The file is deleted only by the finalizer, so its lifetime depends on the garbage
        /// collector. Delete failures are swallowed because a finalizer must not throw.
        /// </summary>
        private class AutoDeletingTempFile {
            internal AutoDeletingTempFile() {
                // GetTempFileName already creates an empty file, which is why the copy in
                // OpenWorkbook has to overwrite it.
                this.Filename = Path.GetTempFileName();
            }

            ~AutoDeletingTempFile() {
                try {
                    File.Delete(this.Filename);
                } catch(Exception) {
                }
            }

            internal string Filename { get; private set; }
        }
    }
}
