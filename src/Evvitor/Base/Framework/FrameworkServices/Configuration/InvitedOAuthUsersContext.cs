using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    using Configuration;
    using BusinessObjects;
    using Evvitor.Base.Framework.Services.ContextService;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net.Mail;
    using System.Xml.Serialization;

    /// <summary>
    /// Represents the existing OAuth users waiting for confirmation context.
    /// </summary>
    public class InvitedOAuthUsersContext : RelatedContextBase
    {
        /// <summary>
        /// Represents the add new restriction.
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(false)]
        public bool AddNewDisabled { get; set; }

        /// <summary>
        /// Gets if the context allows creating new instances when they are not already available.
        /// </summary>
        /// <value>
        /// <c>true</c> if the context allows creating new instances; otherwise, <c>false</c>.
        /// </value>
        [XmlIgnore]
        public override bool CanAddNew { get => !AddNewDisabled; }

        /// <summary>
        /// Retrives the relation icon for the given item.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The related proxy.</param>
        /// <returns>The icon.</returns>
        public override string GetRelatedIcon(ContextToken token, ProxyBase proxy)
        {
            const string icon = "fa fa-user";
            return icon;
        }

        /// <summary>
        /// Checks if the context is empty.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <returns>True if it is empty, otherwise false.</returns>
        public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
        {
            // Enumerates every invitation in storage, so this costs a full invitation query.
            return Get(token, contextProxy).IsEmpty();
        }

        /// <summary>
        /// Does the actual job of getting entities, meant to be overridden.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <returns>The entities.</returns>
        protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
        {
            // Invitations are read from the whole storage, not from the context item, so every
            // source item shows the same list.
            var invitations = GetInvitations(token);
            var hash = new HashSet<ProxyBase>();

            foreach (var invitation in invitations )
            {
                hash.Add(GetProxy(token, invitation));
            }

            return hash.ExcludeNullValues();
        }

        /// <summary>
        /// Does the actual job of checking if the context is read only.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <returns><c>true</c> if read only, <c>false</c> otherwise.</returns>
        protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
        {
            // A null token or proxy counts as writable here, unlike a read-only data source.
            if (token == null)
            {
                return false;
            }

            if (contextProxy == null)
            {
                return false;
            }

            return token.FacetView.DataSource.IsReadOnly(token, contextProxy);
        }

        /// <summary>
        /// Does the actual job of adding a relation, meant to be overridden.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <param name="relatedProxy">The related proxy.</param>
        /// <returns>The <see cref="OperationResult" />.</returns>
        protected override OperationResult OnAdd(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            if (contextProxy == null || relatedProxy == null)
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var relatedItem = relatedProxy.GetMappedItem();
            
            if (AreSemanticallyEquivalent(token, contextProxy, relatedProxy))
            {
                return new OperationResult(OperationResultType.Warning, Resources.OpResult_OperationNotSupported);
            }

            // Check if the user has read filters prohibiting him from accessing the related proxy.
            if (!CheckFilterAccessMode(relatedItem?.Type, FilterAccessMode.Write, token.User))
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            if (relatedItem == null)
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            // The maximum-reached warning covers every CanAdd refusal, whatever the reason.
            if (!CanAdd(token, contextProxy))
            {
                return new OperationResult(OperationResultType.Warning, Resources.OpResult_RelatedEntityMaximumReached);
            }

            var sourceEntity = contextProxy.RelationEntity;
            var method = token.Context.Method;
            IItem interItem = null;

            var sourceItem = sourceEntity.GetItemOfEntity();

            if (sourceItem == null)
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            // The invitation's AT_NAME is copied into ATX_PROFILE_EMAIL once the checks have passed.
            relatedItem.SetAttributeValue("ATX_PROFILE_EMAIL", relatedItem.GetAttributeValue("AT_NAME", CultureInfo.CurrentCulture));

            // The filter dictionary is used only as a name set for which connection item types
            // Connect may use.
            var relationFilters = GetAllRelationFilters(sourceItem, method);

            // The false argument and the out items are passed to Connect; only the success flag is
            // used.
            var success = sourceItem.Connect(
                relatedItem,
                out IItem first,
                out IItem second,
                out interItem,
                out IItemType adjustedItemType,
                t => relationFilters.ContainsKey(t.Name),
                Direction,
                false);

            if (success)
            {
                return new OperationResult(OperationResultType.Success, Resources.OperationSuccessful);
            }

            return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
        }

        /// <summary>
        /// Creates a new instance, creates a relation.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The source proxy.</param>
        /// <param name="trimmedTitle">The trimmed title of the related instance.</param>
        /// <param name="relationName">The relation name to use.</param>
        /// <param name="relatedProxy">The added relation.</param>
        /// <returns>
        /// The <see cref="OperationResult"/>.
        /// </returns>
        protected override OperationResult OnAddNew(ContextToken token, ProxyBase proxy, string trimmedTitle, string relationName, out ProxyBase relatedProxy)
        {
            relatedProxy = null;
            try
            {
                // A missing storage context or metadata gives a limit of 0, which means no limit.
                int usersLimit = (token.Context as IStorageContext)?.StorageMetaData?.UsersLimit ?? 0;
                var users = StorageFindEntitiesUtility.UseFindArgs(token.Context.Storage)
                    .AppendEntityType<IUser>()
                    .WithTypeStrings("UTX_OAUTH_USER")
                    .Execute()
                    .OfType<IUser>();
                var invitations = GetInvitations(token);

                // Open invitations and all OAuth users, including inactive ones, count toward the
                // seat limit; with a limit of 5, 2 invitations and 3 users already block a new
                // invitation.
                if ( usersLimit > 0 && usersLimit <= invitations.Count() + users.Count() )
                {
                    return new OperationResult(OperationResultType.Error, Resources.LimitUsersHaveBeenReached);
                }

                // Addresses are compared with plain string equality, so a different letter case
                // counts as a new address.
                if (invitations.Any(x => x.GetAttributeValue<string>("ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture) == trimmedTitle))
                {
                    return new OperationResult(OperationResultType.Error, Resources.ExistingInvitation);
                }

                // An inactive user with the same address does not block a new invitation.
                if (users.Any(x => !x.GetAttributeValue<bool>("ATX_ROLE_INACTIVE", CultureInfo.InvariantCulture) && 
                                   x.GetAttributeValue<string>("ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture) == trimmedTitle))
                {
                    return new OperationResult(OperationResultType.Error, Resources.ExistingUser);
                }

                // MailAddress throws on a malformed address, which the catch turns into
                // InvalidEmailFormat.
                var mail = new MailAddress(trimmedTitle);

                // Parsing can accept input such as a display name with an address; requiring the
                // parsed address to equal the input keeps only a bare address.
                if (mail.Address == trimmedTitle)
                {
                    return base.OnAddNew(token, proxy, trimmedTitle, relationName, out relatedProxy);
                }

                return new OperationResult(OperationResultType.Error, Resources.InvalidEmailFormat);
            }
            catch (Exception)
            {
                return new OperationResult(OperationResultType.Error, Resources.InvalidEmailFormat);
            }
        }

        /// <summary>
        /// Removes the relation between the context item and the related proxy.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <param name="relatedProxy">The related proxy, whose relation to the source we want to remove.</param>
        /// <returns>The <see cref="OperationResult"/>.</returns>
        protected override OperationResult OnRemove(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            if (contextProxy == null || relatedProxy == null)
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var invitation = relatedProxy.PrimaryEntity.GetItemOfEntity();
            if (invitation == null)
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var relationItem = contextProxy.RelationEntity.GetItemOfEntity();
            if (relationItem == null)
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            // Deletes the invitation and all its connections, so a removed invitation cannot be
            // brought back.
            invitation.DeleteWithConnections();

            return new OperationResult(OperationResultType.Success, Resources.OpResult_RemoveSucceeded);
        }

        /// <summary>
        /// Gets all defined relation filters. Or if no filters are defined, returns valid default ones. Useful for defining relations in source item.
        /// </summary>
        /// <param name="item">The source item.</param>
        /// <param name="method">The method.</param>
        /// <returns>Dictionary of relation names to their respective relation item types.</returns>
        private Dictionary<string, IItemType> GetAllRelationFilters(IItem item, IMethod method)
        {
            // With no configured filters, every item type with a connection whose source or target
            // is the item's type is allowed.
            var relationFilters = RelationFilters.Count == 0
                    ? method.ItemTypes.Values
                        .Where(i => i.OrderedConnections.Count > 0 && i.OrderedConnections.Any(c => c.SourceKey == item.Type || c.TargetKey == item.Type))
                        .ToDictionary(i => i.Name, i => i)
                    : RelationFilters.ToDictionary(f => f.Key, f =>
                    {
                        // An unknown configured filter name maps to null but stays a key, so it
                        // still passes the name check in Connect.
                        if (!method.ItemTypes.ContainsKey(f.Key))
                        {
                            return null;
                        }

                        return method.ItemTypes[f.Key];
                    });

            return relationFilters;
        }

        /// <summary>
        /// Gets the invitations.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <returns>All the invitations in an enumerable.</returns>
        private IEnumerable<IItem> GetInvitations(ContextToken token)
        {
            // The query is lazy; each enumeration, such as the Count and Any calls in OnAddNew,
            // runs it again.
            return StorageFindEntitiesUtility.UseFindArgs(token.Context.Storage)
                .AppendEntityType<IItem>()
                .WithTypeStrings("OTX_USER_INVITATION")
                .WithCulture(CultureInfo.InvariantCulture)
                .Execute()
                .OfType<IItem>();
        }
    }
}
