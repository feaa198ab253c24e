namespace Evvitor.Plugin.Document.Scapi
{
    /// <summary>
    /// Class to handle Otherwise block.
    /// </summary>
    internal sealed class Otherwise : Block
    {
        /// <summary>
        /// Both values pass unchanged to Block; Otherwise adds no state.
        /// </summary>
        internal Otherwise(bool skipContent, int sequenceCount) : base(skipContent, sequenceCount)
        {
        }
    }
}
