using System;
using System.Collections.Generic;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.Storage;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlQueryGenerators
{
    /// <summary>
    /// Builds the search command of an <see cref="IFindArgs"/>. A find asks for the same entities
    /// as a view with the same settings, so the command is the one the
    /// <see cref="ViewArgsCommandBuilder"/> builds, marked as a find; unlike a view, the caller keeps
    /// the order in which the storage returns the rows.
    /// </summary>
    public static class FindArgsCommandBuilder
    {
        private const string FIND_ARGS_MARKER = "--IFindArgs";
        private const string VIEW_ARGS_MARKER = "--IViewArgs";

        /// <summary>
        /// Converts a <see cref="IFindArgs" /> into the search command, with the current user, its
        /// default permission and the hierarchical parent taken from the request and the storage.
        /// </summary>
        public static void GetFindArgsSearchCommand(DbStorage storage, string tenant, IFindArgs findArgs, HashSet<string> searchableAttributes, out DbEntity selectedEntity, out bool searchNonContainer, out bool searchContainer, out string commandText)
        {
            ViewArgsCommandBuilder.GetViewArgsSearchCommand(storage, tenant, ToViewArgs(findArgs), searchableAttributes, out selectedEntity, out searchNonContainer, out searchContainer, out commandText);
            commandText = MarkAsFind(commandText);
        }

        /// <summary>
        /// Converts a <see cref="IFindArgs" /> into the search command.
        /// </summary>
        /// <param name="findArgs">The <see cref="IFindArgs"/>.</param>
        /// <param name="tenant">The selected installation.</param>
        /// <param name="searchableAttributes">The attribute types that are searchable.</param>
        /// <param name="currentUserOriginKey">The current user origin key, for personalized filters.</param>
        /// <param name="currentUserIsDefaultPermitted">Whether the current user is permitted by default.</param>
        /// <param name="currentUserEntityKey">The entity key of the current user entity, for permission filtering.</param>
        /// <param name="currentHierarchicalParent">The EntityKey of a parent entity if a hierarchy is asked for.</param>
        /// <param name="currentRole">The current role, for version filtering.</param>
        /// <param name="selectedEntity">The selected <see cref="DbEntity"/></param>
        /// <param name="searchNonContainer">Whether to search in integrated documents</param>
        /// <param name="searchContainer">Whether to search for container documents</param>
        /// <param name="commandText">the commandText to return.</param>
        public static void GetFindArgsSearchCommand(
            IFindArgs findArgs,
            string tenant,
            HashSet<string> searchableAttributes,
            string currentUserOriginKey,
            bool currentUserIsDefaultPermitted,
            Guid currentUserEntityKey,
            Guid currentHierarchicalParent,
            Role currentRole,
            out DbEntity selectedEntity,
            out bool searchNonContainer,
            out bool searchContainer,
            out string commandText)
        {
            ViewArgsCommandBuilder.GetViewArgsSearchCommand(ToViewArgs(findArgs), tenant, searchableAttributes, currentUserOriginKey, currentUserIsDefaultPermitted,
                currentUserEntityKey, currentHierarchicalParent, currentRole, out selectedEntity, out searchNonContainer, out searchContainer, out commandText);
            commandText = MarkAsFind(commandText);
        }

        private static string MarkAsFind(string commandText)
        {
            return commandText.StartsWith(VIEW_ARGS_MARKER, StringComparison.Ordinal)
                ? FIND_ARGS_MARKER + commandText.Substring(VIEW_ARGS_MARKER.Length)
                : commandText;
        }

        private static IViewArgs ToViewArgs(IFindArgs findArgs)
        {
            return new EntityViewQuery(
                findArgs.OrderByTypes,
                findArgs.Paging,
                findArgs.EntityTypeFilter,
                findArgs.TypeStringFilter,
                findArgs.AttributeFilter,
                findArgs.Culture,
                findArgs.ItemKindFilter,
                findArgs.ContextToken,
                findArgs.LastVersionStrategy,
                findArgs.PermissionType,
                findArgs.Hierarchy);
        }
    }
}
