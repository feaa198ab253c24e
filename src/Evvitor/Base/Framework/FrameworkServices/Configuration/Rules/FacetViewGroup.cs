/*
 * Describes one group of a facet view: it pairs the group's definition with an optional reference
 * to it, plus the properties shown in the group. For filters, role filters, collapse state and
 * text key, the reference's settings win over the definition's or are combined with them. At
 * construction, the group's items are also sorted into read-only editors and always-editable
 * editors, so later reads do not scan the group again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    [DebuggerDisplay("{Debug}")]
    public class FacetViewGroup : ILocalizedDisplayName, IRoleFilters, IFilters
    {
        public FacetViewGroup(IEnumerable<FacetViewProperty> properties, GroupDefinition group, GroupRef groupRef = null)
        {
            this._properties = new List<FacetViewProperty>(properties);

            this.Group = group;
            this.GroupRef = groupRef;
            // Union keeps the reference's filters first, then adds the definition's, dropping
            // duplicates.
            this.Filters = Evvitor.LinqUtility.CheckNull(this.GroupRef?.Filters).Union(Evvitor.LinqUtility.CheckNull(Group?.Filters));

            // The group is required here because its items are read directly. && binds tighter
            // than ||, so an item qualifies as a read-only relation or as a disabled editor.
            this.ReadOnlyItems = Group.OrderedItems.Where(i =>
                  i is RelatedContextBase context && context.ReadOnly || // This enforces disabled editors (only works for relations
                  i is IEditorCanBeDisabled readOnlyItem && readOnlyItem.IsEditorDisabled).ToList(); // This enforces a disabled editor from the configuration

            // Reads the unordered Items dictionary rather than OrderedItems, so the order here
            // follows the dictionary.
            this.EditableItems = Group.Items.Values.OfType<IEditorCanBeAlwaysEditable>().Where(i => i.IsAlwaysEditable).ToList();
        }

        /// <summary>
        /// The group is collapsed if either the reference or the definition says so.
        /// </summary>
        public bool Collapsed => this.GroupRef?.Collapsed == true || this.Group?.Collapsed == true;

        public IEnumerable<IEditorCanBeAlwaysEditable> EditableItems { get; }

        public IEnumerable<Filter> Filters { get; }

        public GroupDefinition Group { get; }

        public GroupRef GroupRef { get; }

        public IEnumerable<FacetViewProperty> Properties => this._properties;

        public IEnumerable<GroupItem> ReadOnlyItems { get; }

        public IEnumerable<RoleFilter> RoleFilters
        {
            get
            {
                var filters = this.GroupRef?.RoleFilters;
                // An empty list on the reference does not override, e.g. 0 reference filters and 2
                // definition filters yields the 2.
                if (filters?.Count > 0)
                    return filters;

                filters = this.Group?.RoleFilters;
                return filters ?? Enumerable.Empty<RoleFilter>();
            }
        }

        /// <summary>
        /// A configured text key on the reference replaces the definition's key.
        /// </summary>
        public string TextKey => this.GroupRef?.ConfiguredTextKey 
                ?? this.Group?.TextKey;


        /// <summary>
        /// Shown by DebuggerDisplay, falling back from group key to reference key.
        /// </summary>
        private string Debug => $"{this.GetType().Name} ({this.Group?.Key ?? this.GroupRef?.Key ?? "unkown key"})";
        private readonly List<FacetViewProperty> _properties;

        /// <summary>
        /// Identifies this instance and is excluded from XML serialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Guid InstanceId { get; } = Guid.NewGuid();
    }
}
