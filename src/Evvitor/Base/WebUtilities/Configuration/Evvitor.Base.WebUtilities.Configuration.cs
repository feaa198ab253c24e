/*
 * Declares the configuration element types for BaseLining, DocumentExport and EvvitorServices
 * tasks, where each property maps an XML attribute or child collection by name through the
 * ConfigurationElement indexer. The keyed entry types implement IKeyed so that
 * ElementCollection<T> can index them, mostly by their "id" attribute; RawDataElement uses
 * "pattern" and RenameRawDataElement uses "target". BaseLiningElement holds BaseLiningEntry items,
 * DocumentExportElement holds DocumentExportEntry items that each carry DocumentExportTemplate
 * items, and TaskElement holds PageElement items that each carry ParamElement items and a
 * RewriteElement. Flags and most numbers are stored as strings and left to callers to interpret;
 * PageElement adds helpers that split its list-valued attributes.
 */
using System;
using System.Configuration;

namespace Evvitor.Base.WebUtilities.Configuration
{
    /// <summary>
    /// BaseLininig-Einstellungen
    /// </summary>
    public sealed class BaseLiningElement : ConfigurationElement
    {
        ///<summary>
        ///BaseLining-Eintraege
        ///</summary>
        [ConfigurationProperty("BaseLiningEntries", IsDefaultCollection = false)]
        [ConfigurationCollection(typeof(BaseLiningEntry), AddItemName="BaseLiningEntry")]
        public ElementCollection<BaseLiningEntry> BaseLiningEntries
        {
            // The indexer string must match the name in the ConfigurationProperty attribute above,
            // so both must be changed together. Because of AddItemName, each child entry in the
            // XML is written as a BaseLiningEntry element instead of the default "add".
            get { return (ElementCollection<BaseLiningEntry>)this["BaseLiningEntries"]; }
        }
        ///<summary>
        ///Angabe der auszuwertenden Datei-Extensions
        ///</summary>
        [ConfigurationProperty("evaluatedFileExtensions", IsRequired = false)]
        public string EvaluatedFileExtensions
        {
            // Kept as raw text, so any separator handling for the extension list is left to the
            // reader of this value.
            get { return (string)this["evaluatedFileExtensions"]; }
            set { this["evaluatedFileExtensions"] = value; }
        }
        ///<summary>
        ///Angabe, ob BaseLining aktiv ist!
        ///</summary>
        [ConfigurationProperty("isActive")]
        public string IsActive
        {
            // A string, not a bool, so callers decide which text counts as active.
            get { return (string)this["isActive"]; }
            set { this["isActive"] = value; }
        }
    }
    /// <summary>
    /// Einzelner BaseLining-Eintrag
    /// </summary>
    public sealed class BaseLiningEntry : ConfigurationElement, IKeyed
    {
        ///<summary>
        ///Angaben zur Referenzverfolgungstiefe bei Import
        ///</summary>
        [ConfigurationProperty("depth", IsRequired = false)]
        public string Depth
        {
            // Stored as text, so converting the depth to a number is left to the caller.
            get { return (string)this["depth"]; }
            set { this["depth"] = value; }
        }
        [ConfigurationProperty("extensionParameter", IsRequired = false)]
        public string ExtensionParameter
        {
            get { return (string)this["extensionParameter"]; }
            set { this["extensionParameter"] = value; }
        }
        //Angaben zur Eindeutigen ID des Objektes
        [ConfigurationProperty("id", IsKey = true)]
        public string Id
        {
            // IsKey makes this attribute the identity of the entry inside its collection.
            get { return (string)this["id"]; }
            set { this["id"] = value; }
        }
        /// <summary>
        /// Schlüsselwert
        /// </summary>
        public object Key
        {
            // Returns Id, so the key seen by ElementCollection.GetElementKey is the same value the
            // configuration system treats as the key.
            get { return Id; }
        }
        [ConfigurationProperty("target")]
        public string Target
        {
            get { return (string)this["target"]; }
            set { this["target"] = value; }
        }
        [ConfigurationProperty("uri", IsRequired = false)]
        public string Uri
        {
            get { return (string)this["uri"]; }
            set { this["uri"] = value; }
        }
    }
    /// <summary>
    /// DocumentExport-Einstellungen
    /// </summary>
    public sealed class DocumentExportElement : ConfigurationElement
    {
        ///<summary>
        ///DocumentExport-Eintraege
        ///</summary>
        [ConfigurationProperty("DocumentExportEntries", IsDefaultCollection = false)]
        [ConfigurationCollection(typeof(DocumentExportEntry), AddItemName="DocumentExportEntry")]
        public ElementCollection<DocumentExportEntry> DocumentExportEntries
        {
            // Entries in the XML are written as DocumentExportEntry elements inside
            // DocumentExportEntries, because of AddItemName.
            get { return (ElementCollection<DocumentExportEntry>)this["DocumentExportEntries"]; }
        }
        ///<summary>
        ///Angabe des Dateinamenschemas
        ///</summary>
        [ConfigurationProperty("fileNamePattern", IsRequired = false)]
        public string FileNamePattern
        {
            get { return (string)this["fileNamePattern"]; }
            set { this["fileNamePattern"] = value; }
        }
        ///<summary>
        ///Angabe, ob DocumentExport aktiv ist!
        ///</summary>
        [ConfigurationProperty("isActive")]
        public string IsActive
        {
            get { return (string)this["isActive"]; }
            set { this["isActive"] = value; }
        }
        ///<summary>
        ///Angabe, ob erweiterte Dateinamentranslation gelten soll
        ///</summary>
        [ConfigurationProperty("strongerFileNameEscaping", IsRequired = false)]
        public string StrongerFileNameEscaping
        {
            // Kept as text like the other switches in this element, so callers interpret its
            // value.
            get { return (string)this["strongerFileNameEscaping"]; }
            set { this["strongerFileNameEscaping"] = value; }
        }
        ///<summary>
        ///Angabe des Pfades für die PDF-Ablage
        ///</summary>
        [ConfigurationProperty("targetFolderPath", IsRequired = false)]
        public string TargetFolderPath
        {
            // The path is returned as written and is not checked or resolved here.
            get { return (string)this["targetFolderPath"]; }
            set { this["targetFolderPath"] = value; }
        }
        ///<summary>
        ///Angabe, ob bei html-Bildbestandteilen das Format EMF (Untertyp EMFPlusDual) statt GIF genommen werden soll
        ///</summary>
        [ConfigurationProperty("useEmfGraphicFormat", IsRequired = false)]
        public string UseEmfGraphicFormat
        {
            get { return (string)this["useEmfGraphicFormat"]; }
            set { this["useEmfGraphicFormat"] = value; }
        }
    }
    /// <summary>
    /// Einzelner Report aus dem Abarbeitungsplan heraus
    /// </summary>
    public sealed class DocumentExportEntry : ConfigurationElement, IKeyed
    {
        //Angaben zur Eindeutigen ID des Objektes
        [ConfigurationProperty("id", IsKey = true)]
        public string Id
        {
            get { return (string)this["id"]; }
            set { this["id"] = value; }
        }
        /// <summary>
        /// Schlüsselwert
        /// </summary>
        public object Key
        {
            // Returns Id, matching the IsKey attribute, so template lookups by key use the id
            // text.
            get { return Id; }
        }
        ///<summary>
        ///Angabe der Sprache, in der der html-Report bereitstehen soll
        ///</summary>
        [ConfigurationProperty("lcid", IsRequired = false)]
        public Int32 Lcid
        {
            // The unboxing cast works only because the property is declared as Int32; the
            // configuration system converts the attribute text to that type.
            get { return (Int32)this["lcid"]; }
            set { this["lcid"] = value; }
        }
        ///<summary>
        ///Angabe zu den aus dem Report-Schritt heraus zu verwendenden Report-Objekt-Templates!
        ///</summary>
        [ConfigurationProperty("Templates", IsDefaultCollection = false)]
        [ConfigurationCollection(typeof(DocumentExportTemplate), AddItemName="Template")]
        public ElementCollection<DocumentExportTemplate> Templates
        {
            // Each nested template is written as a Template element inside Templates, and the
            // templates are keyed by their own id.
            get { return (ElementCollection<DocumentExportTemplate>)this["Templates"]; }
        }
    }
    /// <summary>
    /// Einzelne Report-Template-Angabe zum Abarbeitungsplan-Schritt
    /// </summary>
    public sealed class DocumentExportTemplate : ConfigurationElement, IKeyed
    {
        //Angaben zur Eindeutigen ID des Objektes
        [ConfigurationProperty("id", IsKey = true)]
        public string Id
        {
            get { return (string)this["id"]; }
            set { this["id"] = value; }
        }
        /// <summary>
        /// Schlüsselwert
        /// </summary>
        public object Key
        {
            get { return Id; }
        }
        [ConfigurationProperty("path")]
        public string Path
        {
            get { return (string)this["path"]; }
            set { this["path"] = value; }
        }
    }
    /// <summary>
    /// EvvitorServices-Task-Einstellungen
    /// </summary>
    public sealed class TaskElement : ConfigurationElement, IKeyed
    {
        //Angaben zur Eindeutigen ID des Objektes
        [ConfigurationProperty("id", IsKey = true)]
        public string Id
        {
            get { return (string)this["id"]; }
            set { this["id"] = value; }
        }
        /// <summary>
        /// Schlüsselwert
        /// </summary>
        public object Key
        {
            // Returns Id, so tasks in a collection are looked up by their id attribute.
            get { return Id; }
        }
        [ConfigurationProperty("", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(PageElement), AddItemName="Page")]
        public ElementCollection<PageElement> Pages
        {
            // The empty property name together with IsDefaultCollection lets Page elements sit
            // directly inside the task element without a wrapper; the indexer must use the same
            // empty string.
            get { return (ElementCollection<PageElement>)this[""]; }
        }
    }
    /// <summary>
    /// Einzelner EvvitorServices-Task
    /// </summary>
    public sealed class PageElement : ConfigurationElement, IKeyed
    {
        [ConfigurationProperty("conditional", IsRequired = false)]
        public string Conditional
        {
            get { return (string)this["conditional"]; }
            set { this["conditional"] = value; }
        }
        [ConfigurationProperty("flag", IsRequired = false)]
        public string Flag
        {
            get { return (string)this["flag"]; }
            set { this["flag"] = value; }
        }
        ///<summary>
        ///Angabe der eindeutigen Guid des EvvitorServices-Tasks
        ///</summary>
        [ConfigurationProperty("id", IsKey = true)]
        public string Id
        {
            get { return (string)this["id"]; }
            set { this["id"] = value; }
        }
        /// <summary>
        /// Schlüsselwert
        /// </summary>
        public object Key
        {
            // Returns Id, the IsKey attribute, so pages inside a task are looked up by their id
            // text.
            get { return Id; }
        }
        ///<summary>
        ///durch Leerzeichen oder Komma separierte, alternative
        ///Master- oder Referenzattribut-Conditionals zum aktuellen Evvitor-Objekt
        ///</summary>
        [ConfigurationProperty("maintainedAttributeConditional", IsRequired = false)]
        public string MaintainedAttributeConditional
        {
            get { return (string)this["maintainedAttributeConditional"]; }
            set { this["maintainedAttributeConditional"] = value; }
        }
        ///<summary>
        ///Angabe des Evvitor-Namens des EvvitorServices-Tasks
        ///</summary>
        [ConfigurationProperty("name")]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }
        ///<summary>
        ///Parameter, die durch den EvvitorServices-Scheduler
        ///an den EvvitorServices-Task durchgegeben werden
        ///</summary>
        [ConfigurationProperty("", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(ParamElement), AddItemName="Param")]
        public ElementCollection<ParamElement> Params
        {
            // Like Pages on TaskElement, this default collection takes Param elements directly
            // inside the page element under the empty property name.
            get { return (ElementCollection<ParamElement>)this[""]; }
        }
        [ConfigurationProperty("Rewrite", IsRequired = false)]
        public RewriteElement Rewrite
        {
            // Read from a nested Rewrite child element rather than from an attribute.
            get { return (RewriteElement)this["Rewrite"]; }
            set { this["Rewrite"] = value; }
        }
        [ConfigurationProperty("substitutionGuidAttribute", IsRequired = false)]
        public string SubstitutionGuidAttribute
        {
            get { return (string)this["substitutionGuidAttribute"]; }
            set { this["substitutionGuidAttribute"] = value; }
        }
        [ConfigurationProperty("typeConditional", IsRequired = false)]
        public string TypeConditional
        {
            get { return (string)this["typeConditional"]; }
            set { this["typeConditional"] = value; }
        }
        public string[] GetMaintainedAttributeConditionalConditionals()
        {
            // Splits on spaces and commas and drops empty parts, so "Master, Ref  Other" gives
            // {"Master", "Ref", "Other"}; a null value is treated as empty and gives an empty
            // array.
            return (MaintainedAttributeConditional ?? String.Empty).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0];
        }
        public string GetSubstitutionGuidAttribute()
        {
            // Gives callers an empty string instead of null when the attribute value is null.
            return SubstitutionGuidAttribute ?? String.Empty;
        }
        public string[] GetTypeConditionals()
        {
            // Same splitting rule as the maintained-attribute list: "TypeA,,TypeB" gives {"TypeA",
            // "TypeB"}.
            return (TypeConditional ?? String.Empty).Split(new[]{ ' ', ',' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0];
        }
    }
    /// <summary>
    /// EvvitorServices-Params-Einstellungen
    /// </summary>
    public sealed class ParamElement : ConfigurationElement, IKeyed
    {
        ///<summary>
        ///Angabe der eindeutigen Zeichenfolge des EvvitorServices-Parameters
        ///</summary>
        [ConfigurationProperty("id", IsKey = true)]
        public string Id
        {
            get { return (string)this["id"]; }
            set { this["id"] = value; }
        }
        /// <summary>
        /// Schlüsselwert
        /// </summary>
        public object Key
        {
            // Returns Id, so parameters are looked up by their id string.
            get { return Id; }
        }
        [ConfigurationProperty("value", IsRequired = false)]
        public string Value
        {
            get { return (string)this["value"]; }
            set { this["value"] = value; }
        }
    }
    public sealed class RawDataElement : ConfigurationElement, IKeyed
    {
        public object Key
        {
            // Keyed by the pattern text itself, so the pattern identifies the entry in its
            // collection.
            get { return Pattern; }
        }
        [ConfigurationProperty("pattern", IsKey = true)]
        public string Pattern
        {
            get { return (string)this["pattern"]; }
            set { this["pattern"] = value; }
        }
    }
    public sealed class RenameRawDataElement : ConfigurationElement, IKeyed
    {
        public object Key
        {
            // Keyed by target, not source, so entries are told apart by target and the same source
            // may appear under several targets.
            get { return Target; }
        }
        [ConfigurationProperty("source")]
        public string Source
        {
            get { return (string)this["source"]; }
            set { this["source"] = value; }
        }
        [ConfigurationProperty("target", IsKey = true)]
        public string Target
        {
            get { return (string)this["target"]; }
            set { this["target"] = value; }
        }
    }
    /// <summary>
    /// Has no key because a page holds only a single Rewrite element.
    /// </summary>
    public sealed class RewriteElement : ConfigurationElement
    {
        [ConfigurationProperty("pattern")]
        public string Pattern
        {
            get { return (string)this["pattern"]; }
            set { this["pattern"] = value; }
        }
    }
}
