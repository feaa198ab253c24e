/*
 * Search arguments for entities. There are five list filters, each paired with a
 * SearchArgsFilterMode that defaults to Ignore, plus a search pattern, paging, context token,
 * version strategy, wildcard flag and permission type. The constructor snapshots every filter into
 * a read-only collection and fills defaults for pattern and paging. The modes and PrependWildcard
 * keep public setters, so a filter can be switched later, but its contents cannot be replaced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    public class EntityQuery : ISearchArgs
    {
        #region Constructors
        public EntityQuery(IEnumerable<Type> entityTypeFilter = null,
                           IEnumerable<ItemKind> itemKindFilter = null,
                           IEnumerable<string> typeStringFilter = null,
                           IEnumerable<string> attributeTypeStringFilter = null,
                           IEnumerable<CultureInfo> cultureFilter = null,
                           string searchPattern = null,
                           Paging paging = null,
                           IContextToken contextToken = null,
                           LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole,
                           SearchArgsFilterMode entityTypeFilterMode = SearchArgsFilterMode.Ignore,
                           SearchArgsFilterMode itemKindFilterMode = SearchArgsFilterMode.Ignore,
                           SearchArgsFilterMode typeStringFilterMode = SearchArgsFilterMode.Ignore,
                           SearchArgsFilterMode attributeTypeStringFilterMode = SearchArgsFilterMode.Ignore,
                           SearchArgsFilterMode cultureFilterMode = SearchArgsFilterMode.Ignore,
                           SearchArgsFilterMode searchPatternMode = SearchArgsFilterMode.Ignore,
                           bool? prependWildcard = null,
                           PermissionType permissionType = PermissionType.OpenElement)
        {
            // Set once here through a private setter instead of being computed on each read.
            CommandType = typeof(ISearchArgs);
            // Each filter passes through CheckNull and is copied into a new list wrapped in a
            // ReadOnlyCollection, so the query keeps a snapshot and callers cannot cast it back
            // and modify it.
            EntityTypeFilter = new ReadOnlyCollection<Type>((entityTypeFilter.CheckNull()).ToList());
            EntityTypeFilterMode = entityTypeFilterMode;

            ItemKindFilter = new ReadOnlyCollection<ItemKind>((itemKindFilter.CheckNull()).ToList());
            ItemKindFilterMode = itemKindFilterMode;

            TypeStringFilter = new ReadOnlyCollection<string>((typeStringFilter.CheckNull()).ToList());
            TypeStringFilterMode = typeStringFilterMode;

            AttributeTypeStringFilter = new ReadOnlyCollection<string>((attributeTypeStringFilter.CheckNull()).ToList());
            AttributeTypeStringFilterMode = attributeTypeStringFilterMode;

            CultureFilter = new ReadOnlyCollection<CultureInfo>((cultureFilter.CheckNull()).ToList());
            CultureFilterMode = cultureFilterMode;

            // A null pattern becomes an empty string, so SearchPattern is never null.
            SearchPattern = searchPattern ?? string.Empty;
            SearchPatternMode = searchPatternMode;

            // The length check runs only when the pattern is used: with mode Ignore even a
            // 5000-character pattern is accepted, otherwise 4000 characters pass and 4001 throw
            // InvalidOperationException.
            if (SearchPatternMode != SearchArgsFilterMode.Ignore)
            {
                if (SearchPattern?.Length > 4000)
                {
                    throw new InvalidOperationException("SearchPattern with more than 3000 characters are not supported");
                }
            }

            // Null paging is replaced by a default Paging, so Paging is never null here, unlike in
            // EntityViewQuery.
            Paging = paging ?? new Paging();

            ContextToken = contextToken;
            LastVersionStrategy = lastVersionStrategy;

            // Only an explicit value is applied; otherwise PrependWildcard stays false and can
            // still be set later.
            if (prependWildcard != null)
                PrependWildcard = prependWildcard.Value;

            PermissionType = permissionType;
        }

        #endregion Constructors

        #region Properties
        public IEnumerable<string> AttributeTypeStringFilter { get; private set; }

        /// <summary>
        /// Modes keep public setters, so a filter can be switched on or off after construction.
        /// </summary>
        public SearchArgsFilterMode AttributeTypeStringFilterMode { get; set; }

        public Type CommandType { get; private set; }

        public IContextToken ContextToken { get; private set; }

        public IEnumerable<CultureInfo> CultureFilter { get; private set; }
        public SearchArgsFilterMode CultureFilterMode { get; set; }

        public IEnumerable<Type> EntityTypeFilter { get; private set; }
        public SearchArgsFilterMode EntityTypeFilterMode { get; set; }

        public IEnumerable<ItemKind> ItemKindFilter { get; private set; }
        public SearchArgsFilterMode ItemKindFilterMode { get; set; }

        public LastVersionStrategy LastVersionStrategy { get; private set; }
        public Paging Paging { get; private set; }
        public PermissionType PermissionType { get; }

        public bool PrependWildcard { get; set; }
        public string SearchPattern { get; private set; }
        public SearchArgsFilterMode SearchPatternMode { get; set; }

        /// <summary>
        /// Output slot, settable after construction.
        /// </summary>
        public IEnumerable<IEntity> SearchResult { get; set; }

        public IEnumerable<Type> SupportedCommandTypes { get; set; }
        public IEnumerable<string> TypeStringFilter { get; private set; }
        public SearchArgsFilterMode TypeStringFilterMode { get; set; }
        #endregion Properties
    }
}
