/*
 * Tag data source that allows a tag to be removed only when the base class does not forbid it and
 * nothing uses it. A tag counts as used when any diagram, item or user holds its id in a tag
 * attribute. OnInitialized gathers the type keys that carry those attributes, and the removal
 * check searches only those types.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class UnassignedTagDataSource : UnassignedDataSource
    {
        private const string PROFILE_TAGS_ATTRIBUTE = "ATX_PROFILE_TAGS";
        private const string TAG_FILTER_ATTRIBUTE = "ATX_FILTER_TAGS";

        /// <summary>
        /// Null until OnInitialized fills it, so the removal check depends on initialization having
        /// run.
        /// </summary>
        private List<string> _types;
        private readonly List<string> _attributeTypes =
            new List<string>
            {
                TAG_FILTER_ATTRIBUTE,
                PROFILE_TAGS_ATTRIBUTE
            };

        /// <summary>
        /// A page size of one suffices because the check only asks whether any match exists.
        /// </summary>
        private readonly Paging _paging = new Paging { PageSize = 1 };
        
        public UnassignedTagDataSource(SettingsBase settings) : base(settings)
        {
        }

        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            // Only an explicit false from the base vetoes removal. Null or true falls through to
            // the usage search.
            if (base.CanRemoveInternal(token, proxy) == false)
                return false;

            // The tag id is surrounded by asterisks and searched in the two tag attributes under
            // invariant culture with no permission requirement. An empty result means the tag is
            // unused and may be removed.
            return StorageFindEntitiesUtility.FindEntities<IDiagram, IItem, IUser>(token.Context.Storage, null, _types, _attributeTypes,
                new[] { CultureInfo.InvariantCulture }, "*" + proxy.Id + "*", true, _paging, PermissionType.None).IsEmpty();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Diagram and item types qualify through the filter-tags attribute and user types
            // through the profile-tags attribute. Union drops duplicate keys.
            _types = Context.Method.DiagramTypes
                .Where(diagramType => diagramType.Value.AttributeTypeRefs.ContainsKey(TAG_FILTER_ATTRIBUTE))
                .Select(diagramType => diagramType.Key)
                .Union(Context.Method.ItemTypes
                    .Where(itemType => itemType.Value.AttributeTypeRefs.ContainsKey(TAG_FILTER_ATTRIBUTE))
                    .Select(itemType => itemType.Key))
                .Union(Context.Method.UserTypes
                    .Where(userType => userType.Value.AttributeTypeRefs.ContainsKey(PROFILE_TAGS_ATTRIBUTE))
                    .Select(userType => userType.Key)).ToList();
        }
    }
}
