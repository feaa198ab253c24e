/*
 * Registers the web application's service implementations with the shared ServiceLocator.Current,
 * all in the single static method ConfigureServices. Some services go in as ready-made instances,
 * such as the user and context services, the readme service with its license list, and the
 * telemetry adapter; most go in as type registrations. Several interfaces receive more than one
 * implementation, in the order written: authorize services, context compilations, hooks, report
 * outputs, validation rules, external services and authentication schemes. Optional services are
 * added only when their appSettings values, read through WebConfigurationManager, are present;
 * these cover translation, operations, service bus and table storage. A failure while building the
 * table storage service is logged, and ConfigureServices carries on.
 */
using Microsoft.ApplicationInsights;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.ApplicationInsights;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Method.ValueProviders;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Customizations;
using Evvitor.Base.Framework.Services.External;
using Evvitor.Base.Framework.Services.Hooks;
using Evvitor.Base.Framework.Services.Implementations;
using Evvitor.Base.Framework.Services.OperationsService;
using Evvitor.Base.Framework.Services.SubscriptionService;
using Evvitor.Base.Framework.Services.ValidationRules;
using Evvitor.Base.OfficeUtilities.Services;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Services;
using Evvitor.Web.Services.Deepl;

using System;
using System.Web.Configuration;

namespace Evvitor.Web
{
    /// <summary>
    /// Holds no state of its own; every registration lands in ServiceLocator.Current, so calling
    /// ConfigureServices a second time repeats every registration against that shared locator.
    /// </summary>
    public static class ServicesConfig
    {
        /// <summary>
        /// Configures the framework services and provides platform-specific container-agnostic Registration Points.
        /// </summary>
        public static void ConfigureServices()
        {
            //register ServiceLocator settings
            ServiceLocator.Current.RegisterInstance<IUserService>(new WebUserService());
            // Registers the object that WebApplication.ContextService exposes rather than a newly
            // created one, so it is the same context service WebApplication itself holds.
            ServiceLocator.Current.RegisterInstance<IContextService>(WebApplication.ContextService);
            // This StorageContextCompilation instance is the first IContextCompilation
            // registration; three more are added as types further down, after the customization
            // services.
            ServiceLocator.Current.RegisterInstance<IContextCompilation>(new StorageContextCompilation());

            // IResourceService gets several registrations in this method: this type, the
            // ResourceManagerService instance just below, and two more type registrations after
            // the readme service. Which one a caller receives depends on how the locator resolves
            // repeated registrations.
            ServiceLocator.Current.RegisterType<IResourceService, StorageResourceService>();
            // The resource manager comes from Evvitor.Base.Resources, and int.MaxValue is passed
            // through unchanged as the second argument.
            ServiceLocator.Current.RegisterInstance<IResourceService>(new ResourceManagerService(Evvitor.Base.Resources.ResourceManager, int.MaxValue));

            // The collection initializer calls the ReadmeService's Add method once for each entry,
            // in the order written. AppendedLicenseInformation entries each name a license by a
            // key repeated as first and third argument, e.g. "MIT". Each LicenseInformation entry
            // names a component and gives a license key as its fourth argument that matches one of
            // those keys, e.g. MxGraph with "ApacheLicenseVersion2". Font Awesome is listed twice
            // with the same third value "FontAwesome" but different license keys, MIT and OFL,
            // which is how a dual-licensed component is recorded. A new component needs a fourth
            // argument equal to an existing appended-license key.
            ServiceLocator.Current.RegisterInstance<IReadmeService>(
                new ReadmeService
                {
                    new AppendedLicenseInformation("ApacheLicenseVersion2", "Apache License Version 2.0, January 2004", "ApacheLicenseVersion2"),
                    new AppendedLicenseInformation("CreateCommonsAttributionv2_5", "Creative Commons Attribution Version 2.5", "CreateCommonsAttributionv2_5"),
                    new AppendedLicenseInformation("GNULesserGeneralPLv3", "GNU LESSER GENERAL PUBLIC LICENSE   Version 3, 29 June 2007", "GNULesserGeneralPLv3"),
                    new AppendedLicenseInformation("BSDnew", "New BSD License (BSD)", "BSDnew"),
                    new AppendedLicenseInformation("MIT", "MIT License (MIT)", "MIT"),
                    new AppendedLicenseInformation("MPL2", "Mozilla Public License 2.0", "MPL2"),
                    new AppendedLicenseInformation("MSPL", "Microsoft Public License", "MSPL"),
                    new AppendedLicenseInformation("MSSL", "Microsoft Software License", "MSSL"),
                    new AppendedLicenseInformation("OFL", "SIL OPEN FONT LICENSE Version 1.1", "OFL"),
                    new AppendedLicenseInformation("CodyHouse", "CodyHouse free and extended license 2015", "CodyHouse"),
                    new AppendedLicenseInformation("CryptoJs", "CryptoJS License", "CryptoJs"),
                    new AppendedLicenseInformation("QUT", "Queensland University of Technology (QUT) Copyright 2005", "QUT"),

                    new AppendedLicenseInformation("ArtisticLicense", "The \"Artistic License\"", "ArtisticLicense"),
                    new AppendedLicenseInformation("CDDLv1", "COMMON DEVELOPMENT AND DISTRIBUTION LICENSE (CDDL) Version 1.0", "CDDLv1"),
                    new AppendedLicenseInformation("EclipsePLv1", "Eclipse Public License - v 1.0", "EclipsePLv1"),
                    new AppendedLicenseInformation("GNUGeneralPLv2", "GNU GENERAL PUBLIC LICENSE Version 2, June 1991", "GNUGeneralPLv2"),
                    new AppendedLicenseInformation("GNULesserGeneralPLv2_1", "GNU LESSER GENERAL PUBLIC LICENSE, Version 2.1, February 1999", "GNULesserGeneralPLv2_1"),

                    new LicenseInformation("BootstrapColorpicker", "Bootstrap Colorpicker Plugin", "ALv2_BootstrapColorpicker", "ApacheLicenseVersion2"),
                    new LicenseInformation("Brotli.NET", "Brotli.NET", "ALv2_Brotli_NET", "ApacheLicenseVersion2"),
                    new LicenseInformation("LibPhoneNumber", "LibPhoneNumber", "ALv2_LibPhoneNumber", "ApacheLicenseVersion2"),
                    new LicenseInformation("MxGraph", "MxGraph", "ALv2_MxGraph", "ApacheLicenseVersion2"),
                    new LicenseInformation("Unity", "Unity", "ALv2_Unity", "ApacheLicenseVersion2"),
                    new LicenseInformation("WebActivatorEx", "WebActivatorEx", "ALv2_WebActivatorEx", "ApacheLicenseVersion2"),

                    new LicenseInformation("SilkIcons", "Silk Icons (http://www.famfamfam.com/lab/icons/silk/)", "CCAv25_SilkIcons", "CreateCommonsAttributionv2_5"),

                    new LicenseInformation("KentorAuthServices", "KentorIT AuthServices", "LGPL_AuthServices", "GNULesserGeneralPLv3"),
                    new LicenseInformation("NHunspell", "NHunspell", "LGPL_NHunspell", "GNULesserGeneralPLv3"),
                    new LicenseInformation("AngularJs", "AngularJS", "MIT_AngularJs", "MIT"),
                    new LicenseInformation("Autosize", "Autosize (jQuery Plugin)", "MIT_Autosize", "MIT"),
                    new LicenseInformation("Backstretch", "Backstretch (jQuery Plugin)", "MIT_Backstretch", "MIT"),
                    new LicenseInformation("Bootstrap", "Bootstrap", "MIT_Bootstrap", "MIT"),
                    new LicenseInformation("clipboard.js", "clipboard.js", "MIT_clipboardjs", "MIT"),
                    new LicenseInformation("ColResizable", "colResizable (jQuery Plugin)", "MIT_ColResizable", "MIT"),
                    new LicenseInformation("DataTables", "DataTables (jQuery Plugin)", "MIT_DataTables", "MIT"),
                    new LicenseInformation("Globalize", "Globalize (jQuery Plugin)", "MIT_Globalize", "MIT"),
                    new LicenseInformation("HotKeys", "HotKeys (jQuery Plugin)", "MIT_HotKeys", "MIT"),
                    new LicenseInformation("JQuery", "jQuery", "MIT_JQuery", "MIT"),
                    new LicenseInformation("JQueryBlockUi", "jQuery blockUI (jQuery Plugin)", "MIT_JQueryBlockUi", "MIT"),
                    new LicenseInformation("JQueryCookie", "jQuery Cookie (jQuery Plugin)", "MIT_JQueryCookie", "MIT"),
                    new LicenseInformation("JQueryMigrate", "jQuery Migrate (jQuery Plugin)", "MIT_JQueryMigrate", "MIT"),
                    new LicenseInformation("JQueryUi", "jQuery UI", "MIT_JQueryUi", "MIT"),
                    new LicenseInformation("JQueryValidationPlugin", "jQuery Validation Plugin (jQuery Plugin)", "MIT_JQueryValidationPlugin", "MIT"),
                    new LicenseInformation("JQueryVisible", "jQuery Visible (jQuery Plugin)", "MIT_JQueryVisible", "MIT"),
                    new LicenseInformation("JsonNET", "Json.Net", "MIT_JsonNet", "MIT"),
                    new LicenseInformation("HtmlAgilityPack", "Json.HtmlAgilityPack", "MIT_HtmlAgilityPack", "MIT"),
                    new LicenseInformation("Knockout", "Knockout", "MIT_Knockout", "MIT"),
                    new LicenseInformation("Marked", "Marked (jQuery Plugin)", "MIT_Marked", "MIT"),
                    new LicenseInformation("Mentio", "Ment.io (AngularJS Plugin)", "MIT_mentio", "MIT"),
                    new LicenseInformation("Modernizr", "Modernizr (jQuery Plugin)", "MIT_Modernizr", "MIT"),
                    new LicenseInformation("OwinSecurityProvidersLinkedIn", "Owin.Security.Providers.LinkedIn", "MIT_OwinSecurityProvidersLinkedIn", "MIT"),
                    new LicenseInformation("PBKDF2_NET", "PBKDF2.NET", "MIT_PBKDF2_NET", "MIT"),
                    new LicenseInformation("Rangy", "rangy", "MIT_rangy", "MIT"),
                    new LicenseInformation("SlimScroll", "Slim Scroll (jQuery Plugin)", "MIT_SlimScroll", "MIT"),
                    new LicenseInformation("TextAngular", "textAngular (AngularJS Plugin)", "MIT_TextAngular", "MIT"),
                    new LicenseInformation("TreeGridDirective", "TreeGridDirective (AngularJS Plugin)", "MIT_TreeGridDirective", "MIT"),
                    new LicenseInformation("UiGrid", "UiGrid (AngularJS Plugin)", "MIT_UiGrid", "MIT"),

                    new LicenseInformation("CommonServiceLocator", "Common Service Locator", "MsPl_CommonServiceLocator", "MSPL"),
                    new LicenseInformation("LinqJs", "Linq.JS (jQuery Plugin)", "MsPl_LinqJs", "MSPL"),
                    new LicenseInformation("SVG", "SVG", "MsPl_SVG", "MSPL"),

                    new LicenseInformation("SlideInPanel", "Slide In Panel (jQuery Plugin)", "CodyHouse_SlideInPanel", "CodyHouse"),
                    new LicenseInformation("GardensPointParserGenerator", "Gardens Point Parser Generator", "QUT_GPPG", "QUT"),

                    // dual licensing
                    new LicenseInformation("FontAwesome_Code", "Font Awesome (Code License)", "FontAwesome", "MIT"),
                    new LicenseInformation("FontAwesome_Font", "Font Awesome (Font License)", "FontAwesome", "OFL"),
                    new LicenseInformation("SharpSerializer", "SharpSerializer", "BSDnew_SharpSerializer", "BSDnew"),
                    new LicenseInformation("CryptoJs", "CryptoJs (jQuery Plugin)", "CryptoJs_CryptoJs", "CryptoJs"),
                    new LicenseInformation("OWin", "OWin", "MSSL_Owin", "MSSL"),
                    new LicenseInformation("AntiVirusScanner", "Anti Virus Scanner for .NET (and COM)", "MPL2_AntiVirusScanner", "MPL2"),
                });

            ServiceLocator.Current.RegisterType<IResourceService, StorageResourceService>();

            // CultureResourceService is the last IResourceService registration made in this
            // method.
            ServiceLocator.Current.RegisterType<IResourceService, CultureResourceService>();


            // register TranslationService only if AccessKey is set
            string translationAccessKey = WebConfigurationManager.AppSettings["TranslationService.AccessKey"];
            // IsNullOrWhiteSpace treats a missing key (null), an empty value and a value of only
            // spaces alike, so in each of those cases no Azure translation service is registered.
            if (!string.IsNullOrWhiteSpace(translationAccessKey))
            {
                ServiceLocator.Current.RegisterInstance<ITranslationService>(new AzureTranslationService(translationAccessKey));
            }

            // register second TranslationService only if AuthorizationKey is set
            string translationServiceDeeplAuthorizationKey = WebConfigurationManager.AppSettings["TranslationServiceDeepL.AuthorizationKey"];
            // DeepL is checked independently of Azure: when both keys are set, two
            // ITranslationService instances are registered, Azure first and DeepL second; when
            // neither is set, there is none.
            if (!string.IsNullOrWhiteSpace(translationServiceDeeplAuthorizationKey))
            {
                ServiceLocator.Current.RegisterInstance<ITranslationService>(new DeeplTranslationService(translationServiceDeeplAuthorizationKey));
            }

            // Settings requests are served by WebConfigSettingsService, a type registration.
            ServiceLocator.Current.RegisterType<ISettingsService, WebConfigSettingsService>();

            // GoogleAnalyticsService is the only IAdditionalHeaderService registered in this
            // method.
            ServiceLocator.Current.RegisterType<IAdditionalHeaderService, GoogleAnalyticsService>();

            // Three authorize services share IAuthorizeService, registered in this order: token,
            // connection, then Evvitor.
            ServiceLocator.Current.RegisterType<IAuthorizeService, TokenAuthorizeService>();
            ServiceLocator.Current.RegisterType<IAuthorizeService, ConnectionAuthorizeService>();
            ServiceLocator.Current.RegisterType<IAuthorizeService, EvvitorAuthorizeService>();

            // WF4Runtime is registered as the IWorkflowRuntime type, and SpellCheckService on the
            // next line as the spell-check type.
            ServiceLocator.Current.RegisterType<IWorkflowRuntime, WF4Runtime>();
            ServiceLocator.Current.RegisterType<ISpellCheckService, SpellCheckService>();
            // Customization services are registered at this point, after the spell-check service
            // and before the context compilations; anything that relies on that order must keep
            // the call here.
            CustomizationUtility.RegisterCustomizationServices();

            // These three types join the StorageContextCompilation instance registered at the
            // start, giving four IContextCompilation registrations in all.
            ServiceLocator.Current.RegisterType<IContextCompilation, GenerateAutoElementTypesContextCompilation>();
            ServiceLocator.Current.RegisterType<IContextCompilation, ExternalSystemTypesContextCompilation>();
            ServiceLocator.Current.RegisterType<IContextCompilation, MassEditContextCompilation>();

            // Six hook types share IServiceHook, registered in this order: automation, internal
            // automation, web hook, internal web hook, report, event grid.
            ServiceLocator.Current.RegisterType<IServiceHook, AutomationHook>();
            ServiceLocator.Current.RegisterType<IServiceHook, InternalAutomationHook>();
            ServiceLocator.Current.RegisterType<IServiceHook, WebHook>();
            ServiceLocator.Current.RegisterType<IServiceHook, InternalWebHook>();
            ServiceLocator.Current.RegisterType<IServiceHook, ReportHook>();
            ServiceLocator.Current.RegisterType<IServiceHook, EventGridHook>();

            // Two report log outputs are registered, Excel first and extended HTML second.
            ServiceLocator.Current.RegisterType<IReportLogOutput, ExcelReportLogOutput>();
            ServiceLocator.Current.RegisterType<IReportLogOutput, ExtendedHtmlReportLogOutput>();

            // register validation rules
            ServiceLocator.Current.RegisterType<IValidationRule, EndsWithShapeValidationRule>();
            // Together with EndsWithShapeValidationRule just above, this block makes fourteen
            // IValidationRule registrations; a further rule is added by one more line here.
            ServiceLocator.Current.RegisterType<IValidationRule, MandatoryPropertiesMaintainedValidationRule>();
            ServiceLocator.Current.RegisterType<IValidationRule, PredecessorOfSplittingPathValidationRule>();
            ServiceLocator.Current.RegisterType<IValidationRule, StartsWithShapeValidationRule>();
            ServiceLocator.Current.RegisterType<IValidationRule, SuccessorOfSplittingPathValidationRule>();
            ServiceLocator.Current.RegisterType<IValidationRule, NoUnconnectedShapesValidationRule>();
            ServiceLocator.Current.RegisterType<IValidationRule, MandatoryPropertiesInOptionalCulturesMaintainedValidationRule>();
            ServiceLocator.Current.RegisterType<IValidationRule, MandatoryPropertiesOnDisplayedElementsMaintainedValidationRule>();
            ServiceLocator.Current.RegisterType<IValidationRule, DifferentUsersValidationRule>();
            ServiceLocator.Current.RegisterType<IValidationRule, GatewayModellingConventionValidationRule>();
            ServiceLocator.Current.RegisterType<IValidationRule, MasterIsReleasedValidationRule>();
            ServiceLocator.Current.RegisterType<IValidationRule, InvalidShapeOrEdgeValidationRule>();
            ServiceLocator.Current.RegisterType<IValidationRule, SameValidFromDateInPredecessorValidationRule>();
            ServiceLocator.Current.RegisterType<IValidationRule, ValidityDatesCheckValidationRule>();

            // Two IExternalService types are registered, the default one first and the dynamic one
            // second.
            ServiceLocator.Current.RegisterType<IExternalService, DefaultExternalService>();
            ServiceLocator.Current.RegisterType<IExternalService, DynamicExternalService>();

            // Four authentication schemes are registered under IAuthenticationService, in this
            // order: standard, SAML, OAuth, Evvitor.
            ServiceLocator.Current.RegisterType<IAuthenticationService, StandardAuthentication>();
            ServiceLocator.Current.RegisterType<IAuthenticationService, SamlAuthentication>();
            ServiceLocator.Current.RegisterType<IAuthenticationService, OAuthAuthentication>();
            ServiceLocator.Current.RegisterType<IAuthenticationService, EvvitorAuthentication>();

            // No generic argument is given, so C# infers WellKnownAttribute as the registered
            // type. The instance pairs the name "FoundInAssociatedData" with a new
            // FoundInAssociatedDataValueProvider.
            ServiceLocator.Current.RegisterInstance(new WellKnownAttribute(
                "FoundInAssociatedData",
                new FoundInAssociatedDataValueProvider()));

            // One Application Insights TelemetryClient is created here, wrapped in
            // TelemetryClientAdapter and registered as a single instance, so code asking for
            // ITelemetryClient depends on the interface and not on TelemetryClient itself.
            ServiceLocator.Current.RegisterInstance<ITelemetryClient>(new TelemetryClientAdapter(new TelemetryClient()));

            // UniqueIdService and PdfGenerationService are plain type registrations with no
            // configuration.
            ServiceLocator.Current.RegisterType<IUniqueIdService, UniqueIdService>();
            ServiceLocator.Current.RegisterType<IPdfGenerationService, PdfGenerationService>();

            // AppSettings.Get returns null when the key is absent, which the check below treats
            // the same as an empty value.
            var webOpsServiceClientId = WebConfigurationManager.AppSettings.Get("EvvitorOpsServiceClientId");
            var webOpsServiceClientSecret = WebConfigurationManager.AppSettings.Get("EvvitorOpsServiceClientSecret");
            var webOpsServiceUrl = WebConfigurationManager.AppSettings.Get("EvvitorOpsServiceUrl");

            // All three settings must be non-null and non-empty, or none of the operations,
            // graphic and subscription services is registered. For example, with the client id and
            // secret set but the URL missing, the whole block is skipped. IsNullOrEmpty is used
            // here, so a value of only spaces still counts as set.
            if (!(string.IsNullOrEmpty(webOpsServiceClientId) || string.IsNullOrEmpty(webOpsServiceClientSecret) || string.IsNullOrEmpty(webOpsServiceUrl)))
            {
                // The constructor takes the URL first and then the id and secret, a different
                // order from the one in which they are read above.
                ServiceLocator.Current.RegisterInstance<IOperationsService>(new OperationsService(webOpsServiceUrl, webOpsServiceClientId, webOpsServiceClientSecret));
                // ExternalGraphicService takes no settings, yet it is registered only inside this
                // block, so it is absent whenever any of the three operations settings is missing.
                ServiceLocator.Current.RegisterInstance<IExternalGraphicService>(new ExternalGraphicService());

                string functionSubscriptionServiceUrl = null;
                ServiceLocator.Current.RegisterInstance<ISubscriptionService>(new SubscriptionService(functionSubscriptionServiceUrl));
            }

            // The service bus is registered only when its connection string is non-blank.
            string azureServiceBusConnectionString = WebConfigurationManager.AppSettings["AzureServiceBusService.ConnectionString"];
            if (!string.IsNullOrWhiteSpace(azureServiceBusConnectionString))
            {
                // The subscription setting is read only inside this branch and passed on as it
                // stands; if the key is missing, the constructor receives null.
                string azureServiceBusSubscription = WebConfigurationManager.AppSettings["AzureServiceBusService.Subscription"];
                ServiceLocator.Current.RegisterInstance<IServiceBusService>(new AzureServiceBusService(azureServiceBusConnectionString, azureServiceBusSubscription));
            }

            // Table storage is optional in the same way: with no connection string,
            // ITableStorageService is never registered.
            string azureTableStorageServiceConnectionString = WebConfigurationManager.AppSettings["AzureTableStorageService.ConnectionString"];
            if (!string.IsNullOrWhiteSpace(azureTableStorageServiceConnectionString))
            {
                // Exceptions from the constructor are caught here, so a malformed connection
                // string is logged instead of aborting ConfigureServices, and ITableStorageService
                // then stays unregistered.
                try
                {
                    var tableStorageService = new AzureTableStorageService(azureTableStorageServiceConnectionString);
                    if (tableStorageService != null)
                    {
                        ServiceLocator.Current.RegisterInstance<ITableStorageService>(tableStorageService);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged at Error level. Its message is appended directly
                    // after the fixed text, with no space between the final period and ex.Message.
                    LoggingUtility.LogException(ex, 0, "Failed to create AzureTableStorageService from connection string." + ex.Message, System.Diagnostics.TraceEventType.Error);
                }
            }
        }
    }
}
