/*
 * Arguments for an ordered, optionally paged entity view. It takes order-by attributes, filters by
 * type, type string and item kind, an attribute filter, culture, context token, version strategy,
 * permission type and hierarchy. Every input is read-only after construction; only SearchResult
 * and SupportedCommandTypes can be set afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    public class EntityViewQuery : IViewArgs
    {
        #region Private Fields

        /// <summary>
        /// Backing fields for two filters that are exposed read-only like the other inputs.
        /// </summary>
        private readonly IEnumerable<ItemKind> _itemKindFilter;
        private readonly IEnumerable<string> _typeStringFilter;

        #endregion Private Fields

        #region Public Constructors

        public EntityViewQuery(
            IEnumerable<OrderByAttribute> orderByTypes,
            Paging paging = null,
            IEnumerable<Type> entityTypeFilter = null,
            IEnumerable<string> typeStringFilter = null,
            ViewFilter attributeFilter = null,
            CultureInfo culture = null,
            IEnumerable<ItemKind> itemKindFilter = null,
            IContextToken contextToken = null,
            LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole,
            PermissionType permissionType = PermissionType.OpenElement,
            Hierarchy hierarchy = null)
        {
            // orderByTypes has no default but may still be null; it and the other sequences pass
            // through CheckNull and are not copied into lists, unlike in EntityQuery.
            OrderByTypes = orderByTypes.CheckNull();
            // Stored as given, so Paging may be null.
            Paging = paging;
            EntityTypeFilter = entityTypeFilter.CheckNull();
            _typeStringFilter = typeStringFilter.CheckNull();
            _itemKindFilter = itemKindFilter.CheckNull();
            // The attribute filter, culture and hierarchy are stored as given and may be null.
            AttributeFilter = attributeFilter;
            Culture = culture;
            ContextToken = contextToken;
            LastVersionStrategy = lastVersionStrategy;
            PermissionType = permissionType;
            Hierarchy = hierarchy;
        }

        #endregion Public Constructors

        #region Public Properties

        public ViewFilter AttributeFilter { get; }

        public Type CommandType { get { return typeof(IViewArgs); } }

        public IContextToken ContextToken { get; }

        public CultureInfo Culture { get; }

        public IEnumerable<Type> EntityTypeFilter { get; }

        public Hierarchy Hierarchy { get; }

        public IEnumerable<ItemKind> ItemKindFilter { get { return _itemKindFilter; } }

        public LastVersionStrategy LastVersionStrategy { get; }

        public IEnumerable<OrderByAttribute> OrderByTypes { get; }

        public Paging Paging { get; }
        public PermissionType PermissionType { get; }

        public IEnumerable<IEntity> SearchResult { get; set; }

        public IEnumerable<Type> SupportedCommandTypes { get; set; }

        public IEnumerable<string> TypeStringFilter { get { return _typeStringFilter; } }

        #endregion Public Properties
    }
}
