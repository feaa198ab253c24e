/*
 * Builds view models for web pages from storage and framework data: a feature flag with the API
 * name of its activation state, a readme page, a storage summary, and sorted lists of diagrams and
 * entities. The readme page lists licenses gathered from every registered readme service, shows
 * attributes of this assembly and keeps named counters. FeatureFlagModel and StorageModel take
 * their values once in the constructor. DiagramInfo and ProcessInfo instead read attributes on
 * every property access. StorageState reads the current web application's storage context and
 * wraps each diagram and entity in these wrappers, whose CompareTo orders them by DisplayName.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces;

namespace Evvitor.Web.Models
{
    /// <summary>
    /// Represents a featureflag
    /// </summary>
    public class FeatureFlagModel
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="FeatureFlagModel" /> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="feature">The feature.</param>
        public FeatureFlagModel(IContext context, IItem feature)
        {
            // Reads the feature id attribute; an item without it yields an empty id because
            // string.Empty is passed as the default.
            Id = StorageUtility.GetAttributeValue<string>(feature, "ATX_FEATURE_ID", string.Empty, null);
            // The state is resolved through the method's value types and the storage, so the
            // context must have Method and Storage available before construction.
            State = this.GetStateApiName(context, feature);
        }

        /// <summary>
        /// Leaves Id and State null; Id can afterwards only be set from inside the class.
        /// </summary>
        public FeatureFlagModel()
        {
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <value>The id.</value>
        public string Id { get; private set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>The state.</value>
        public string State { get; set; }

        /// <summary>
        /// Gets the state method value.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="feature">The feature.</param>
        /// <returns>The value.</returns>
        private string GetStateApiName(IContext context, IEntity feature)
        {
            // The activation attribute holds the key of a selectable value, read
            // culture-invariantly; that key is looked up among the method's value types and the
            // match gives the API name for this storage.
            var state = StorageUtility.GetAttributeValue<string>(feature, "ATX_FEATURE_ACTIVATION", CultureInfo.InvariantCulture);
            var value = CommonUtility.GetValue<string, ISelectableValue>(context.Method.ValueTypes, state);
            return value.GetApiName(context.Storage);
        }
    }

    /// <summary>
    /// Represents a feature name and language of a feature.
    /// </summary>
    public class FeatureName
    {
        /// <summary>
        /// Gets or sets the lcid.
        /// </summary>
        /// <value>The lcid.</value>
        public int Lcid { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public string Value { get; set; }
    }

    /// <summary>
    /// View model for the readme page: gathers licenses once in the constructor, exposes attributes
    /// of the assembly containing this class, and keeps named integer counters per instance.
    /// </summary>
    public class ReadmeModel : IPageTitle
    {
        /// <summary>
        /// Counters keyed by name, local to this instance; NextCounterValue locks on this
        /// dictionary while updating it.
        /// </summary>
        private readonly Dictionary<string, int> counters;
        /// <summary>
        /// Assembly read by GetAssemblyAttribute; it is the assembly that defines ReadmeModel, not
        /// the caller's.
        /// </summary>
        private readonly Assembly mainAssembly;

        public ReadmeModel()
        {
            this.mainAssembly = typeof(ReadmeModel).Assembly;
            this.counters = new Dictionary<string, int>();

            // Licenses keyed by their Key; the first service to supply a key wins and later
            // licenses with the same key are dropped, so if two services both return key X only
            // the one enumerated first is kept.
            Dictionary<string, LicenseInformationBase> appendListRelatedLicenses = new Dictionary<string, LicenseInformationBase>();
            var readmeServices = ServiceLocator.Current.GetAllServices<IReadmeService>();
            foreach (var readmeService in readmeServices)
            {
                var providedLicenses = readmeService.GetLicenses();
                // A service may return null instead of an empty list; such a service is skipped.
                if (providedLicenses != null)
                {
                    foreach (var ALicense in providedLicenses)
                    {
                        if (!appendListRelatedLicenses.ContainsKey(ALicense.Key))
                        {
                            appendListRelatedLicenses.Add(ALicense.Key, ALicense);
                        }
                    }
                }
            }

            // Sorted by key. The query is deferred, so the ordering runs again each time Licenses
            // is enumerated, over the dictionary captured here.
            this.Licenses = appendListRelatedLicenses.OrderBy(i => i.Key).Select(i => i.Value);
        }

        /// <summary>
        /// Gets the licenses that has entries for its appendexListRelated.
        /// </summary>
        public IEnumerable<AppendedLicenseInformation> AppendedLicenses => this
            .Licenses
            .Where(l => (l is AppendedLicenseInformation))
            .Select(l => (AppendedLicenseInformation)l)
            .Where(l => this.GetLicenses(l).Count() > 0);

        /// <summary>
        /// Company and the other assembly-attribute properties below return null when the assembly
        /// carries no attribute of that type.
        /// </summary>
        public string Company => this.GetAssemblyAttribute<AssemblyCompanyAttribute>(a => a.Company);

        public string Copyright => this.GetAssemblyAttribute<AssemblyCopyrightAttribute>(a => a.Copyright);

        public string Description => this.GetAssemblyAttribute<AssemblyDescriptionAttribute>(a => a.Description);

        public string FileVersion => this.GetAssemblyAttribute<AssemblyFileVersionAttribute>(a => a.Version);

        public string Guid => this.GetAssemblyAttribute<GuidAttribute>(a => a.Value);

        public string HeaderText => Evvitor.Base.Resources.LicenseHeader;

        public bool HidePageTitle => true;

        public bool IsAlreadyLocalized => false;

        /// <summary>
        /// Gets the licenses.
        /// </summary>
        public IEnumerable<LicenseInformationBase> Licenses
        {
            get;
            private set;
        }

        public string PageTitle => "ReadmePageTitle";

        public string Product => this.GetAssemblyAttribute<AssemblyProductAttribute>(a => a.Product);

        public string Title => this.GetAssemblyAttribute<AssemblyTitleAttribute>(a => a.Title);

        public string Trademark => this.GetAssemblyAttribute<AssemblyTrademarkAttribute>(a => a.Trademark);

        public string Version => this.GetAssemblyAttribute<AssemblyVersionAttribute>(a => a.Version);

        /// <summary>
        /// Gets the licenses without entries for its appendexListRelated.
        /// </summary>
        public IEnumerable<LicenseInformation> GetCustomLicenses()
        {
            // Keeps LicenseInformation entries that point to no appended license; with
            // AppendedLicenses and GetLicenses this splits the list into standalone licenses,
            // appended groups and the members of each group.
            return this.Licenses.Where(l => (l is LicenseInformation) && ((LicenseInformation)l).AppendedLicenseKey == null).Select(l => (LicenseInformation)l);
        }

        /// <summary>
        /// Gets the licenses for the given appendexListRelated.
        /// </summary>
        public IEnumerable<LicenseInformation> GetLicenses(AppendedLicenseInformation appLic)
        {
            // Matches LicenseInformation entries whose AppendedLicenseKey equals the given
            // license's Key; AppendedLicenses uses this to leave out groups with no members.
            // appLic must not be null, since its Key is read for every entry.
            return this.Licenses.Where(l => (l is LicenseInformation) && ((LicenseInformation)l).AppendedLicenseKey != null && ((LicenseInformation)l).AppendedLicenseKey == appLic.Key).Select(l => (LicenseInformation)l);
        }

        /// <summary>
        /// Gets the next value of the counter.
        /// </summary>
        /// <param name="name">The name.</param>
        public int NextCounterValue(string name)
        {
            // The lock keeps the existence check, increment and read together, so two callers on
            // the same instance cannot receive the same number.
            lock (this.counters)
            {
                if (!this.counters.ContainsKey(name))
                {
                    // An unknown name is started at 0, so the first value returned for it is 1.
                    this.StartCounter(name);
                }

                // Example: after StartCounter("row"), successive calls return 1, 2, 3; a later
                // StartCounter("row") resets it so the next call returns 1 again.
                this.counters[name] = this.counters[name] + 1;
                return this.counters[name];
            }
        }

        /// <summary>
        /// Starts the counter.
        /// </summary>
        /// <param name="name">The name.</param>
        public void StartCounter(string name)
        {
            // Any existing count is discarded, so calling this on a running counter restarts it at
            // 0.
            if (this.counters.ContainsKey(name))
            {
                this.counters.Remove(name);
            }

            this.counters.Add(name, 0);
        }

        /// <summary>
        /// Gets the attribute from the calling assembly.
        /// </summary>
        /// <param name="selector">The selector specifying which attribute to see.</param>
        /// <returns>The value of the attribute.</returns>
        private string GetAssemblyAttribute<T>(Func<T, string> selector)
            where T : Attribute
        {
            // A null selector or assembly yields null rather than an exception.
            if (selector == null)
            {
                return null;
            }

            if (this.mainAssembly == null)
            {
                return null;
            }

            // Inherited attributes are included; when several match, only the first one returned
            // is used.
            var attributes = this.mainAssembly.GetCustomAttributes(typeof(T), true);
            // An empty result or a null first entry both yield null.
            if (attributes == null || attributes.Length == 0 || attributes[0] == null)
            {
                return null;
            }

            return selector((T)attributes[0]);
        }
    }

    public class SamlAuthRequiredModel
    {
        public SamlAuthRequiredModel(string returnUrl)
        {
            ReturnUrl = returnUrl;
        }

        public string ReturnUrl { get; }
    }

    /// <summary>
    /// Summary of a context for the client: identity, tenant, base context, URLs, cultures as
    /// LCIDs, validity, region and time zone, plus storage metadata when built from an
    /// IStorageContext.
    /// </summary>
    public class StorageModel
    {
        /// <summary>
        /// Runs the private constructor first for the fields every context has, then adds the
        /// values that only a storage context's metadata carries.
        /// </summary>
        public StorageModel(IStorageContext context)
            : this((IContext)context)
        {
            this.ValidUntil = context.StorageMetaData.ValidUntil;
            this.UsersLimit = context.StorageMetaData.UsersLimit;
            this.Pool = context.StorageMetaData.PoolKey;
            this.TemplateId = context.StorageMetaData.TemplateId;
        }

        /// <summary>
        /// Leaves every property at its default; all setters are private, so such an instance keeps
        /// those defaults.
        /// </summary>
        public StorageModel()
        {
        }

        /// <summary>
        /// Private, so it is reached only through the IStorageContext constructor.
        /// </summary>
        private StorageModel(IContext context)
        {
            this.Type = ContextUtility.GetContextTypeName(context);
            this.Id = ContextUtility.GetContextId(context);
            this.Tenant = ContextUtility.GetContextTenant(context);
            this.Title = ContextUtility.GetContextTitle(context);
            this.Description = ContextUtility.GetContextDescription(context);
            // The base context's id and tenant are read through the same helpers as the context's
            // own values.
            this.BaseId = ContextUtility.GetContextId(context.BaseContext);
            this.BaseTenant = ContextUtility.GetContextTenant(context.BaseContext);
            this.ApiUrl = context.EvvitorWebApiBaseUrl;
            this.AppUrl = context.EvvitorWebAppUrl;
            // The culture lists keep only LCIDs and are deferred queries over the context's
            // collections, evaluated each time they are enumerated.
            this.DataCultures = context.DataCultures.Select(c => c.LCID);
            this.DefaultDataCulture = context.DefaultDataCulture.LCID;
            this.MandatoryCultures = context.MandatoryCultures.Select(c => c.LCID);
            this.OptionalCultures = context.OptionalCultures.Select(c => c.LCID);
            this.IsValid = context.IsValid;
            this.Region = context.Region;
            this.TimeZone = context.TimeZone;
        }

        public string ApiUrl
        {
            get;
            private set;
        }

        public string AppUrl
        {
            get;
            private set;
        }

        public string BaseId
        {
            get;
            private set;
        }

        public string BaseTenant
        {
            get;
            private set;
        }

        public IEnumerable<int> DataCultures
        {
            get;
            private set;
        }

        public int DefaultDataCulture
        {
            get;
            private set;
        }

        public string Description
        {
            get;
            private set;
        }

        public string Id
        {
            get;
            private set;
        }

        public bool IsValid
        {
            get;
            private set;
        }

        public IEnumerable<int> MandatoryCultures
        {
            get;
            private set;
        }

        public IEnumerable<int> OptionalCultures
        {
            get;
            private set;
        }

        public string Pool
        {
            get;
            private set;
        }

        public RegionInfo Region
        {
            get;
            private set;
        }

        public string TemplateId
        {
            get;
            private set;
        }

        public string Tenant
        {
            get;
            private set;
        }

        public TimeZoneInfo TimeZone
        {
            get;
            private set;
        }

        public string Title
        {
            get;
            private set;
        }

        public string Type
        {
            get;
            private set;
        }

        public int? UsersLimit
        {
            get;
            private set;
        }

        public DateTime? ValidUntil
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// contains information about diagrams
    /// </summary>
    public class DiagramInfo : IComparable
    {
        #region Members
        /// <summary>
        /// May be null; the properties then return the placeholder "???".
        /// </summary>
        private IDiagram _diagram;
        #endregion //Members
        #region Constructor & Destructor

        public DiagramInfo(IDiagram diagram)
	    {
            _diagram = diagram;
	    }

		#endregion //Constructor & Destructor

        #region Properties

        public string Creator
        {
            get
            {
                if (_diagram == null)
                {
                    return "???";
                }
                else
                {
                    // The creator is read in the fixed culture 127, independent of the UI culture.
                    return StorageUtility.GetAttributeValue(_diagram, "AT_CRT_BY", CultureInfo.GetCultureInfo(127), true, true);
                }
            }
        }

        public string DisplayName
        {
            get
            {
                // Maps the UI culture name to an LCID. Only the exact names "de" and "en" match,
                // so "en" gives 1033 while "en-US" or any other name keeps the default 1031.
                var cult = 1031;
                switch (CultureInfo.CurrentUICulture.Name)
                {
                    case "de":
                        cult = 1031;
                        break;
                    case "en":
                        cult = 1033;
                        break;
                }

                if (_diagram == null)
                {
                    return "???";
                }
                else
                {
                    return StorageUtility.GetAttributeValue(_diagram, "AT_NAME", CultureInfo.GetCultureInfo(cult), true, true);
                }
            }
        }

        #endregion //Properties
        #region Methods

        /// <summary>
        /// sorts the diagrams by name
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return 1;
            }
            DiagramInfo dvt = obj as DiagramInfo;

            if (dvt != null)
            {
                // Ordering is a plain string CompareTo of the display names, which follows the
                // current culture's rules.
                return this.DisplayName.CompareTo(dvt.DisplayName);
            }
            else
            {
                // A non-null object of another type throws instead of being ordered, so sequences
                // mixing types cannot be sorted.
                throw new ArgumentException("Object is not a DiagramInfo");
            }
        }

        #endregion //Methods
    }

    /// <summary>
    /// provides informations about ANY item
    /// </summary>
    public class ProcessInfo : IComparable
    {
        #region Members
        /// <summary>
        /// Any item; DisplayName and ProcessCategory return "???" when it is null.
        /// </summary>
        private IItem _process;
        #endregion //Members
        #region Constructor & Destructor

        public ProcessInfo(IItem process)
        {
            _process = process;
        }

        #endregion //Constructor & Destructor

        #region Properties
        public string DisplayName
        {
            get
            {
                // Same culture choice as DiagramInfo.DisplayName: "en" gives 1033, while "de" or
                // any unmatched name gives 1031.
                var cult = 1031;
                switch(CultureInfo.CurrentUICulture.Name)
                {
                    case "de":
                        cult = 1031;
                        break;
                    case "en":
                        cult = 1033;
                        break;
                }

                if (_process == null)
                {
                    return "???";
                }
                else
                {
                    return StorageUtility.GetAttributeValue(_process, "AT_NAME", CultureInfo.GetCultureInfo(cult), true, true);
                }
            }
        }

        public String PrimaryKey
        {
            get
            {
                // Key string form of the item's primary key.
                return _process.PrimaryKey.ToKeyString();
            }
        }

        public string ProcessCategory
        {
            get
            {
                if (_process == null)
                {
                    return "???";
                }
                else
                {
                    // The category is read from the attribute with this key in the fixed culture
                    // 127.
                    return StorageUtility.GetAttributeValue(_process, "application/x-process-category", CultureInfo.GetCultureInfo(127), true, true);
                }
            }
        }

        public string Type
        {
            get
            {
                return _process.Type.ToString();
            }
        }
        #endregion //Properties
        #region Methods

        /// <summary>
        /// sorts two ProcessInformations by their display name
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return 1;
            }
            ProcessInfo dvt = obj as ProcessInfo;

            if (dvt != null)
            {
                // Compares display names with string CompareTo, as DiagramInfo does.
                return this.DisplayName.CompareTo(dvt.DisplayName);
            }
            else
            {
                throw new ArgumentException("Object is not a ProcessInfo");
            }
        }

        #endregion //Methods
    }

    /// <summary>
    /// Snapshot of the current web application's storage, taken when constructed; it reads
    /// WebApplication.Current, so a running web application with a storage context is required.
    /// </summary>
    public class StorageState
    {
        public StorageState()
        {
            this.IsValid = WebApplication.Current.StorageContext.IsValid;

            if (this.IsValid)
            {
                // Every diagram entity is wrapped; an entity that is not an IDiagram becomes a
                // DiagramInfo over null and shows "???".
                this.DiagramInfos = new List<IEntity>(WebApplication.Current.StorageContext.Storage.GetAllDiagrams()).ConvertAll(entity => new DiagramInfo(entity as IDiagram));
                // Orders by the DiagramInfo objects themselves (the lambda parameter is only named
                // DisplayName), so the default comparer calls CompareTo and sorts by display name;
                // sorting is deferred until enumeration.
                this.DiagramInfos = this.DiagramInfos.OrderBy(DisplayName => DisplayName);

                // All entities are wrapped, not only processes; an entity that is not an IItem
                // becomes a ProcessInfo over null.
                this.ProcessInfos = new List<IEntity>(WebApplication.Current.StorageContext.Storage.GetAllEntities()).ConvertAll(entity => new ProcessInfo(entity as IItem));
                this.ProcessInfos = this.ProcessInfos.OrderBy(DisplayName => DisplayName);
            }
            else
            {
                // An invalid storage yields an empty diagram list.
                this.DiagramInfos = new DiagramInfo[0];
            }
        }

        public IEnumerable<DiagramInfo> DiagramInfos
        {
            get;
            private set;
        }

        public bool IsValid
        {
            get;
            private set;
        }

        public IEnumerable<ProcessInfo> ProcessInfos
        {
            get;
            private set;
        }
    }
}
