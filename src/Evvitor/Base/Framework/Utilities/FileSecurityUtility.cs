/*
 * Checks file content for malware and for an executable header. The byte-array and stream scan
 * overloads write the content to a randomly named file in the temp folder and pass that path to
 * the path-based CheckFile; the temp file's deletion is handed to a ResetScope that wraps the
 * scan. The executable check looks only at the first bytes, and its stream overload rewinds the
 * stream afterwards.
 */
namespace Evvitor.Base.Framework.Utilities
{
    #region Imports

    using System;
    using System.IO;
    using System.Text;

    using AntiVirus;

    #endregion

    public static class FileSecurityUtility
    {
        #region Public Methods and Operators

        /// <summary>
        /// Returns true only for ScanResult.VirusNotFound; any other result value gives false.
        /// </summary>
        public static bool CheckFile(string filePath)
        {
            var scanner = new Scanner();
            var result = scanner.ScanAndClean(filePath);

            return result == ScanResult.VirusNotFound;
        }

        public static bool CheckFile(byte[] fileBytes)
        {
            var tempPath = Path.GetTempPath();
            var tempFile = Path.GetRandomFileName();
            var filename = Path.Combine(tempPath, tempFile);

            File.WriteAllBytes(filename, fileBytes);

            // Exceptions from File.Delete are swallowed, so a locked or already removed temp file
            // cannot replace the scan result with an exception.
            using (new ResetScope(
                () =>
                    {
                        try
                        {
                            File.Delete(filename);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }))
            {
                return CheckFile(filename);
            }
        }

        public static bool CheckFile(Stream stream)
        {
            var tempPath = Path.GetTempPath();
            var tempFile = Path.GetRandomFileName();
            var filename = Path.Combine(tempPath, tempFile);

            // let the file be created
            using (var fileStream = File.OpenWrite(filename))
            {
                stream.CopyTo(fileStream);
            }

            // reset the stream
            stream.Seek(0, SeekOrigin.Begin);

            using (new ResetScope(
                () =>
                    {
                        try
                        {
                            File.Delete(filename);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }))
            {
                return CheckFile(filename);
            }
        }

        public static bool CheckIfFileIsExecutable(System.IO.Stream content)
        {
            var buffer = new byte[4];
            // The buffer always has length 4, so the length check in the byte-array overload
            // passes here. Bytes that were not read stay zero; for example, a stream holding only
            // 'M' gives "M\0", which yields false.
            content.Read(buffer, 0, 4);
            content.Seek(0, SeekOrigin.Begin);

            return CheckIfFileIsExecutable(buffer);
        }

        public static bool CheckIfFileIsExecutable(byte[] fileContent)
        {
            if (fileContent.Length < 4)
            {
                return false;
            }

            var marker = Encoding.Default.GetString(fileContent, 0, 4).Substring(0, 2);

            // "MZ" is the DOS/PE executable signature; for example, the bytes 4D 5A 90 00 decode
            // to "MZ" and give true.
            return marker == "MZ";
        }

        #endregion
    }
}
