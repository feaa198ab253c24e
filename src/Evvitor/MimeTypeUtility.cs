using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

namespace Evvitor
{
    /// <summary>
    /// Maps file names and extensions to MIME types and back.
    /// </summary>
    public static class MimeTypeUtility
    {
        private const string DEFAULT_MIME_TYPE = "application/octet-stream";

        /// <summary>
        /// The extensions the program writes itself, first the one preferred for a MIME type.
        /// </summary>
        private static readonly (string Extension, string MimeType)[] KnownTypes =
        {
            (".bpmn", "application/xml"), (".csv", "text/csv"), (".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document"),
            (".doc", "application/msword"), (".gif", "image/gif"), (".htm", "text/html"), (".html", "text/html"), (".jpg", "image/jpeg"),
            (".jpeg", "image/jpeg"), (".json", "application/json"), (".pdf", "application/pdf"), (".png", "image/png"),
            (".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation"), (".ppt", "application/vnd.ms-powerpoint"),
            (".rtf", "application/rtf"), (".svg", "image/svg+xml"), (".symx", "application/octet-stream"), (".txt", "text/plain"),
            (".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"), (".xls", "application/vnd.ms-excel"),
            (".xml", "application/xml"), (".zip", "application/zip")
        };

        /// <summary>
        /// The MIME type of a file name, path, URL or bare extension ("pdf" or ".pdf"); the default when it has none
        /// that is known.
        /// </summary>
        public static string GetMIMEType(string fileNameOrExtension, string defaultMimeType = DEFAULT_MIME_TYPE)
        {
            if (string.IsNullOrWhiteSpace(fileNameOrExtension))
            {
                return defaultMimeType;
            }

            var name = fileNameOrExtension.Split('?', '#')[0].Trim();
            var extension = Path.GetExtension(name);
            if (string.IsNullOrEmpty(extension))
            {
                extension = "." + name.TrimStart('.');
            }

            var known = KnownTypes.FirstOrDefault(t => t.Extension.Equals(extension, StringComparison.OrdinalIgnoreCase));
            if (known.MimeType != null)
            {
                return known.MimeType;
            }

            var mapped = MimeMapping.GetMimeMapping("file" + extension);
            return string.IsNullOrEmpty(mapped) || (mapped == DEFAULT_MIME_TYPE && defaultMimeType != DEFAULT_MIME_TYPE) ? defaultMimeType : mapped;
        }

        /// <summary>
        /// As <see cref="GetMIMEType(string, string)"/>, and tells whether the type was found by the name (true) rather
        /// than being the default (false).
        /// </summary>
        public static string GetMIMEType(string fileNameOrExtension, out bool exactMatch, string defaultMimeType = DEFAULT_MIME_TYPE)
        {
            var mimeType = GetMIMEType(fileNameOrExtension, (string)null);
            exactMatch = mimeType != null;
            return mimeType ?? defaultMimeType;
        }

        /// <summary>
        /// The preferred extension (with its dot) of a MIME type, parameters ignored; null when none is known.
        /// </summary>
        public static string FindExtension(string mimeType)
        {
            if (string.IsNullOrWhiteSpace(mimeType))
            {
                return null;
            }

            var mediaType = mimeType.Split(';')[0].Trim();
            var known = KnownTypes.FirstOrDefault(t => t.MimeType.Equals(mediaType, StringComparison.OrdinalIgnoreCase) && mediaType != DEFAULT_MIME_TYPE);
            return known.Extension;
        }

        public static bool IsImageMimeType(string mimeType)
        {
            return mimeType != null && mimeType.Trim().StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
