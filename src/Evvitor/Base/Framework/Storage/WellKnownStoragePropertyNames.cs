namespace Evvitor.Base.Framework.Storage;

/// <summary>
///     Well known property names
/// </summary>
public class WellKnownStoragePropertyNames {
    /// <summary>
    ///     The creation time.
    /// </summary>
    public const string CREATIONTIME = "CreationTime";

    /// <summary>
    ///     The creation user.
    /// </summary>
    public const string CREATIONUSER = "CreationUser";

    /// <summary>
    ///     The description.
    /// </summary>
    public const string DESCRIPTION = "Description";

    /// <summary>
    ///     The last access time.
    /// </summary>
    public const string LASTACCESSTIME = "LastAccessTime";

    /// <summary>
    ///     The last access user.
    /// </summary>
    public const string LASTACCESSUSER = "LastAccessUser";

    /// <summary>
    ///     The last write time.
    /// </summary>
    public const string LASTWRITETIME = "LastWriteTime";

    /// <summary>
    ///     The last write user.
    /// </summary>
    public const string LASTWRITEUSER = "LastWriteUser";

    /// <summary>
    ///     The title.
    /// </summary>
    public const string TITLE = "Title";
}
