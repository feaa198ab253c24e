using System.Globalization;

namespace Evvitor.Plugin.Document.Scapi
{
    /// <summary>
    /// Class to handle SwitchToCulture block: keeps the culture that was in force before the switch,
    /// which switchtocultureend restores together with the skip state.
    /// </summary>
    internal sealed class SwitchToCulture : Block
    {
        internal SwitchToCulture(CultureInfo initialCulture, bool skipContent, int sequenceCount) : base(skipContent, sequenceCount)
        {
            InitialCulture = initialCulture;
        }

        internal CultureInfo InitialCulture { get; }
    }
}
