// Stands in for ScanResult of the AntiVirus package (namespace AntiVirus): the outcome of Scanner.ScanAndClean.
namespace AntiVirus
{
    public enum ScanResult
    {
        VirusFound,
        VirusNotFound,
        FileNotFound
    }
}
