namespace Evvitor.Base.OfficeUtilities
{
  /// <summary>
  /// Utility to handle path string of specific type.
  /// </summary>
  public static class PathUtility
    {
    #region Methods

    /// <summary>
    /// Cleans the file name.
    /// </summary>
    /// <param name="fileName">Name of the file.</param>
    /// <returns>Clean file name</returns>
    public static string CleanFileName(string fileName)
      {
      // Umlauts and sharp s are spelled out and path, punctuation, space and line-break characters
      // become underscores; dots and other characters are kept. Throws on a null name.
      return fileName
        .Replace("ä", "ae")
        .Replace("Ä", "Ae")
        .Replace("ö", "oe")
        .Replace("Ö", "Oe")
        .Replace("ü", "ue")
        .Replace("Ü", "Ue")
        .Replace("ß", "ss")
        .Replace(@"/", "_")
        .Replace(@"\", "_")
        .Replace(":", "_")
        .Replace("*", "_")
        .Replace("?", "_")
        .Replace("!", "_")
        .Replace(";", "_")
        .Replace(",", "_")
        .Replace("_", "_")
        .Replace(" ", "_")
        .Replace("[", "_")
        .Replace("]", "_")
        .Replace("(", "_")
        .Replace(")", "_")
        .Replace("\"", "_")
        .Replace("'", "_")
        .Replace("\"", "_")
        .Replace("\r\n", "_")
        .Replace("\r", "_")
        .Replace("\n", "_")
        .Replace("\t", "_");
      }


    public static string CleanFileNameUsingStrongerEscaping(string fileName)
      {
      var input = CleanFileName(fileName);

      // Repeated until no double dot remains, since a single pass turns "..." into "..". Example:
      // "a....b" becomes "a..b" then "a.b".
      while (input.Contains(@".."))
        {
        input = input.Replace(@"..", @".");
        }

      // `&` is still accepted in path, so we force replace it as well
      input = input.Replace("&", "_");
      return input;
      }

    #endregion
    }
}
