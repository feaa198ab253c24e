/*
 * Base for structure nodes that carry their owning facet type and their sort field names. The
 * FacetType setter ignores null and calls OnFacetTypeChanged only when the facet type name differs
 * from the previous one.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules {

    public abstract class StructureNode : ILocalizedDisplayName {

        protected FacetType _facetType;
        private List<string> _sortFieldNames;

        public StructureNode() {

            this._sortFieldNames = new List<string>();
        }

        [XmlIgnore]
        public FacetType FacetType {

            get {
                return this._facetType;
            }

            internal set {

                if (value == null) {
                    return;
                }
                var previousFacetType = this._facetType;
                this._facetType = value;

                // Reassigning a different instance with the same name updates the field but does
                // not raise the change hook.
                if (previousFacetType == null || previousFacetType.Name != value.Name) {
                    this.OnFacetTypeChanged();
                }
            }
        }

        /// <summary>
        /// Gets the value of the localization key.
        /// </summary>
        public abstract string TextKey { get; }

        [XmlIgnore]
        public List<string> SortFieldNames {

            get {

                // Each read returns a new list, so changes made to the returned list are not kept.
                if (string.IsNullOrWhiteSpace(this.SortFieldNamesString)) {
                    return new List<string>();
                }

                // Splits on single spaces only, so "Name  Date" with a double space yields an
                // empty middle entry.
                return this.SortFieldNamesString.Split(' ').ToList();
            }
        }

        [XmlAttribute("SortFieldNames")]
        public string SortFieldNamesString { get; set; }

        protected virtual void OnFacetTypeChanged() { }
    }
}
