// Stands in for Scanner of the AntiVirus package (namespace AntiVirus), which no registry serves and which hands the
// file to the virus engine of the host (an outside service; none runs on these machines). Without an engine it
// recognizes only the EICAR anti-virus test file: such a file is removed ("cleaned") and reported as a virus;
// every other existing file is reported as clean.
using System;
using System.IO;
using System.Text;

namespace AntiVirus
{
    public class Scanner
    {
        private const string EicarSignature = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        public ScanResult ScanAndClean(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return ScanResult.FileNotFound;
            }

            // The test file is the signature at the start of the file, optionally followed by white space, at most
            // 128 bytes in all.
            var info = new FileInfo(path);
            if (info.Length < EicarSignature.Length || info.Length > 128)
            {
                return ScanResult.VirusNotFound;
            }

            var text = Encoding.ASCII.GetString(File.ReadAllBytes(path));
            if (!text.StartsWith(EicarSignature, StringComparison.Ordinal) || text.Substring(EicarSignature.Length).Trim().Length > 0)
            {
                return ScanResult.VirusNotFound;
            }

            File.Delete(path);
            return ScanResult.VirusFound;
        }
    }
}
