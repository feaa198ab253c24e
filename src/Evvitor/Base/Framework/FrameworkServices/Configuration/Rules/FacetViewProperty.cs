/*
 * Wraps one group item for display and editing, using getter, setter and emptiness delegates that
 * work on a proxy and context token. Whether a property is read-only is derived from the setter,
 * unless it is explicitly enforced. The Setter property honours that override by hiding the
 * delegate. Refresh and global flags are read from the item when it is an Attribute, otherwise
 * when it is a RelatedContextBase. IsEmpty first uses a custom check, then falls back to
 * inspecting the getter's value by its type.
 */
using System;
using System.Diagnostics;

using Newtonsoft.Json;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    [DebuggerDisplay("{Debug}")]
    public class FacetViewProperty : ILocalizedDisplayName
    {
        /// <summary>
        /// Passing no setter makes the property read-only unless IsReadOnly is later set.
        /// </summary>
        public FacetViewProperty(GroupItem groupItem, Func<ProxyBase, ContextToken, object> getter, Action<ProxyBase, ContextToken, object> setter = null, Func<ProxyBase, ContextToken, bool> isEmptyCheck = null, GroupDefinition group = null)
        {
            this.GroupItem = groupItem;
            this.Getter = getter;
            this._setter = setter;
            this._isEmptyCheck = isEmptyCheck;
            this.Group = group;
        }

        /// <summary>
        /// An Attribute's flag wins, and a RelatedContextBase's flag is used only when the item is
        /// not an Attribute. Any other item gives false.
        /// </summary>
        public bool ForceRefresh => (this.GroupItem as Attribute)?.ForceRefresh ?? (this.GroupItem as RelatedContextBase)?.ForceRefresh ?? false;

        public Func<ProxyBase, ContextToken, object> Getter { get; }

        public GroupDefinition Group { get; }

        public GroupItem GroupItem { get; }

        public bool IsGlobal => (this.GroupItem as Attribute)?.IsGlobal ?? (this.GroupItem as RelatedContextBase)?.IsGlobal ?? false;

        public bool IsReadOnly
        {
            get => this._isReadOnly ?? this._setter == null;
            // True is always stored. False is stored only when a setter exists, otherwise the
            // override is cleared. For example, with no setter, setting false leaves IsReadOnly
            // true and IsReadOnlyEnforced false.
            set => this._isReadOnly = value || this._setter != null ? value : new bool?();
        }

        /// <summary>
        /// True once any explicit read-only value has been stored.
        /// </summary>
        public bool IsReadOnlyEnforced => this._isReadOnly.HasValue;

        public RefreshModes RefreshMode => (this.GroupItem as Attribute)?.RefreshMode ?? RefreshModes.Default;

        /// <summary>
        /// A forced read-only property exposes no setter, even though one was supplied.
        /// </summary>
        public Action<ProxyBase, ContextToken, object> Setter => this._isReadOnly == true ? null : this._setter;

        public string TextKey => this.GroupItem.TextKey;

        public IAttributeType GetAttributeType(IContext context) => this.IsAttribute(context, out var attributeType) ? attributeType : null;

        public bool IsAttribute(IContext context, out IAttributeType attributeType)
        {
            attributeType = null;
            // Succeeds only for an Attribute item, with a non-null valid context whose method
            // knows the attribute's key.
            return this.GroupItem is Attribute attribute && context != null && context.IsValid && context.Method.AttributeTypes.TryGetValue(attribute.Key, out attributeType);
        }

        /// <summary>
        /// Looks up the relation attribute name of an IRelationAttributeContext item, not the
        /// item's own key.
        /// </summary>
        public bool IsAttributeOfRelatedContext(IContext context, out IAttributeType attributeType)
        {
            attributeType = null;
            if (context == null)
                return false;
            if (!context.IsValid)
                return false;

            var attributeName = default(string);
            if (this.GroupItem is IRelationAttributeContext attributeContext)
                attributeName = attributeContext.RelationAttribute;

            if (attributeName == null)
                return false;

            return context.Method.AttributeTypes.TryGetValue(attributeName, out attributeType);
        }

        public bool IsEmpty(ProxyBase proxy, ContextToken token)
        {
            //has the configuration a special check for empty?
            if (this._isEmptyCheck != null)
                return this._isEmptyCheck(proxy, token);

            //ask the source
            var value = this.Getter?.Invoke(proxy, token);
            if (value == null)
                return true;

            // A float part within float.Epsilon of zero and no selection part counts as empty. For
            // example, 0.0 with a null selection is empty, and 0.5 is not.
            if (value is CombinedValue combined)
                return !(Math.Abs(combined.FloatPart) > float.Epsilon) && combined.SelectionValuePart == null;

            if (value is RelatedContext context)
                return context.IsEmpty;

            if (value is LinksValue outdatedLinks)
                return outdatedLinks.Links.IsEmpty();

            // An action is empty when its provider instance cannot execute for a selection built
            // from the token and proxy id. A missing instance or result also counts as empty.
            if (value is ActionDefinition action)
            {
                return !(action.Provider.GetInstance(null)?.CanExecute(new FacetViewSelection(token
                                                                                             ,proxy.Id))?.Data ?? false);
            }

            // Any other non-null value is treated as filled.
            return false;
        }

        /// <summary>
        /// The context is only checked for validity. The related context returned is the group item
        /// itself.
        /// </summary>
        public bool IsRelatedContext(IContext context, out RelatedContextBase relatedContext)
        {
            relatedContext = null;
            if (this.GroupItem is RelatedContextBase relatedContextBase && context != null && context.IsValid)
            {
                relatedContext = relatedContextBase;
                return true;
            }
            return false;
        }

        private readonly Func<ProxyBase, ContextToken, bool> _isEmptyCheck;
        private readonly Action<ProxyBase, ContextToken, object> _setter;

        /// <summary>
        /// Null means no enforced value, so read-only follows whether a setter exists.
        /// </summary>
        private bool? _isReadOnly = null;

        private string Debug => $"{this.GetType().Name} ({this.GroupItem.Key})";
    }
}
