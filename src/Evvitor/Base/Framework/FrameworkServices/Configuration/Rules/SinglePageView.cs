/*
 * Defines a facet view made of other facet views, each placed through a reference that carries its
 * size limits, filters, default and navigation flags, and editor and viewer settings. The
 * references are kept as an XML-serialized ordered list. A case-insensitive dictionary over that
 * list gives lookup by key. The view's type is pinned to CombinedView, and it counts as
 * hierarchical when any referenced view is.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using Newtonsoft.Json;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

using Xml = System.Xml.Serialization;


namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public class CombinedFacetView : FacetView, ICombinedFacetView
    {
        [Xml.XmlArray("FacetViews", Order = 0)]
        [Xml.XmlArrayItem("FacetViewRef")]
        public SyncableLinkedList<CombinedFacetViewRef> OrderedFacetViewRefs { get; } = new SyncableLinkedList<CombinedFacetViewRef>();

        public CombinedFacetView()
        {
            // Built once here from the ordered list, keyed by reference key and ignoring case.
            this.FacetViewRefs = this.OrderedFacetViewRefs.CreateDictionary(f => f.Key, StringComparer.InvariantCultureIgnoreCase);
        }
        
        /// <summary>
        /// Provides easy access to the CombinedFacetViewRef.
        /// </summary>
        [Xml.XmlIgnore]
        public ReadOnlyDictionary<string, CombinedFacetViewRef> FacetViewRefs { get; private set; }

        [Xml.XmlAttribute("HideSplitter")]
        [DefaultValue(false)]
        public bool HideSplitter { get; set; }

        /// <summary>
        /// Resolves each reference's key in the facet type's views. An empty reference list gives
        /// false.
        /// </summary>
        public override bool IsHierarchical => this.GetAllFacetViewRefs()
                                                .Select(fvr => this.FacetType.FacetViews[fvr.Key])
                                                .Any(f => f.IsHierarchical);

        /// <summary>
        /// The type of the view.
        /// </summary>
        [Xml.XmlIgnore]
        public override FacetViewType Type
        {
            get => FacetViewType.CombinedView;
            // Other values only log a warning, and the stored type is always reset to
            // CombinedView.
            set
            {
                if (value != FacetViewType.CombinedView)
                    LoggingUtility.LogWarning(ExternalServices.SystemEventLog
                            , 0, "You cannot set FacetViewType of a combined view to {Value}"
                            , value);

                base.Type = FacetViewType.CombinedView;
            }
        }

        /// <summary>
        /// Returns the references in configured order.
        /// </summary>
        public IEnumerable<IFacetViewRef> GetAllFacetViewRefs()
        {
            return this.OrderedFacetViewRefs;
        }
    }

    /// <summary>
    /// XmlSerializer leaves out attributes equal to their DefaultValue, so defaults such as 0 sizes
    /// and false flags are not written.
    /// </summary>
    public class CombinedFacetViewRef : TypeRef, IFacetViewRef, IFilters
    {
        public CombinedFacetViewRef()
        {
        }

        [System.Xml.Serialization.XmlElement(Order = 1)]
        [DefaultValue(null)]
        public FacetViewRefSettings EditorSettings {get; set;}

        /// <summary>
        /// Order 0 puts Filters before EditorSettings (1) and ViewerSettings (2) in the XML.
        /// </summary>
        [System.Xml.Serialization.XmlArray("Filters", Order = 0)]
        [System.Xml.Serialization.XmlArrayItem("Filter")]
        public SyncableLinkedList<Filter> Filters { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        [DefaultValue(0)]
        public int Height { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        [DefaultValue(false)]
        public bool IsDefault { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        [DefaultValue(false)]
        public bool IsNavigationTarget { get; set; }

        /// <summary>
        /// The initializer matches the DefaultValue, so an omitted attribute and a new instance
        /// agree.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        [DefaultValue(Int32.MaxValue)]
        public int MaxHeight { get; set; } = Int32.MaxValue;

        [System.Xml.Serialization.XmlAttribute]
        [DefaultValue(Int32.MaxValue)]
        public int MaxWidth { get; set; } = Int32.MaxValue;

        [System.Xml.Serialization.XmlAttribute]
        [DefaultValue(0)]
        public int MinHeight { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        [DefaultValue(0)]
        public int MinWidth { get; set; }

        /// <summary>
        /// Having no DefaultValue, Scope is written whenever it is not null.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Scope")]
        public string Scope { get; set; }

        [System.Xml.Serialization.XmlElement(Order = 2)]
        [DefaultValue(null)]
        public FacetViewRefSettings ViewerSettings { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        [DefaultValue(0)]
        public int Width
        {
            get => this._width;
            set => this._width = value;
        }

        /// <summary>
        /// Exposes the list through the interface as a plain sequence.
        /// </summary>
        IEnumerable<Filter> IFilters.Filters { get => Filters; }
        private int _width;
    }
}
