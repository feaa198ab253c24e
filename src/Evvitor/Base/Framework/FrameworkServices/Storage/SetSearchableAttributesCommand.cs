/*
 * Holds the set of searchable attribute types and the set of keyword attribute types. Every
 * keyword is also made searchable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class SetSearchableAttributesCommand : ISetSearchableAttributesCommand
    {
        public SetSearchableAttributesCommand(IEnumerable<string> searchableAttributeTypes,
                                              IEnumerable<string> keywordAttributes)
        {
            // Both inputs are copied into hash sets first, so the caller's sequences are left
            // unchanged. For example, searchable {A} and keywords {B} end as searchable {A, B} and
            // keywords {B}.
            SearchableAttributeTypes = searchableAttributeTypes.ToHashSet();
            KeywordAttributeTypes    = keywordAttributes.ToHashSet();

            // Add keywords to searchable attributes
            SearchableAttributeTypes.UnionWith(KeywordAttributeTypes);
        }

        public HashSet<string> KeywordAttributeTypes { get; }

        public HashSet<string> SearchableAttributeTypes { get; }

        Type ICommandArgs.CommandType => typeof(ISetSearchableAttributesCommand);

        IEnumerable<Type> ICommandArgs.SupportedCommandTypes { set { } }
    }

    #endregion ARGS IMPLEMENTATIONS
}
