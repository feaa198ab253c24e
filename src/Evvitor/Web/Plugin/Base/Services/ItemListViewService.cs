/*
 * Turns a fixed Knockout markup template into view HTML for one attribute by putting the attribute
 * name into it. Derived services change only the key, the display name and the template, and keep
 * the compile step shown here.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Web.Plugin.Base.Services
{
    /// <summary>
    /// Base for the list-style view services. Subclasses override Key, ServiceName and Pattern,
    /// while Compile and IsValid stay shared.
    /// </summary>
    public class ItemListViewService : ICustomViewService
    {
        public virtual string Key => "ItemListViewService";
        public virtual int Sequence => 100;
        public virtual string ServiceName => "Item List View Service";

        /// <summary>
        /// Each [NAME] token marks where the attribute name goes. The list iterates
        /// Attributes.[NAME].Data and binds to null when Data is null.
        /// </summary>
        protected virtual string Pattern => @"<div class=""PZ-Details-RelatedContext-Container"">
                        <ul class=""PZ-Details-LinkList PZ-Details-LinkList-Root"" data-bind=""attr: { 'data-pz-canremove': Attributes.[NAME].CanRemove }, foreach: (Attributes.[NAME].Data != null) ? Attributes.[NAME].Data : null, iseditorornotempty: Attributes.[NAME]"">
                            <li data-bind=""attr: { 'data-pz-originkey': EntityOriginKey, 'class': (ChildAdapters != null && ChildAdaptersCount() > 0) ? 'PZ-Details-LinkList-Item-Diagram' : '' }"">
                                <a class=""PZ-Details-LinkList-Link"" href=""javascript:void(0);"" data-bind=""click: function(data, event) { (data.ChildAdapters() != null && data.ChildAdaptersCount() > 0) ? PZ.Sy.Std.PropertyGridHelpers.toggleRelatedContextItemSubGroupVisibility($(event.delegateTarget)) : PZ.Sy.Std.PropertyGridHelpers.navigate(ko.toJS({facetName: data.FacetName, facetViewKey: data.FacetViewKey, contextKey: data.EntityOriginKey}), $(event.target)) }, disableLink: IsDisabled"">
                                    <span class=""PZ-Details-LinkList-Text PZ-Details-LinkList-Text_[NAME]"" data-bind=""text: ExtendedInfo""></span>
                                </a>
                            </li>
                        </ul>
                    </div>";

        /// <summary>
        /// The settings reach only IsValid. The result is the pattern string with the name
        /// inserted.
        /// </summary>
        public object Compile(string name, IEnumerable<KeyValueSetting> settings, IEventLog log)
        {
            if (!IsValid(settings))
            {
                return null;
            }

            // Replaces every occurrence, so the name "Children" turns each "Attributes.[NAME]"
            // into "Attributes.Children".
            return Pattern.Replace("[NAME]", name);
        }

        /// <summary>
        /// Accepts any settings, including null or empty ones.
        /// </summary>
        public bool IsValid(IEnumerable<KeyValueSetting> settings)
        {
            return true;
        }
    }
}
