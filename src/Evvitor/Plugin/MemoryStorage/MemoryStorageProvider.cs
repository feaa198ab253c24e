/*
 * Creates, opens and deletes symx-file storages described by connection strings such as
 * "filename=C:\d\plan.symx;temporary=false". The Can* checks split the string on ';' and '=' into
 * a case-insensitive dictionary and test the filename and whether the file exists. CreateStorage
 * and OpenStorage both end in CreateOrOpenStorage, which builds the MemoryStorage with value
 * change tracking turned off. CreateStorage falls back to a numbered free file name, OpenStorage
 * returns null after logging any failure, and DeleteStorage moves the file to the recycle bin.
 */
using Microsoft.VisualBasic.FileIO;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Plugin.MemoryStorage.Properties;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Evvitor.Plugin.MemoryStorage
{
    [DiscoverablePlugin("MemoryStorageProvider")]
    [Icon("iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAPASURBVFhHvZdNSFRRFMfvzGibPmgREW2FCFpERS1T0PeRhNIi0Vq2SAgiiFbNvDvq0kWEm6SFhYtWtQikiFpFQVBbMwQjsKigoA8DMbP//757Zu6Md3RmUA8c3jnvnfP7n3ffnccb5bUof0gFyYVMkIxlY/04GyVvEX+H/83FxZVspP/RGVfnrGEte9hLBlmGuabFepeKdAcgNzNR8igTJq8zQWE2F+vP2TD5gXgRviyCuF4agHF5gMIya9nDXjIMC0yyqWG0Vlmkj2ZC/SAXFRcBo4hxK+jNGVfnEntzsKlBLatatmyozwlws51aVtaxIN+PpUoLMC2XVZYZuYndnF4COrnUeXJTi3iFWlbVsU59ABtmNBfpeRazkG4FKnIcS8NU56yhu4KlHGxqUMuqOtaud6hQn8iGxatomMyEhedomsZG+oQl+4ldvSRQHiWuztMYtegxvWCQRSbZ1DBaqyweactGxQGzQwO9t6Vbn0R+CRvnRjYu3oe/wB1M8y4g9AXHrxWenpuHT7OWPaYXDLLIJDvVGGmzqo5F+T78ZBZQMIWpL5udyknbdYs6q7epYHS7Ga5X71an9R7VrfepLr3fOGOe4zVzA6hlD3vJAItMsqlBLavqWJic57PCHfzhS0R15Z9g6e5gGYeRX1RB4YzqvN7RGg8fMS+VUB9Up/As6YxxzlxDDWvZw14yyCKTbGpQy6qWDW+t/srnWHquv9A8i2f6Es1TWNZ7ODeB+DYEbtHTuDjBa6xhLXvS3gpWGkPLypaNJ1mwFe4doOo9YH5WdOZY0qZdOGSSRQ3/e6DGAGmDH16PC6fpAXzQRlw4GzKAvvtspV5reIBam9AdoBGTHh+z5ibElGkBjjK1bwD33Houq+myaz4Ct2jLB9jIR8C9Ij0+ZkPvAXeATd2E9QxQj4tJLpx1B+Cy8PnYAcwQdBdej4tJLhwyS2zfI9jIPUCTHh+z6T1Qr7mbUDhkkk0N/x7oSgZ4ca0BmnHhVAwALataNhT0wWWA0rPzQRtx4ZDpsFd/EeFrpQsfFO9QtMRCcR+0Xufduiz4ktGAlpV1rOfaTlzowRfOHKdkswB4B1xGuuR0Abu51Dm5ceSo1XPUoJZVrTJ8UOaiod5MkIzb/3QiUDGQG1fnEqeCNicLTLLNR+u6FuYPq7BwBc2TAD3FH803hOA77yOg39L/Cfo3lnOBzjj9H4BrqDG16GEvGWQZZsN2bLy1JR46DtAg4GM4PsT3/iss5Qzy9/AP1hHrGV5jja0dZC8ZluYxpf4DdwQtvneMPK4AAAAASUVORK5CYII=")]
    [Evvitor.Base.Framework.FrameworkServices.Plugins.LocalizedDisplayName("de", "Evvitor File Storage","Speichern Sie die Daten in einer symx-Datei.")]
    [Evvitor.Base.Framework.FrameworkServices.Plugins.LocalizedDisplayName("en", "Evvitor File Storage", "Save the data in a symx file.")]
    [Evvitor.Base.Framework.FrameworkServices.Plugins.LocalizedDisplayName("es", "Evvitor File Storage", "Guarde los datos en un archivo SYMX.")]
    public sealed class MemoryStorageProvider : IStorageProvider, IPlugin
    {
        // Settings key that CreateOrOpenStorage always sets to "False" before the storage is
        // built, overriding any value in the connection string.
        public const string IsValueChangeTrackingEnabledPropertyKey = "IsValueChangeTrackingEnabled";

        // Each character is escaped with a backslash and joined with '|', so the pattern matches
        // any single occurrence of ';', '=' or a system invalid file name character. ';' and '='
        // are included because they separate pairs and keys in the connection strings parsed here.
        private static Regex _invalidCharsInFilenameTest = new Regex(string.Join("|", new char[] {';', '='}.Union(Path.GetInvalidFileNameChars()).Select(c => string.Format( "\\{0}",c))));

        // Checks that a new file could be created: temporary storages always pass, and otherwise
        // the filename must be present, well formed and not yet on disk.
        public bool CanCreateStorage(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return false;
            }

            // Parts that do not split into exactly one key and one value are dropped, so "a=b=c"
            // disappears. A key given twice makes ToDictionary throw.
            var connectionStrings = connectionString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries)).Where(a=>a.Length==2).ToDictionary(a => a[0], a => a[1], StringComparer.InvariantCultureIgnoreCase);
            var temp = false;
            // A missing or unparsable "temporary" value counts as false: "temporary=yes" still
            // requires a filename.
            if (connectionStrings.ContainsKey("temporary") && !bool.TryParse(connectionStrings["temporary"], out temp))
            {
                temp = false;
            }

            // temporary databases do not need an explicit filename at creation
            if (!temp)
            {
                if (!connectionStrings.ContainsKey("filename"))
                {
                    return false;
                }

                var fullFilename = connectionStrings["filename"];
                // Only the last path segment is tested for bad characters, because a full path
                // contains ':' and '\', which are themselves invalid in file names.
                var filename = Path.GetFileName(fullFilename);

                if (string.IsNullOrWhiteSpace(filename))
                {
                    return false;
                }

                // Rejects names that are all extension, such as ".symx", whose base name is empty.
                if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(filename)))
                {
                    return false;
                }

                if (ContainsInvalidFilenameCharacters(filename))
                {
                    return false;
                }

                // An existing file fails the check, so this path never overwrites a storage.
                if (File.Exists(fullFilename))
                {
                    return false;
                }
            }

            return true;
        }

        // True only when a filename is given and that file exists. Any exception during the check
        // yields false.
        public bool CanDeleteStorage(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return false;
            }

            var connectionStrings = connectionString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries)).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1], StringComparer.InvariantCultureIgnoreCase);
            if (connectionStrings.ContainsKey("filename"))
            {
                try
                {
                    if (!File.Exists(connectionStrings["filename"]))
                    {
                        return false;
                    }

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return false;
        }

        public bool CanOpenStorage(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return false;
            }

            var connectionStrings = connectionString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries)).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1], StringComparer.InvariantCultureIgnoreCase);
            if (connectionStrings.ContainsKey("filename"))
            {
                var filename = connectionStrings["filename"];

                // Without a context service or current context, context is null and a default
                // FileSystemBehaviour is built with it. File.Exists is evaluated at once and
                // passed to TryGet next to the behaviour query.
                var context = ServiceLocator.Current.GetService<IContextService>()?.Current;
                IFileSystemBehaviour fileSystemBehaviour = context?.Behaviours?.FileSystemBehaviour
                    ?? new Evvitor.Base.Framework.FrameworkServices.Services.FileSystemBehaviour(context, null);
                return fileSystemBehaviour.TryGet(b => b.Exists(filename), File.Exists(filename));
            }

            return false;
        }

        // Wraps the connection string in a builder that shows its Directory and Name values for
        // editing.
        public StorageConnectionStringBuilder CreateLocationConnectionStringBuilder(string connectionString)
        {
            var ret = new MemoryStorageLocationConnectionStringBuilder();

            ret.ConnectionString = connectionString;

            return ret;
        }

        // Even when the checks fail, an error is logged and creation still proceeds, with a free
        // file name when a filename was given.
        public IStorage CreateStorage(string connectionString)
        {
            if (!this.CanCreateStorage(connectionString))
            {
                if (!string.IsNullOrWhiteSpace(connectionString))
                {               
                    // Parsed again with the same split rules as CanCreateStorage, so any pair
                    // dropped there is also missing from the rebuilt string.
                    var connectionStrings = connectionString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries)).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1], StringComparer.InvariantCultureIgnoreCase);
                    if (connectionStrings.ContainsKey("filename"))
                    {
                        var filename = connectionStrings["filename"];
                        FileInfo oldFile = new FileInfo(filename);

                        // With "C:\d\plan.symx" taken, this tries "C:\d\plan_1.symx", then
                        // "plan_2", and so on until a free name is found.
                        var newFilename = this.GetRandomFilename(filename);
                        connectionStrings["filename"] = newFilename;

                        connectionString = string.Join(";", connectionStrings.Select(p => $"{p.Key}={p.Value}"));
                    }
                }

                // The same error is logged whichever check failed, including when no filename was
                // given at all.
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, Resources.NoCreateSinceExistsDesc);
            }

            return this.CreateOrOpenStorage(connectionString);
        }

        // Returns true when a filename is given, whether or not the file was there to delete, and
        // false when there is no filename key. Blank input throws instead.
        public bool DeleteStorage(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException(
                    "The specified connection string is null or empty or contains only whitespaces.",
                    "connectionString");
            }

            // Uses CommonUtility's parser rather than the local split used by the Can* methods.
            var connectionStrings = CommonUtility.ParseConnectionString(connectionString);
            if (connectionStrings.ContainsKey("filename"))
            {
                try
                {
                    if (File.Exists(connectionStrings["filename"]))
                    {
                        // Sends the file to the recycle bin instead of removing it for good, and
                        // shows only error dialogs.
                        FileSystem.DeleteFile(
                            connectionStrings["filename"],
                            UIOption.OnlyErrorDialogs,
                            RecycleOption.SendToRecycleBin);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    // Any failure from the existence test or the delete is wrapped, keeping the
                    // original exception and the file name.
                    throw new StorageDeleteException(
                        e,
                        "The file {0} cannot be deleted.",
                        connectionStrings["filename"]);
                }
            }

            return false;
        }

        public string GetDefaultSettings()
        {
            return string.Empty;
        }

        // Never throws from a failed open: both a failed check and an exception from construction
        // are logged, and null is returned.
        public IStorage OpenStorage(string connectionString)
        {
            IStorage storage = null;

            if (!this.CanOpenStorage(connectionString))
            {
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, "Cannot open storage");
            }
            else
            {
                try
                {
                    storage = this.CreateOrOpenStorage(connectionString);
                }
                catch (Exception e)
                {
                    LoggingUtility.LogException(e);
                }
            }

            return storage;
        }

        internal static bool ContainsInvalidFilenameCharacters(string value)
        {
            return _invalidCharsInFilenameTest.IsMatch(value);
        }

        private MemoryStorage CreateOrOpenStorage(string connectionString)
        {
            var connectionStrings = CommonUtility.ParseConnectionString(connectionString);
            // Set after parsing, so this value wins over anything the caller supplied under the
            // same key.
            connectionStrings[IsValueChangeTrackingEnabledPropertyKey] = bool.FalseString;

            return new MemoryStorage(connectionStrings);
        }

        /// <summary>
        /// Gets the filename, recursively.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="baseFilename">The basename.</param>
        /// <param name="extension">The extension.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>The follow up filename.</returns>
        private string GetFilename(DirectoryInfo directory, string baseFilename, string extension, int counter = 1)
        {
            var filename = Path.Combine(directory.FullName, string.Format("{0}_{1}{2}", baseFilename, counter, extension));

            // Each taken name costs one more recursive call with counter + 1, so the depth grows
            // with the number of existing numbered files.
            return File.Exists(filename) ? this.GetFilename(directory, baseFilename, extension, counter + 1) : filename;
        }

        /// <summary>
        /// Gets the random filename based on the specified basename by adding an underscore and a number to the basename.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns>Returns the randomly generated filename</returns>
        private string GetRandomFilename(string filename)
        {
            // Picks the first unused name numbered from 1 in the same folder, keeping the original
            // base name and extension.
            var fileInfo = new FileInfo(filename);
            return this.GetFilename(
                fileInfo.Directory,
                Path.GetFileNameWithoutExtension(filename),
                Path.GetExtension(filename),
                1);
        }
    }
}
