using System;
using System.Collections.Generic;

namespace Evvitor.Base.OfficeUtilities.WebConfigSettings
{
	/// <summary>
	/// Represents an object that contains all parameters that are required for the correct functioning of the document export function. These parameters are stored in the
	/// web.config file within the <evvitor>
	/// tag as follows:
	/// <![CDATA[

	//  <documentExport isActive="0" targetFolderPath="" fileNamePattern="" useEmfGraphicFormat="1" strongerFileNameEscaping="0">
	//    <documentExportEntry lcid="1033" templatePaths="6.4 Markets/63 Credit Markets;63 Credit Markets"/>
	//  </documentExport>

	/// ]]>
	/// </summary>
	[Serializable()]
	public class DocumentExportSettings
	{
		/// <summary>
		/// Creates a DocumentExportSettings object with default values.
		/// </summary>
		public DocumentExportSettings () 
            : base()
		{
			// Defaults: feature off, not yet valid, EMF graphics on, plain file name escaping.
			this.DocumentExportEntries = new List<DocumentExportEntry>();
			this.IsActive = false;
			this.IsValid = false;
            this.UseEmfGraphicFormat = true;
            this.StrongerFileNameEscaping = false;
		}
		/// <summary>
		/// The list of document export entries.
		/// </summary>
		public List<DocumentExportEntry>  DocumentExportEntries
		{
			get;set;
		}
        /// <summary>
        /// The filename pattern of the exported files.
        /// </summary>
        public String FileNamePattern
        {
            get;
            set;
        }
		/// <summary>
		/// Defines whether to activate the export function.
		/// </summary>
		public Boolean IsActive
		{
			get;set;
		}
		/// <summary>
		/// Determines whether the current configuration is valid and therefore the export function is working correctly.
		/// </summary>
		public Boolean IsValid
		{
			get;set;
		}
		/// <summary>
		/// Defines whether to escape the filenames more severly or not (alphabetic names only(A-Z,0-9)).
		/// </summary>
		public Boolean StrongerFileNameEscaping
		{
			get;set;
		}
		/// <summary>
		/// The path of the target folder were the exported files will be stored.
		/// </summary>
		public String TargetFolderPath
		{
			get;set;
		}
        /// <summary>
        /// Defines whether to use a EMF format when exporting word files.
        /// </summary>
        public Boolean UseEmfGraphicFormat
        {
            get; set;
        }

        /// <summary>
        /// The entry is always built with EMF enabled. Note that the entry constructor does not
        /// store that flag.
        /// </summary>
        public void AddDocumentExportEntry(int lcid, IEnumerable<string> templatePaths)
        {
            this.DocumentExportEntries.Add(new DocumentExportEntry(lcid, templatePaths, true));
        }

		/// <summary>
		/// Represents a DocumentExportEntry, which contains the template paths for a language.
		/// </summary>
		[Serializable()]
		public class DocumentExportEntry
		{
		
			public DocumentExportEntry () 
			{
			}

			/// <summary>
			/// Copies the template paths into a new list, so later changes to the caller's sequence
			/// do not affect the entry. A null sequence throws.
			/// </summary>
			public DocumentExportEntry (Int32 lcid, IEnumerable <System.String> templatePaths, bool useEmfGraphicFormat = true)
			{
				this.Lcid=lcid;
				this.TemplatePaths = new List<string>(templatePaths);
			}

			public Int32 Lcid
			{
				get;set;
			}
			public List<String> TemplatePaths
			{
				get;private set;
			}
		}
	}
}
