/*
 * Names a file whose linked entities are searched for, and stores the entities found in
 * SearchResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class LinkedToFileArgs : ILinkedToFileArgs
    {
        private IEnumerable<IEntity> _searchResult;

        public LinkedToFileArgs(IFile file) => File = file;

        public Type CommandType => typeof(ILinkedToFileArgs);

        public IFile File { get; }

        public IEnumerable<IEntity> SearchResult
        {
            // Reads never return null. Before any result is set, or after null is set, the getter
            // returns an empty sequence.
            get => _searchResult ?? Enumerable.Empty<IEntity>();
            set => _searchResult = value;
        }

        public IEnumerable<Type> SupportedCommandTypes { get; set; }
    }

    #endregion ARGS IMPLEMENTATIONS
}
