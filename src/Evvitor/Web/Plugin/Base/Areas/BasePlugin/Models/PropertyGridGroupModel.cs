/*
 * Wraps a FacetViewGroup together with token, proxy, storage and entity type so property grid
 * views can render the group's items. The constructor takes its context from the token or the
 * application's storage context and rejects an invalid one. CreateViewDictionary stores each
 * item's PropertyGridItemModel under "MainModel", and FromViewDictionary reads it back, so both
 * must use the same key. Helper methods look up attribute type refs on the proxy's primary entity
 * type and answer default-value and nullability questions.
 */
using System;
using System.Linq;
using System.Web.Mvc;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    //Since there is no actual group defined in the metadata, this class was introduced that wraps the definition
    public class PropertyGridGroupModel
    {
        public PropertyGridGroupModel(ContextToken token, FacetViewGroup group, ProxyBase proxy)
        {
            // With a null token the application's storage context is used, but Token stays null,
            // so members that read Token need a non-null token.
            var ctx = token?.Context ?? WebApplication.Current.StorageContext;
            if (!ctx.IsValid)
                throw new ApplicationException("The current storage context is not valid!");

            Storage = ctx.Storage;
            FacetViewGroup = group;
            Token = token;
            Proxy = proxy;
            // proxy is dereferenced here, so it must not be null.
            EntityType = proxy.PrimaryEntityType;
        }

        public Role ApplicationRole => Token.Role;

        public IEntityType EntityType { get; }

        //Contains the actual group  -> proxy model can be used to determine the type of group
        public FacetViewGroup FacetViewGroup { get; }

        public GroupDefinition Group => FacetViewGroup.Group;

        /// <summary>
        /// The editor is disabled when any of these hold. Neither the token role nor the current
        /// web role is Architect, since &amp;&amp; binds before ||. The data source maps to editor
        /// mode. The view is not a Document view. A role filter targets Architect. Or the group is
        /// missing or not valid for the roles, with the read-only flag true if any group role
        /// filter is read-only.
        /// </summary>
        public bool IsEditorDisabled =>
            ApplicationRole != Role.Architect && WebApplication.CurrentRole != Role.Architect ||
            Token.FacetView.DataSource.MapToEditorMode ||
            !Token.FacetView.Type.In(FacetViewType.Document) ||
            Token.FacetView.RoleFilters.Any(x => x.Role == Role.Architect) ||
            !(Group?.IsValidByRoles(Group?.RoleFilters?.Any(rf => rf.IsReadOnly) ?? false, false) ?? false);

        public ProxyBase Proxy { get; private set; }
        public IStorage Storage { get; private set; }

        //The currently processed token that does not depend on the metatype, etc. but is only the wrapper configuration
        public ContextToken Token { get; private set; }

        #region Static Methods

        public static PropertyGridItemModel FromViewDictionary(ViewDataDictionary dictionary)
        {
            if (dictionary == null)
            {
                throw new ParameterException("dictionary", "FromViewDictionary");
            }

            // A missing key, or a value of another type, yields null instead of throwing.
            return
                dictionary.ContainsKey("MainModel") ? dictionary["MainModel"] as PropertyGridItemModel : null;
        }

        #endregion Static Methods
        #region Methods

        public ViewDataDictionary CreateViewDictionary(GroupItem item, IHierarchicalGroupItem parent = null)
        {
            var dictionary = new ViewDataDictionary();
            // The "MainModel" key must match the one FromViewDictionary reads.
            dictionary.Add("MainModel", new PropertyGridItemModel(item, this, parent, Proxy));
            return dictionary;
        }

        /// <summary>
        /// True only for a DefaultValueGenerator whose Value is not blank; any other generator
        /// counts as having no default.
        /// </summary>
        public bool HasDefaultValue(AttributeTypeRef attributeTypeRef)
        {
            return attributeTypeRef != null
                && attributeTypeRef.ValueGenerator != null
                && attributeTypeRef.ValueGenerator is DefaultValueGenerator
            && !string.IsNullOrWhiteSpace(((DefaultValueGenerator)attributeTypeRef.ValueGenerator).Value);
        }

        public bool IsNullable(AttributeTypeRef attributeTypeRef)
        {
            var filterDefinition
                = attributeTypeRef?.SelectionFilterDefinition;

            // Nullable unless a selection filter's instance reports IsNullable as false. No
            // filter, or a null instance, counts as nullable.
            return filterDefinition == null
                || filterDefinition.GetInstance(Token.Context)?.IsNullable != false;
        }

        public AttributeTypeRef TryGetAttributeTypeRef(IAttributeType attributeType)
        {
            return attributeType == null ? null : TryGetAttributeTypeRef(attributeType.Name);
        }

        public AttributeTypeRef TryGetAttributeTypeRef(string attributeTypeName)
        {
            // A null entity type or a blank name gives null, and so does a name that is not found.
            if (EntityType == null || string.IsNullOrWhiteSpace(attributeTypeName))
            {
                return null;
            }

            AttributeTypeRef attributeTypeRef;
            return EntityType.AttributeTypeRefs.TryGetValue(attributeTypeName, out attributeTypeRef)
                ? attributeTypeRef : null;
        }
        #endregion Methods

        #region Helper Classes

        /*
        Include additional data that would not normally be found in the group

        In most cases, the additional data will be the group or the actual attribute that will be accessed later on eventually
        */
        public class PropertyGridItemModel
        {
            public PropertyGridItemModel(GroupItem item, PropertyGridGroupModel mainModel, IHierarchicalGroupItem parent, ProxyBase proxy)
            {
                Item = item;
                MainModel = mainModel;
                // Without an explicit parent, items hang directly under the main model's group.
                Parent = parent ?? mainModel.Group;
                Proxy = proxy;
            }

            /// <summary>
            /// Item-level disabling adds to the group-level rule. An item that is an Attribute or
            /// ApplicationAttribute and reports itself disabled is disabled even when the group is
            /// editable.
            /// </summary>
            public bool IsEditorDisabled =>
                MainModel.IsEditorDisabled
                || (CommonUtility.TryCast<Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute>(Item)?.IsEditorDisabled ?? false)
                || (CommonUtility.TryCast<ApplicationAttribute>(Item)?.IsEditorDisabled ?? false);

            public GroupItem Item { get; private set; }

            public PropertyGridGroupModel MainModel { get; private set; }

            public IHierarchicalGroupItem Parent { get; private set; }

            public ProxyBase Proxy { get; private set; }

        }
        #endregion Helper Classes
    }
}
