using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.Storage
{
    /// <summary>
    /// The criteria shared by view and find queries. Filters that are null or empty restrict
    /// nothing.
    /// </summary>
    public interface IViewFindArgsBase : IQueryArgs
    {
        ViewFilter AttributeFilter { get; }

        IContextToken ContextToken { get; }

        CultureInfo Culture { get; }

        IEnumerable<Type> EntityTypeFilter { get; }

        /// <summary>
        /// Limits the search to a hierarchy; null searches without one.
        /// </summary>
        Hierarchy Hierarchy { get; }

        IEnumerable<ItemKind> ItemKindFilter { get; }

        LastVersionStrategy LastVersionStrategy { get; }

        IEnumerable<OrderByAttribute> OrderByTypes { get; }

        Paging Paging { get; }

        PermissionType PermissionType { get; }

        IEnumerable<string> TypeStringFilter { get; }
    }
}
