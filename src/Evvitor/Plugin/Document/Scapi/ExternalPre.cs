/*
 * Fetches the file named by a URI into a temporary file and keeps only the text between the first
 * two matches of a boundary string. That text goes into a second temporary file with its braces
 * balanced, and Write streams it to a caller's writer. A file URI pointing at an existing path is
 * copied. Any other URI is tried through WebClient, and then through urlmon's URLDownloadToFile.
 * GetPreEvaluatedFile runs this lazily under the instance lock and caches the result. Problems are
 * kept in _debugMessage and returned by Write, and Dispose or the finalizer deletes the cached
 * temporary file.
 */
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Plugin.Document.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Evvitor.Plugin.Document.Scapi
{
    /// <summary>
    /// Downloads the preEvaluated file with the given file name
    /// and provides functionality to copy the files content between
    /// the given boundaries to an output <see cref="StreamWriter"/>
    /// </summary>
    internal sealed class ExternalPre : IDisposable
    {
        /// <summary>
        /// The same string marks both the start and the end of the extracted region, and it must be
        /// non-empty for any extraction to happen.
        /// </summary>
        private readonly string _boundary;
        private readonly string _filename;

        private string _debugMessage;
        /// <summary>
        /// Largest amount by which '}' outnumbered '{' at any point after the start boundary; Write
        /// puts this many '{' in front of the content.
        /// </summary>
        private int _missingOpeningBraces;
        /// <summary>
        /// Temporary file with the extracted content, created on the first call to
        /// GetPreEvaluatedFile that gets past the download; Dispose deletes it.
        /// </summary>
        private FileInfo _preEvaluatedFile;

        /// <summary>
        /// With PreserveSig set to false, a failing HRESULT from the native call is thrown as an
        /// exception, which GetPreEvaluatedFile catches.
        /// </summary>
        [DllImport("urlmon.dll", EntryPoint = "URLDownloadToFile", CharSet = CharSet.Auto, PreserveSig = false)]
        private static extern void URLDownloadToFile(
            [MarshalAs(UnmanagedType.IUnknown)] object pCaller,
            [MarshalAs(UnmanagedType.LPTStr)] string szURL,
            [MarshalAs(UnmanagedType.LPTStr)] string szFileName,
            int dwReserved,
            IntPtr lpfnCB);

        internal ExternalPre(string filename, string boundary)
        {
            _filename = filename;
            _boundary = boundary;
            _preEvaluatedFile = null;
            _missingOpeningBraces = 0;
            _debugMessage = null;
        }

        /// <summary>
        /// Deletes the temporary file if Dispose was never called.
        /// </summary>
        ~ExternalPre() => Dispose(false);

        public void Dispose() => Dispose(true);

        /// <summary>
        /// Writes the binding formula content of the downloaded
        /// external file onto the given stream writer
        /// </summary>
        /// <param name="writer">Stream writer</param>
        internal void Write(StreamWriter writer, out string errorMessage)
        {
            // A null writer returns at once with no error message and without starting a download.
            errorMessage = null;

            if (writer == null)
                return;

            // The first call does the download and extraction; later calls reuse the cached file.
            var preEvaluatedFileToCheckOut = GetPreEvaluatedFile();
            if (preEvaluatedFileToCheckOut != null && preEvaluatedFileToCheckOut.Exists)
            {
                using (var reader = preEvaluatedFileToCheckOut.OpenText())
                {
                    // Gives the content's leading unmatched closing braces an opener each, so the
                    // written text is balanced.
                    for (var i = 0; i < _missingOpeningBraces; i++)
                        writer.Write("{");

                    var buffer = new char[1024];
                    while (!reader.EndOfStream)
                    {
                        var length = reader.Read(buffer, 0, buffer.Length);
                        writer.Write(buffer, 0, length);
                    }
                }
            }
            else if (string.IsNullOrEmpty(_debugMessage))
            {
                // Set only when no more specific message exists, so the download or boundary error
                // is kept.
                _debugMessage = "No pre-evaluated file found!";
            }

            // _debugMessage persists on the instance, so a message set earlier is returned on
            // every Write, even when content was written.
            if (_debugMessage != null)
                errorMessage = _debugMessage;
        }

        /// <summary>
        /// Read the given downloaded file and reports the content of the file
        /// between the given boundaries to the output <see cref="StreamWriter"/>.
        /// Sets the reference parameters to true and the given start/end boundaries are found.
        /// </summary>
        private void CopyBoundaryContent(FileInfo downloadedFile, StreamWriter writer,
            ref bool startFound, ref bool endFound,
            ref int openingBraceCount, ref int closingBraceCount)
        {
            using (var reader = downloadedFile.OpenText())
            {
                // Counts consecutive backslashes; a brace after an odd number of them is treated
                // as escaped and not counted.
                var escapeCount = 0;
                var startCount = 0;

                while (!reader.EndOfStream)
                {
                    // Reads one character at a time so boundary matching and brace counting see
                    // every character.
                    var number = reader.Read();
                    if (number < 0)
                        return;

                    if (startFound)
                    {
                        if (escapeCount % 2 == 0)
                        {
                            if (number == '{')
                                openingBraceCount++;
                            else if (number == '}')
                                closingBraceCount++;

                            // For content "}a{", the '}' gives 1-0=1 and the '{' gives 1-1=0, so
                            // the maximum stays 1.
                            _missingOpeningBraces = Math.Max(_missingOpeningBraces, closingBraceCount - openingBraceCount);
                        }

                        if (number == '\\')
                            escapeCount++;
                        else
                            escapeCount = 0;
                    }

                    // startCount is how many boundary characters have matched in a row; any
                    // mismatch resets it to zero.
                    if (number == _boundary[startCount])
                        startCount++;
                    else
                        startCount = 0;

                    // The first full match sets startFound. The continue then skips writing, so no
                    // part of the start boundary reaches the output. The second match sets
                    // endFound, and the whole end boundary has then been written.
                    if (startCount >= _boundary.Length)
                    {
                        if (startFound)
                            endFound = true;
                        else
                            startFound = true;

                        startCount = 0;
                        if (!endFound)
                            continue;
                    }

                    if (startFound)
                        writer.Write((char)number);

                    // Stops right after the end boundary's last character, leaving the rest of the
                    // file unread.
                    if (endFound)
                        return;
                }
            }
        }

        /// <summary>
        /// Reads the field under lock(this), the same lock the Synchronized GetPreEvaluatedFile
        /// holds, so it does not see a half-finished extraction.
        /// </summary>
        private void Dispose(bool isDisposing)
        {
            try
            {
                FileInfo fileInfoToDelete = null;
                lock (this)
                {
                    fileInfoToDelete = _preEvaluatedFile;
                }
                if (fileInfoToDelete != null && fileInfoToDelete.Exists)
                {
                    fileInfoToDelete.Delete();
                    // The finalizer is suppressed only when an explicit Dispose actually deleted a
                    // file.
                    if (isDisposing)
                        GC.SuppressFinalize(this);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so that disposal and finalization never throw.
                ExternalServices.SystemEventLog.LogEvent(this, TraceEventType.Warning, 0,
                    "Error disposing external preformatted file: {0}", e.Message);
                ExternalServices.SystemEventLog.LogEvent(this, TraceEventType.Verbose, 0, "{0}", e.StackTrace);
            }
        }

        private FileInfo DownloadFile()
        {
            FileInfo downloadedFile = null;

            //Handle local file server number
            try
            {
                var uri = new Uri(_filename);
                // Only file URIs whose local or UNC path exists are copied; other URIs leave
                // downloadedFile null and fall through to the HTTP attempt.
                if (uri.IsFile && File.Exists(uri.LocalPath))
                {
                    // GetTempFileName creates an empty file, and the copy overwrites it.
                    downloadedFile = new FileInfo(Path.GetTempFileName());
                    File.Copy(uri.LocalPath, downloadedFile.FullName, true);
                }
            }
            catch (Exception ex)
            {
                _debugMessage = string.Format(Resources.Message_ErrorRetrievingExternalFile, _filename, ex.Message);
                downloadedFile = null;
            }

            //if downloadedFile == null, so we continue downloading the file via HTTP GET
            if (downloadedFile != null)
                return downloadedFile;

            //Supporting http
            try
            {
                var uri = new Uri(_filename);
                // Every URI not handled above, including a file URI whose copy failed, is tried
                // here with the current user's credentials.
                downloadedFile = new FileInfo(Path.GetTempFileName());
                using (var webClient = new WebClient { UseDefaultCredentials = true })
                {
                    webClient.DownloadFile(uri, downloadedFile.FullName);
                }
            }
            catch (Exception ex)
            {
                _debugMessage = string.Format(Resources.Message_ErrorRetrievingExternalFile, _filename, ex.Message);
                downloadedFile = null;
            }
            // Null here makes GetPreEvaluatedFile fall back to URLDownloadToFile.
            return downloadedFile;
        }

        /// <summary>
        /// Lazy loaded method to determine and copy the data
        /// between the start/end boundaries into an in-process file.
        /// </summary>
        /// <returns>Copied in-process file or null</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private FileInfo GetPreEvaluatedFile()
        {
            // A null result from a failed download is not cached, so the next call tries again.
            if (_preEvaluatedFile == null)
            {
                FileInfo downloadedFile = null;
                try
                {
                    try
                    {
                        //Supporting local file system and file server number
                        //e.g. file://127.0.0.1/share/boundaries.txt
                        downloadedFile = DownloadFile();

                        //Supporting http
                        if (downloadedFile == null)
                        {
                            downloadedFile = new FileInfo(Path.GetTempFileName());
                            URLDownloadToFile(null, _filename, downloadedFile.FullName, 0, IntPtr.Zero);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (string.IsNullOrEmpty(_debugMessage))
                            _debugMessage = string.Format(Resources.Message_ErrorRetrievingExternalFile,
                                _filename, ex.Message);
                        // An earlier DownloadFile message takes precedence over the native call's
                        // error.
                        return null;
                    }

                    // Created and cached before the checks below, so a failed extraction leaves an
                    // empty file that Write outputs as nothing.
                    _preEvaluatedFile = new FileInfo(Path.GetTempFileName());
                    _missingOpeningBraces = 0;
                    if (_filename != null && !string.IsNullOrEmpty(_boundary) &&
                        downloadedFile != null && downloadedFile.Exists)
                    {
                        using (var writer = new StreamWriter(_preEvaluatedFile.OpenWrite()))
                        {
                            var startFound = false;
                            var endFound = false;

                            var openingBraceCount = 0;
                            var closingBraceCount = 0;

                            CopyBoundaryContent(downloadedFile, writer, ref startFound, ref endFound,
                                ref openingBraceCount, ref closingBraceCount);
                            // The flush pushes buffered characters into the stream so that its
                            // length includes them before the truncation.
                            writer.Flush();
                            if (endFound)
                            {
                                // Cuts off the end boundary written by CopyBoundaryContent,
                                // measured in bytes of the writer's encoding; a two-character
                                // ASCII boundary removes 2 bytes in UTF-8.
                                writer.BaseStream.SetLength(
                                    writer.BaseStream.Length - writer.Encoding.GetByteCount(_boundary));
                                // For content "}{{", opening 2 minus closing 1 plus missing 1
                                // gives 2 closing braces. Together with Write's leading "{", that
                                // makes three of each.
                                var numberMissingClosingBraces =
                                    openingBraceCount - closingBraceCount + _missingOpeningBraces;
                                for (var i = 0; i < numberMissingClosingBraces; i++)
                                    writer.Write("}");
                            }
                            else
                            {
                                // When the start/end boundary can't be found, delete the whole preformatted file
                                writer.BaseStream.SetLength(0);
                            }

                            if (!startFound)
                                _debugMessage = string.Format(
                                    Resources.Message_StartBoundaryNotFound, _filename, _boundary);

                            // When neither boundary is found, this assignment replaces the
                            // start-boundary message.
                            if (!endFound)
                                _debugMessage = string.Format(
                                    Resources.Message_EndBoundaryNotFound, _filename, _boundary);
                        }
                    }
                    else
                    {
                        // Also covers a null file name, an empty boundary, or a download that left
                        // no file.
                        _debugMessage = string.Format(
                            Resources.Message_ExternalFileNotFound,
                            _filename, _boundary);
                    }
                }
                finally
                {
                    // Only the extracted file outlives this method; the downloaded copy is always
                    // deleted.
                    if (downloadedFile != null && downloadedFile.Exists)
                        downloadedFile.Delete();
                }
            }
            return _preEvaluatedFile;
        }
    }
}
