namespace Evvitor.Base.Framework.Storage
{
    /// <summary>
    /// Which version of an entity under release management counts as its last version.
    /// StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute and
    /// GetDetectedLastVersionStrategy resolve the role-dependent values: DetectFromRole gives
    /// editors LastInProcessOrReleased and viewers Released, RelatedDetectFromRole gives editors
    /// ReleasedOrLastInProcess and viewers Released.
    /// </summary>
    public enum LastVersionStrategy
    {
        /// <summary>
        /// The value 0, so an unset strategy is detected from the role.
        /// </summary>
        DetectFromRole,

        Released,

        LastInProcessOrReleased,

        ReleasedOrLastInProcess,

        RelatedDetectFromRole,

        /// <summary>
        /// The default latest version, the same value as DetectFromRole.
        /// </summary>
        Default = DetectFromRole,

        /// <summary>
        /// No version is looked up; the entity is taken as it is.
        /// </summary>
        DoNotDetect = 5,

        /// <summary>
        /// The last version is left out.
        /// </summary>
        Exclude,

        CurrentVersion,

        NextVersion
    }
}
