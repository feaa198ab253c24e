/*
 * Supplies the related-items link list markup under its own key and display name, and reuses the
 * ItemListViewService compile step that fills in [NAME].
 */
using System.Collections.Generic;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Web.Plugin.Base.Services
{
    /// <summary>
    /// Inherits Compile, IsValid and Sequence unchanged and overrides only the key, the display
    /// name and the markup.
    /// </summary>
    public class DiagramListViewService : ItemListViewService
    {
        /// <summary>
        /// The distinct key lets this service be looked up separately from the base list service.
        /// </summary>
        public override string Key => "DiagramListViewService";

        public override string ServiceName => "Diagram List View Service";

        /// <summary>
        /// Same text as the base pattern. An entry with child adapters gets the diagram item class
        /// and toggles its sub-group on click. Any other entry navigates using its facet name,
        /// facet view key and origin key.
        /// </summary>
        protected override string Pattern => @"<div class=""PZ-Details-RelatedContext-Container"">
                        <ul class=""PZ-Details-LinkList PZ-Details-LinkList-Root"" data-bind=""attr: { 'data-pz-canremove': Attributes.[NAME].CanRemove }, foreach: (Attributes.[NAME].Data != null) ? Attributes.[NAME].Data : null, iseditorornotempty: Attributes.[NAME]"">
                            <li data-bind=""attr: { 'data-pz-originkey': EntityOriginKey, 'class': (ChildAdapters != null && ChildAdaptersCount() > 0) ? 'PZ-Details-LinkList-Item-Diagram' : '' }"">
                                <a class=""PZ-Details-LinkList-Link"" href=""javascript:void(0);"" data-bind=""click: function(data, event) { (data.ChildAdapters() != null && data.ChildAdaptersCount() > 0) ? PZ.Sy.Std.PropertyGridHelpers.toggleRelatedContextItemSubGroupVisibility($(event.delegateTarget)) : PZ.Sy.Std.PropertyGridHelpers.navigate(ko.toJS({facetName: data.FacetName, facetViewKey: data.FacetViewKey, contextKey: data.EntityOriginKey}), $(event.target)) }, disableLink: IsDisabled"">
                                    <span class=""PZ-Details-LinkList-Text PZ-Details-LinkList-Text_[NAME]"" data-bind=""text: ExtendedInfo""></span>
                                </a>
                            </li>
                        </ul>
                    </div>";
    }
}
