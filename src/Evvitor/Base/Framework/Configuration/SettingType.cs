using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Evvitor.Base.Framework.Configuration
{
  /// <summary>
  /// Describes how a plugin <see cref="Setting"/> is edited: a base type (text, file-path,
  /// folder-path, option, selection, number), a sub type and named properties. Its text form is
  /// <c>base/sub;name=value;...</c> with escaped property values, e.g.
  /// <c>file-path/single-file;filter=Xml%7C*.xml;web=ImportFile</c>.
  /// </summary>
  public sealed class SettingType
  {
    /// <summary>
    /// Separates the paths of a file-path or folder-path value that holds several paths.
    /// </summary>
    private const char PathSeparator = '|';

    private const string WebProperty = "web";

    /// <summary>
    /// How a web client treats the setting: whether its file is uploaded by the user, offered
    /// for download, placed in a folder of the web server, or taken from the request.
    /// </summary>
    public enum WebHandlingType
    {
      None,
      Local,
      File,
      ImportFile,
      ExportFile,
      ByFilename,
      Upload,
      ForceUpload,
      UploadPath,
      Download,
      ForceDownload,
      DownloadPath,
      WebSaveFile,
      FromRequest,
      AllDrives,
      Discard
    }

    private SettingType(string baseType, string subType)
    {
      BaseType = baseType;
      SubType = subType;
      Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public string BaseType { get; }

    public string SubType { get; }

    public IDictionary<string, string> Properties { get; }

    public static SettingType CreateTextType(bool multiLine = false, string pattern = null)
    {
      return new SettingType("text", multiLine ? "multi-line" : "single-line").With("pattern", pattern);
    }

    public static SettingType CreateFilePathType(bool multiFilesAllowed, string baseFolderPath, string fileTypeFilter,
      WebHandlingType webHandlingType = WebHandlingType.None)
    {
      return new SettingType("file-path", multiFilesAllowed ? "multi-file" : "single-file")
        .With("base-folder", baseFolderPath)
        .With("filter", fileTypeFilter)
        .With(WebProperty, webHandlingType == WebHandlingType.None ? null : webHandlingType.ToString());
    }

    public static SettingType CreateFolderPathType(WebHandlingType webHandlingType = WebHandlingType.None)
    {
      return new SettingType("folder-path", "single-folder")
        .With(WebProperty, webHandlingType == WebHandlingType.None ? null : webHandlingType.ToString());
    }

    /// <summary>
    /// A yes/no option; with a selection name it is one of the options of that selection
    /// setting.
    /// </summary>
    public static SettingType CreateOptionType(string selection)
    {
      return new SettingType("option", "simple").With("selection", selection);
    }

    /// <summary>
    /// A selection among the option settings that name it; a multi selection allows several.
    /// </summary>
    public static SettingType CreateSelectionType(bool multiSelection)
    {
      return new SettingType("selection", multiSelection ? "multi" : "simple");
    }

    public static SettingType CreateNumberType(double minimum, double maximum)
    {
      return new SettingType("number", "simple")
        .With("min", minimum.ToString("R", CultureInfo.InvariantCulture))
        .With("max", maximum.ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reads the text form written by <see cref="ToString"/>; false for a blank text or one
    /// without a base type.
    /// </summary>
    public static bool TryParse(string text, out SettingType settingType)
    {
      settingType = null;
      if (string.IsNullOrWhiteSpace(text))
      {
        return false;
      }

      var parts = text.Split(';');
      var typeParts = parts[0].Trim().Split(new[] { '/' }, 2);
      if (string.IsNullOrEmpty(typeParts[0]))
      {
        return false;
      }

      var result = new SettingType(typeParts[0], typeParts.Length > 1 ? typeParts[1] : string.Empty);
      foreach (var part in parts.Skip(1))
      {
        var pair = part.Split(new[] { '=' }, 2);
        if (pair.Length != 2 || string.IsNullOrWhiteSpace(pair[0]))
        {
          return false;
        }

        result.Properties[pair[0].Trim()] = Uri.UnescapeDataString(pair[1].Trim());
      }

      settingType = result;
      return true;
    }

    /// <summary>
    /// The web handling of the setting; <see cref="WebHandlingType.None"/> when none is given.
    /// An unknown value is logged and read as None.
    /// </summary>
    public WebHandlingType GetWebHandlingType(IEventLog eventLog)
    {
      return TryGetWebHandlingType(eventLog, out var webHandlingType) ? webHandlingType : WebHandlingType.None;
    }

    /// <summary>
    /// True when the type names a known web handling; an unknown value is logged.
    /// </summary>
    public bool TryGetWebHandlingType(IEventLog eventLog, out WebHandlingType webHandlingType)
    {
      webHandlingType = WebHandlingType.None;
      if (!Properties.TryGetValue(WebProperty, out var value) || string.IsNullOrWhiteSpace(value))
      {
        return false;
      }

      if (Enum.TryParse(value, true, out webHandlingType) && Enum.IsDefined(typeof(WebHandlingType), webHandlingType))
      {
        return true;
      }

      eventLog?.LogEvent(typeof(SettingType), TraceEventType.Warning, 0, "Unknown web handling type '{0}' in setting type '{1}'.", value, this);
      webHandlingType = WebHandlingType.None;
      return false;
    }

    public override string ToString()
    {
      var text = new StringBuilder(BaseType);
      if (!string.IsNullOrEmpty(SubType))
      {
        text.Append('/').Append(SubType);
      }

      foreach (var property in Properties)
      {
        text.Append(';').Append(property.Key).Append('=').Append(Uri.EscapeDataString(property.Value));
      }

      return text.ToString();
    }

    /// <summary>
    /// Joins paths into one file-path setting value; blank paths are left out.
    /// </summary>
    public static string EncodeFilePaths(IEnumerable<object> filePaths)
    {
      return EncodePaths(filePaths);
    }

    public static string EncodeFolderPaths(IEnumerable<object> folderPaths)
    {
      return EncodePaths(folderPaths);
    }

    /// <summary>
    /// The paths of a file-path setting value; without <paramref name="multiFilesAllowed"/> the
    /// whole value is one path.
    /// </summary>
    public static IEnumerable<string> DecodeFilePaths(string value, bool multiFilesAllowed = true)
    {
      return DecodePaths(value, multiFilesAllowed);
    }

    public static IEnumerable<string> DecodeFolderPaths(string value, bool multiFoldersAllowed = true)
    {
      return DecodePaths(value, multiFoldersAllowed);
    }

    /// <summary>
    /// The first path of a file-path setting value, or null when it holds none.
    /// </summary>
    public static string DecodeFirstFilePath(string value, bool multiFilesAllowed = true)
    {
      return DecodePaths(value, multiFilesAllowed).FirstOrDefault();
    }

    public static string DecodeFirstFolderPath(string value)
    {
      return DecodePaths(value, true).FirstOrDefault();
    }

    private static string EncodePaths(IEnumerable<object> paths)
    {
      return string.Join(PathSeparator.ToString(), (paths ?? Enumerable.Empty<object>())
        .Select(p => p?.ToString().Trim())
        .Where(p => !string.IsNullOrEmpty(p)));
    }

    private static IEnumerable<string> DecodePaths(string value, bool multiple)
    {
      if (string.IsNullOrWhiteSpace(value))
      {
        return new List<string>();
      }

      return multiple
        ? value.Split(PathSeparator).Select(p => p.Trim()).Where(p => p.Length > 0).ToList()
        : new List<string> { value.Trim() };
    }

    private SettingType With(string name, string value)
    {
      if (value != null)
      {
        Properties[name] = value;
      }

      return this;
    }
  }
}
