/*
 * Holds keys of system attribute types as string constants, each value spelled exactly as its
 * name, so code can name these attribute types without literal strings.
 */
namespace Evvitor.Consts
{
    /// <summary>
    /// Keys of the system attribute types that the framework reads and writes itself.
    /// </summary>
    public static class SystemAttributeTypeId
    {
        /// <summary>
        /// Because these are const, their values are copied into each compiled caller, so changing
        /// one needs those callers rebuilt too.
        /// </summary>
        public const string AT_DESC = "AT_DESC";

        public const string AT_NAME = "AT_NAME";

        public const string ATX_AI_PROPOSAL_CHANGE_TYPE = "ATX_AI_PROPOSAL_CHANGE_TYPE";

        public const string ATX_AI_PROPOSAL_DESCRIPTION = "ATX_AI_PROPOSAL_DESCRIPTION";

        public const string ATX_AI_PROPOSAL_NAME = "ATX_AI_PROPOSAL_NAME";

        public const string ATX_ASSOCIATE_TO_ELEMENT = "ATX_ASSOCIATE_TO_ELEMENT";

        public const string ATX_FEEDBACK_ACTION_DESC = "ATX_FEEDBACK_ACTION_DESC";

        public const string ATX_FEEDBACK_ACTION_TYPE = "ATX_FEEDBACK_ACTION_TYPE";

        public const string ATX_FEEDBACK_NAME = "ATX_FEEDBACK_NAME";

        public const string ATX_FEEDBACK_URGENCY = "ATX_FEEDBACK_URGENCY";
    }
}
