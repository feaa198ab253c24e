/*
 * Blocks removal of a tag while attributes still reference it. After the base check, it asks
 * storage for a reference count over the filter-tag and profile-tag attribute types and refuses
 * removal when the count is above zero.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class TagDataSource : GridDataSource
    {
        /// <summary>
        /// Filled from the two constants below; because they are const, declaring them after this
        /// field does not affect the values.
        /// </summary>
        private readonly List<string> _attributeTypes = new List<string> { TAG_FILTER_ATTRIBUTE, PROFILE_TAGS_ATTRIBUTE };
        private const string PROFILE_TAGS_ATTRIBUTE = "ATX_PROFILE_TAGS";
        private const string TAG_FILTER_ATTRIBUTE = "ATX_FILTER_TAGS";

        public TagDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            // Only an explicit false from the base blocks; a null result goes on to the reference
            // check.
            if (base.CanRemoveInternal(token, proxy) == false)
            {
                return false;
            }

            var supportsCommand = StorageFindEntitiesUtility.SupportsCommand<IGetReferenceCountArgs>(token.Context.Storage);
            // Storage that lacks the reference count command cannot report references, so removal
            // is allowed.
            if (!supportsCommand)
            {
                return true;
            }

            var cmd = new GetReferenceCount
            {
                ReferenceStorableTypes = StorageUtility.YieldThis(typeof(IAttribute)),
                ReferenceTypes = _attributeTypes,
                ReferencedEntity = proxy.PrimaryEntity
            };

            var operationSucceded = token.Context.Storage.Execute(cmd);

            // A failed command is treated like zero references; for example, success with Count 3
            // refuses removal, while a failed command allows it whatever the count.
            if (operationSucceded && cmd.Count > 0)
            {
                return false;
            }

            return true;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
        }
    }
}
