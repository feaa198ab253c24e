namespace Evvitor.Plugin.Document.Scapi
{
    /// <summary>
    /// Class to handle When block.
    /// </summary>
    internal sealed class When : Block
    {
        /// <summary>
        /// A when branch skips its content unless its condition matched; whenend restores the
        /// enclosing choose's state.
        /// </summary>
        internal When(bool skipContent, int sequenceCount) : base(skipContent, sequenceCount)
        {
        }
    }
}
