/*
 * Declares the contract of a storage context: the storage, its connection string and the
 * configuration compiled from it, exposed as read-only properties, plus the calls that open,
 * compile, save and scope it. Contexts chain through BaseContext, compare through IEquatable and
 * are released through IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Editor;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Help;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.OperationsService.Models;

namespace Evvitor.Base.Framework.Services.ContextService
{
    /// <summary>
    /// The context of one storage: the storage itself and the configuration compiled from it
    /// (method, rule set, rules, behaviours, views, cultures ...). Contexts form a chain through
    /// <see cref="BaseContext"/>: storage context, storage collection context, system administration context.
    /// </summary>
    public interface IContext : IEquatable<IContext>, IDisposable
    {
        HashSet<string> ActivatedFeatures { get; }

        /// <summary>
        /// Follow this to reach the enclosing storage collection or system administration context.
        /// </summary>
        IContext BaseContext { get; }

        /// <summary>
        /// Its ReleaseBehaviour may be null; ActionPayload checks for that before using it.
        /// </summary>
        Behaviours Behaviours { get; }

        AppCache Cache { get; }

        bool CanSave { get; }

        /// <summary>
        /// ActionPayload copies this into the payload's Company.
        /// </summary>
        string CompanyId { get; }

        ContextConfiguration Configuration { get; }

        HashSet<CultureInfo> DataCultures { get; }

        /// <summary>
        /// ActionPayload sends this culture's LCID as the action's culture.
        /// </summary>
        CultureInfo DefaultDataCulture { get; }

        IEventLog EventLog { get; }

        /// <summary>
        /// The only property of the interface with a setter, so callers can replace the whole facet
        /// dictionary.
        /// </summary>
        IDictionary<string, Facet> Facets { get; set; }

        FileProtocols FileProtocols { get; }

        string Id { get; }

        bool IsClosed { get; }

        bool IsReadOnly { get; }

        bool IsValid { get; }

        string Key { get; }

        LayoutConfig LayoutConfig { get; }

        HashSet<CultureInfo> MandatoryCultures { get; }

        IMethod Method { get; }

        string Name { get; }

        Navigation Navigation { get; }

        HashSet<CultureInfo> OptionalCultures { get; }

        PluginConfigurations PluginConfigurations { get; }

        PropertyCollection Properties { get; }

        RegionInfo Region { get; }

        RenameableStrings RenameableStrings { get; }

        HashSet<CultureInfo> ReportingCultures { get; }

        Rules Rules { get; }

        RuleSet RuleSet { get; }

        Dictionary<CultureInfo, StopwordSet> Stopwords { get; }

        /// <summary>
        /// ActionPayload passes this storage to the localization lookup that turns value keys into
        /// API names.
        /// </summary>
        ApplicationLayerStorage Storage { get; }

        string StorageConnectionString { get; }

        string EvvitorWebApiBaseUrl { get; }

        string EvvitorWebAppUrl { get; }

        string EvvitorWebViewMode { get; }

        string TemplateName { get; }

        TextEditor TextEditorSettings { get; }

        Theme Theme { get; }

        TimeZoneInfo TimeZone { get; }

        Views Views { get; }

        void ActivateFeature(ItemProxy featureItem);

        /// <summary>
        /// Loads the configuration objects from the storage and runs the registered
        /// <see cref="IContextCompilation"/> services.
        /// </summary>
        void Compile();

        IDisposable CreateReadOnlyScope();

        void DeactivateFeature(ItemProxy featureItem);

        HelpIndex GetHelpIndex(CultureInfo culture);

        ProductInstanceDto GetProductInstance(string clientProductInstanceId, string serverProductId, string productInstanceId);

        ProductInstanceDto GetServer(string serverProductId);

        ProductInstanceDto GetServer(string clientProductInstanceId, string serverProductId);

        IReadOnlyDictionary<string, ProductInstanceDto> GetServers();

        Strings GetStrings(CultureInfo culture);

        void InitializeCultures();

        bool Open();

        void ResetValidity();

        bool Save();

        /// <summary>
        /// The token is optional and defaults to null.
        /// </summary>
        string EvvitorWebFileProtocolDownloadUrl(ContextToken evvitorWebViewModeToken = null);

        /// <summary>
        /// Returns a nullable bool, so callers must handle three outcomes; both the template and
        /// the options default to null.
        /// </summary>
        bool? TryApplyTemplate(IEvvitorConfigurationTemplate template = null, LoadTemplateContentOptions options = null);
    }
}
