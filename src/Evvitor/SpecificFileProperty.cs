namespace Evvitor
{
    /// <summary>
    /// This Enumeration represents the file properties that are specific to the Windows only
    /// (not belonging to .Net FileSystemInfo).
    /// </summary>
    public enum SpecificFileProperty
    {
        /// <summary>
        /// Size of File Content
        /// </summary>
        FileSize = 1,
        /// <summary>
        /// Time an architecture was last written to
        /// </summary>
        LastModifiedDate = 3,
        /// <summary>
        /// Time an architecture was created
        /// </summary>
        CreatedDate = 4,
        /// <summary>
        /// Time an architecture was last accessed
        /// </summary>
        LastAccessDate = 5,       
        /// <summary>
        /// Denotes the user that last opened or modified the architecture
        /// </summary>
        LastUser = 10
    }
}
