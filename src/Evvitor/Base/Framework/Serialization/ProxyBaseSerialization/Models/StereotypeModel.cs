/*
 * Moves a stereotype entity to and from a flat model: localized names, an external id, API type
 * name, a not-selectable flag and a read-only flag. TryCreateOrUpdateStereotype loads the entity
 * named by Id or creates one from Type, then applies the model through UpdateStereotype inside a
 * transaction that commits only when no error text was collected. FromProxy reads the read-only
 * flag from the same attribute UpdateStereotype writes it to, so a model read back reports the
 * flag that was stored.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Text;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models
{
    public class StereotypeModel
    {
        /// <summary>
        /// Names are keyed by culture LCID, for example 1033 for en-US, and each key is turned back
        /// into a CultureInfo on write.
        /// </summary>
        public Dictionary<int, string> Names { get; set; } = new Dictionary<int, string>();
        public string ExternalId { get; set; }
        public string Id { get; set; }
        public bool IsNotSelectable { get; set; }
        /// <summary>
        /// FromProxy always sets true or false; on write, null is treated like false.
        /// </summary>
        public bool? SetReadOnly { get; set; }
        public string Type { get; set; }
        // Method
        public static StereotypeModel FromProxy(IContext context, ProxyBase proxy)
        {
            var model = new StereotypeModel()
            {
                Id = proxy.Id,
                ExternalId = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "AT_ID"),
                Type = proxy.PrimaryEntityType.GetApiName(context.Storage),
                IsNotSelectable = StorageUtility.GetAttributeValue<bool>(proxy.PrimaryEntity, "application/x-attribute.is-not-selectable-by-ui"),
                SetReadOnly = proxy.GetAttributeValue("application/x-attribute.connection-master-entity",System.Globalization.CultureInfo.InvariantCulture) != null
            };
            // Only non-blank names are kept, and TryAdd keeps the first name when two data
            // cultures share an LCID.
            foreach (var culture in context.DataCultures)
            {
                var name = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "AT_NAME", culture);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    model.Names.TryAdd(culture.LCID,name);
                }
            }

            return model;
        }

        // Method
        public static bool TryCreateOrUpdateStereotype(ContextToken token, StereotypeModel stereotypeModel, out ProxyBase result, out string error)
        {
            // Out values are assigned before the argument checks, so they are set even when an
            // ArgumentNullException is thrown.
            result = null;
            error = string.Empty;

            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            if (stereotypeModel == null)
            {
                throw new ArgumentNullException(nameof(stereotypeModel));
            }

            var sb = new StringBuilder();

            var stereotypeId = stereotypeModel.Id;
            using (var tx = new TransactionScope(token.Context.Storage))
            {
                ProxyBase proxy;
                // A non-blank Id that loads an entity updates that entity; a blank or unknown Id
                // creates a new stereotype from Type.
                if (!string.IsNullOrWhiteSpace(stereotypeId) && StorageUtility.TryLoadByOriginKey<IEntity>(token.Context.Storage, stereotypeId, out var entity))
                {
                    proxy = ProxyBase.Get(token.Context, entity);
                }
                else
                {
                    proxy = CreateStereotype(token, stereotypeModel?.Type, sb);
                }

                if (proxy == null)
                {
                    // Appends to any message CreateStereotype already wrote, for example "Type X
                    // not found!; No new proxy can be created; ".
                    sb.Append("No new proxy can be created; ");
                    error = sb.ToString();
                    return false;
                }

                result = UpdateStereotype(token, proxy, stereotypeModel);

                error = sb.ToString();
                // Commit happens only when no error text was collected; otherwise the scope is
                // left without committing.
                if (string.IsNullOrWhiteSpace(error))
                {
                    tx.Commit();
                }

                return string.IsNullOrWhiteSpace(error);
            }
        }

        // Method
        private static ProxyBase CreateStereotype(ContextToken token, string type, StringBuilder errors)
        {
            // An element type API name is tried first, then an entity type of the method; a type
            // that matches neither is passed on unchanged.
            if (!string.IsNullOrWhiteSpace(type))
            {
                // translate from external type to valid type
                if (token.Context.RuleSet.ElementTypesByApiName.TryGetValue(type, out var elementType))
                {
                    type = elementType.Name;
                }
                else if (token.Context.Method.TryFindEntityType(type, out var entityType))
                {
                    type = entityType.Key;
                }
            }

            if (string.IsNullOrWhiteSpace(type))
            {
                errors.Append($"Type {type} not found!; ");
                return null;
            }

            // create a new proxy to model
            var proxy = token.FacetView.DataSource.Insert(token, null, type, type);
            // Insert gets the resolved type for two of its arguments; a null result is recorded as
            // an error.
            if (proxy == null)
            {
                errors.Append($"No new proxy can be created with type {type}.; ");
                return null;
            }

            return proxy;
        }

        // Method
        private static ProxyBase UpdateStereotype(ContextToken token, ProxyBase proxy, StereotypeModel stereotypeModel)
        {
            if (stereotypeModel.IsNotSelectable)
            {
                StorageUtility.SetAttributeValue(proxy.PrimaryEntity, "application/x-attribute.is-not-selectable-by-ui", true);
            }
            else
            {
                // The cast selects the SetAttributeValue overload taking a culture function, which
                // receives the null argument instead of a false value.
                StorageUtility.SetAttributeValue(proxy.PrimaryEntity, "application/x-attribute.is-not-selectable-by-ui", (Func<System.Globalization.CultureInfo, object>)null);
            }

            // Set Names
            foreach (var name in stereotypeModel.Names)
            {
                // new CultureInfo throws CultureNotFoundException for an unknown LCID, and stored
                // names whose culture is missing from Names are left as they are.
                StorageUtility.SetAttributeValue(proxy.PrimaryEntity, "AT_NAME", new System.Globalization.CultureInfo(name.Key), name.Value);
            }

            // store ext id as AT_ID
            StorageUtility.SetAttributeValue(proxy.PrimaryEntity, "AT_ID", stereotypeModel.ExternalId);

            // A read-only model stores the current user's origin key as connection master and
            // locks both collection and element contexts; false or null clears the key and unlocks
            // both.
            proxy.SetAttributeValue("application/x-attribute.connection-master-entity", System.Globalization.CultureInfo.InvariantCulture, stereotypeModel.SetReadOnly == true ? token.User.OriginKey : null);
            proxy.ReadOnlyCollectionContext = stereotypeModel.SetReadOnly == true ? ReadOnlyCollectionContext.All : ReadOnlyCollectionContext.None;
            proxy.ReadOnlyContext = stereotypeModel.SetReadOnly == true ? ReadOnlyContext.All : ReadOnlyContext.None;
            return proxy;
        }
    }
}
