using System;

namespace Evvitor.Base.Framework.Storage;

/// <inheritdoc />
public class StorageDeleteException : StorageException {
    /// <inheritdoc />
    public StorageDeleteException(string format, params object[] args) : base(format, args) {
    }

    /// <inheritdoc />
    public StorageDeleteException(Exception innerException, string format, params object[] args) : base(innerException,
        format, args) {
    }
}
