using System.ComponentModel;
using System.Reflection;
using DorlaNia.Common.AmlSerialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Plugin.AmlSerialization
{
    /// <summary>
    /// XML Importer that reads an AML file into the storage with the AsyncAmlImportOperation.
    /// </summary>
    [DiscoverablePlugin("AmlImporter")]
    [LocalizedDisplayName("de", "ARIS XML importieren...")]
    [LocalizedDisplayName("en", "Import ARIS XML...")]
    [LocalizedDisplayName("es", "Importación ARIS XML...")]
    [LicenseProvider(typeof(DorlaNia.Common.AmlSerialization.AmlLicenseProvider))]
    public sealed class AmlImporter : SimpleImporter
    {
        #region Fields

        /// <summary>
        /// The license this importer was validated with, or the one its creator passed on.
        /// </summary>
        private readonly License _license;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AmlImporter"/> class.
        /// </summary>
        public AmlImporter()
        {
            // Validate throws LicenseException when AmlLicenseProvider grants no license.
            _license = LicenseManager.Validate(typeof(AmlImporter), this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AmlImporter"/> class with the license of
        /// its creator (AmlConvertingImporter).
        /// </summary>
        /// <param name="license"></param>
        public AmlImporter(License license)
        {
            _license = license;
        }

        #endregion

        #region SimpleImporter Members

        /// <see cref="SimpleImporter.IconResourceString"/>
        public override string IconResourceString
        {
            get { return "/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Resources/EvvitorArisImporter.png"; }
        }

        /// <see cref="SimpleImporter.GetDefaultSettings"/>
        public override string GetDefaultSettings() => AmlUtility.GetImporterDefaultSettings();

        /// <see cref="SimpleImporter.DoImport"/>.
        protected override bool DoImport()
        {
            var settingsBuilder = new SettingsBuilder();
            settingsBuilder.FromXml(Settings);

            // The current context is the operation's state, so its thread runs against it as
            // this import's thread does.
            var context = ServiceLocator.Current.GetService<IContextService>()?.Current;
            var operation = new AsyncAmlImportOperation(ContextToken, settingsBuilder.ToSettingsSection(), Storage, PluginOptions, null, context);
            operation.AsyncWaitHandle.WaitOne();

            // The operation catches what ended it; EndImport throws it to the caller.
            if (operation.CatchedException != null) throw operation.CatchedException;
            return operation.CompletedSuccessfully;
        }

        #endregion
    }
}
