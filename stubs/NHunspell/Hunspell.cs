// Stands in for Hunspell of NHunspell (which wraps the native hunspell and is served by no registry): only the
// NativeDllPath setting the code sets. The spell checking itself hands on to WeCantSpell.Hunspell, which is managed
// code and needs no native library, so the path is only kept.
namespace NHunspell
{
    public class Hunspell
    {
        public static string NativeDllPath { get; set; }
    }
}
