using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Evvitor.Base.OfficeUtilities.WebConfigSettings
{
	/// <summary>
	/// Represents an object that contains all parameters that are required for the correct functioning of the baselinig function (PDFLinks) for linking PDF documents. 
	/// These parameters are stored in the
	/// web.config file within the <evvitor>
	/// tag as follows:
	/// <![CDATA[

	//  	<baseLining isActive="0" evaluatedFileExtensions="aspx html htm" >
	//    	    <baseLiningEntry uri="" target="" depth="" extensionParameter="*.pdf=%20target=&quot;_blank&quot;"/>
	//  	</baseLining>

	/// ]]>
	/// </summary>
	[Serializable()]
	public class BaseLiningSettings
	{
		/// <summary>
		/// Creates a BaseLiningSettings object with default values.
		/// </summary>
		public BaseLiningSettings()
			: base ()
		{
			// Defaults leave the feature off, with no extensions and no whitelist entries, until
			// values are set or added.
			this.UriWhiteListEntries = new List<UriWhiteListEntry>();
			this.EvaluatedFileExtensions = new List<String>();
			this.IsActive = false;
		}
		/// <summary>
		/// Creates a BaseLiningSettings object from the specified values.
		/// </summary>
		/// <param name="webconfig"> The web.config </param>
		public BaseLiningSettings (System.String webconfig)
			: base ()
		{
			this.UriWhiteListEntries = new List<UriWhiteListEntry>();
			this.EvaluatedFileExtensions = new List<String>();
			
			// Any parse or conversion failure below switches the feature off, keeping whatever
			// lists were filled up to that point.
			try
			{
				XmlDocument doc = new XmlDocument();
				// A null resolver stops the parser from loading external DTDs or entities while
				// reading the config text.
				doc.XmlResolver = null;
				doc.LoadXml(webconfig);
				XmlNodeReader nreader = new XmlNodeReader(doc);
                // Walks every node in document order, so settings and entries may appear anywhere,
                // and each entry element adds one whitelist item.
                while (nreader.Read())
                {
                    if (nreader.NodeType.Equals(XmlNodeType.Element))
                    {
                        // Element names are compared ignoring case, so "baseLining" and
                        // "BaseLining" are both read as the settings element.
                        if (nreader.Name.Equals("BaseLining", StringComparison.OrdinalIgnoreCase)) //Loads the base settings
                        {
                            // Convert.ToBoolean takes only "True" or "False" text (any case), and
                            // a null attribute gives false. Other text such as "0" throws, which
                            // drops into the catch and leaves the feature off.
                            this.IsActive = System.Convert.ToBoolean(nreader.GetAttribute("isActive"));
                            String extensions = nreader.GetAttribute("evaluatedFileExtensions");
                            // Extensions are separated by single spaces, so "aspx html htm" gives
                            // three items. Repeated spaces give empty items, and an empty item
                            // matches every path in IsFileExtensionMatch.
                            this.EvaluatedFileExtensions = !String.IsNullOrWhiteSpace(extensions) ?
                                new List<String>(extensions.Split(new Char[] { ' ' })) : new List<String>();
                            this.EvaluatedFileExtensions.ConvertAll(delegate(String e) { return e.ToLower(); });
                        }
                        else if (nreader.Name.Equals("BaseLiningEntry", StringComparison.OrdinalIgnoreCase)) //Loads an entry
                        {
                            // A missing or relative uri, or a depth outside the Int16 range,
                            // throws, and the catch turns the whole feature off.
                            this.UriWhiteListEntries.Add(new UriWhiteListEntry(new Uri(nreader.GetAttribute("uri")),
                                nreader.GetAttribute("target"),
                                System.Convert.ToInt16(nreader.GetAttribute("depth")),
                                nreader.GetAttribute("extensionParameter")));
                        }
                    }
                }
                // When no extensions are configured, this fallback list applies, so the list is
                // never empty after a successful parse.
                if (this.EvaluatedFileExtensions.Count == 0) //Sets the standard extensions if there are no sepcific entries are specified.
                {
                    this.EvaluatedFileExtensions = new List<String>() { "html", "aspx", "htm", "svg", "vml" };
                }
            }
            catch
            {
                this.IsActive = false;
            }
		}
		/// <summary>
		/// The list of file extensions that should be changed with the linking changes.
		/// </summary>
		public List<System.String> EvaluatedFileExtensions
		{
			get;set;
		}
		/// <summary>
		/// Determines whether the baselining function is activated or not.
		/// </summary>
		public System.Boolean IsActive
		{
			get;set;
		}
		/// <summary>
		/// The list of uri white list entries for the baselinig function.
		/// </summary>
		public List<UriWhiteListEntry> UriWhiteListEntries
		{
			get;set;
		}
        /// <summary>
        /// Adds a new uri white lisk entry.
        /// </summary>
        /// <param name="uri">The web url (root).</param>
        /// <param name="target">The HTML target attribute.</param>
        /// <param name="depth">The subdirectory depth.</param>
        /// <param name="extensionParameter">A literalname parameter that should be added as a rule for a specifc extension. E.g.: *.pdf=" target=\"blank\""></param>
        public void AddUriWhiteListentry(Uri uri, string target, Int16 depth, string extensionParameter)
        {
            this.UriWhiteListEntries.Add(new UriWhiteListEntry(uri, target, depth, extensionParameter));
        }
        /// <summary>
        /// Determines whether to process the FIle path or not.
        /// </summary>
        /// <param name="absolutePath">The absolute path.</param>
        /// <returns></returns>
        public Boolean IsFileExtensionMatch(String absolutePath)
        {
            // Returns false for null or blank paths. Otherwise the comparison ignores case and
            // checks only the end of the path, so "x.HTML" matches "html", and "xhtml" also
            // matches "html".
            Boolean isMatching = false;
            if(!String.IsNullOrWhiteSpace(absolutePath))
            { 
                foreach(string extension in this.EvaluatedFileExtensions)
                {
                    if(absolutePath.EndsWith(extension,true,CultureInfo.InvariantCulture))
                    {
                        isMatching = true;
                        break;
                    }
                }
            }
            return isMatching;
        }
        /// <summary>
        /// Represents an entry in the UriWhiteList.
        /// </summary>
        [Serializable()]
        public class UriWhiteListEntry
        {

	        /// <summary>
	        /// Parameterless constructor kept for serialization, and it leaves every property
	        /// unset.
	        /// </summary>
	        public UriWhiteListEntry () 
	        {
	        }
	        /// <summary>
	        /// Creates an entry with the specified values.
	        /// </summary>
	        /// <param name="uri">The uri parameter that should be matched.</param>
	        /// <param name="target">The html target value that should be set.</param>
	        /// <param name="depth">The depth of allowed subfolders.</param>
	        /// <param name="extensionParameter">The special extensionParameter for *.extension files</param>
	        public UriWhiteListEntry (System.Uri uri, System.String target, System.Int16 depth, System.String extensionParameter)
	        {
		        this.Uri=uri;
		        this.Target=target;
		        this.Depth=depth;
                this.ExtensionParameter = extensionParameter;
	        }
	        /// <summary>
	        /// The depth of allowed subfolders.
	        /// </summary>
	        public System.Int16 Depth
	        {
		        get;set;
	        }
            /// <summary>
            /// A special literalname for parameter that should be added if a file with a special extension(specified as *.extension) is found. (E.g.: *.pdf=" target=\"blank\"")
            /// </summary>
            public System.String ExtensionParameter
	        {
		        get;set;
	        }
            /// <summary>
            /// The html target value that should be set.
            /// </summary>
            public System.String Target
	        {
		        get;set;
	        }
            /// <summary>
            /// The uri parameter that should be matched.
            /// </summary>
            public System.Uri Uri
	        {
		        get;set;
	        }
	
        }
	}
}
