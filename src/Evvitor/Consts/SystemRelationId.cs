namespace Evvitor.Consts
{
    /// <summary>
    /// Keys of the system attribute types that relate an element to users (authors, approvers, responsible persons, ...).
    /// </summary>
    public static class SystemRelationId
    {
        public const string ATX_APPROVERS = "ATX_APPROVERS";

        public const string ATX_ASSIGNED_TO = "ATX_ASSIGNED_TO";

        public const string ATX_AUTHOR = "ATX_AUTHOR";

        public const string ATX_PARTICIPANTS = "ATX_PARTICIPANTS";

        public const string ATX_QUALITY_MANAGER = "ATX_QUALITY_MANAGER";

        public const string ATX_SECONDARY_AUTHORS = "ATX_SECONDARY_AUTHORS";

        public const string AT_PERS_RESP = "AT_PERS_RESP";
    }
}
