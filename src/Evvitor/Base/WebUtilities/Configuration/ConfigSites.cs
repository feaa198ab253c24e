using System.Configuration;

namespace Evvitor.Base.WebUtilities.Configuration
{
    /// <summary>
    /// The web site element class.
    /// </summary>
    public sealed class WebSiteElement : ConfigurationElement, IKeyed
    {
        /// <summary>
        /// Gets the site properties collection.
        /// </summary>
        [ConfigurationProperty("", IsDefaultCollection = true), ConfigurationCollection(typeof(KeyValueConfigurationElement), AddItemName = "Property")]
        internal KeyValueConfigurationCollection SiteProperties
        {
            // Internal: Property entries sit directly under WebSite through the default
            // collection, so callers outside the assembly reach them only through other members.
            get { return this[""] as KeyValueConfigurationCollection; }
        }


        /// <summary>
        /// Gets or sets the filter.
        /// </summary>
        /// <value>The filter.</value>
        [ConfigurationProperty("filter", IsRequired = false, IsKey = true)]
        public string Filter
        {
            // Optional attribute; when it is missing this returns null and Key falls back to
            // "Default".
            get { return this["filter"] as string; }
            set { this["filter"] = value; }
        }


        /// <summary>
        /// Gets the content type hint.
        /// </summary>
        /// <value>The content type hint.</value>
        [ConfigurationProperty("ContentTypeHint"), ConfigurationCollection(typeof(KeyValueConfigurationElement), AddItemName = "ContentTypeFileExtension")]
        public KeyValueConfigurationCollection ContentTypeHint
        {
            // Each ContentTypeFileExtension entry is a key/value pair inside the ContentTypeHint
            // element.
            get { return this["ContentTypeHint"] as KeyValueConfigurationCollection; }
        }


        /// <summary>
        /// Gets or sets the title configuration element.
        /// </summary>
        /// <value>The title element.</value>
        [ConfigurationProperty("Title")]
        public TextContentElement Title
        {
            get { return this["Title"] as TextContentElement; }
            set { this["Title"] = value; }
        }


        /// <summary>
        /// Gets or sets the description configuration element.
        /// </summary>
        /// <value>The description.</value>
        [ConfigurationProperty("Description")]
        public TextContentElement Description
        {
            get { return this["Description"] as TextContentElement; }
            set { this["Description"] = value; }
        }

        #region IKeyed members

        /// <summary>
        /// Gets the key.
        /// </summary>
        /// <value>The key.</value>
        public object Key
        {
            get
            {
                // Two sites without a filter both map to "Default", so at most one unfiltered site
                // can be told apart by key.
                if (Filter != null)
                    return Filter;
                else
                    return "Default";
            }
        }

        #endregion
    }


    /// <summary>
    /// The web sites configuration section class.
    /// </summary>
    public sealed class WebSitesSection : ConfigurationSection
    {
        /// <summary>
        /// Gets the web sites collection.
        /// </summary>
        [ConfigurationProperty("", IsDefaultCollection = true), ConfigurationCollection(typeof(WebSiteElement), AddItemName = "WebSite")]
        public ElementCollection<WebSiteElement> WebSites
        {
            // WebSite entries are children of the section itself because this is the unnamed
            // default collection.
            get { return this[""] as ElementCollection<WebSiteElement>; }
        }


        /// <summary>
        /// Declared the same way as WebExportSection.CopyTask, so RawData entries can also sit
        /// directly under this section.
        /// </summary>
        [ConfigurationProperty("CopyTask"), ConfigurationCollection(typeof(RawDataElement), AddItemName = "RawData")]
        public ElementCollection<RawDataElement> CopyTask
        {
            get { return this["CopyTask"] as ElementCollection<RawDataElement>; }
        }
    }
}
