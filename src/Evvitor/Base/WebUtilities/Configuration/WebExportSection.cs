using System.Configuration;

namespace Evvitor.Base.WebUtilities.Configuration
{
    /// <summary>
    /// The web export configuration section.
    /// </summary>
    public sealed class WebExportSection : ConfigurationSection
    {
        /// <summary>
        /// Gets or sets the XML namespace.
        /// </summary>
        /// <value>The XML namespace.</value>
        [ConfigurationProperty("xmlns")]
        public string XmlNs
        {
            // The "as" cast yields null when the xmlns attribute is absent, since no default value
            // is declared.
            get { return this["xmlns"] as string; }
            set { this["xmlns"] = value; }
        }


        /// <summary>
        /// Gets or sets the base lining element.
        /// </summary>
        /// <value>The base lining.</value>
        [ConfigurationProperty("BaseLining")]
        public BaseLiningElement BaseLining
        {
            // Returns the element instance kept by the configuration system, so an absent
            // BaseLining node does not give null.
            get { return this["BaseLining"] as BaseLiningElement; }
            set { this["BaseLining"] = value; }
        }


        /// <summary>
        /// Gets the copy task element.
        /// </summary>
        /// <value>The copy task.</value>
        [ConfigurationProperty("CopyTask"), ConfigurationCollection(typeof(RawDataElement), AddItemName = "RawData")]
        public ElementCollection<RawDataElement> CopyTask
        {
            // Read-only because the configuration system creates the collection; entries are added
            // as RawData child elements under CopyTask.
            get { return this["CopyTask"] as ElementCollection<RawDataElement>; }
        }


        /// <summary>
        /// Gets the rename copy task element.
        /// </summary>
        /// <value>The rename copy task.</value>
        [ConfigurationProperty("RenameCopyTask"), ConfigurationCollection(typeof(RenameRawDataElement), AddItemName = "RenameRawData")]
        public ElementCollection<RenameRawDataElement> RenameCopyTask
        {
            // Same as CopyTask, but each entry is a RenameRawData element and the collection is
            // read-only.
            get { return this["RenameCopyTask"] as ElementCollection<RenameRawDataElement>; }
        }


        /// <summary>
        /// Gets or sets the document export element.
        /// </summary>
        /// <value>The document export.</value>
        [ConfigurationProperty("DocumentExport")]
        public DocumentExportElement DocumentExport
        {
            get { return this["DocumentExport"] as DocumentExportElement; }
            set { this["DocumentExport"] = value; }
        }


        /// <summary>
        /// Gets or sets the web site element.
        /// </summary>
        /// <value>The web site.</value>
        [ConfigurationProperty("WebSite")]
        public WebSiteElement WebSite
        {
            get { return this["WebSite"] as WebSiteElement; }
            set { this["WebSite"] = value; }
        }


        /// <summary>
        /// Gets the tasks element.
        /// </summary>
        /// <value>The task elements.</value>
        [ConfigurationProperty("", IsDefaultCollection = true), ConfigurationCollection(typeof(TaskElement), AddItemName = "Task")]
        public ElementCollection<TaskElement> Tasks
        {
            // The empty name binds the unnamed default collection, so Task entries sit directly
            // inside the section element without a wrapping element.
            get { return this[""] as ElementCollection<TaskElement>; }
        }
    }
}
