namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
   /// <summary>
   /// Creation information of a file entity, with the file row's name, extension and MIME type; the
   /// file's data is not read with it.
   /// </summary>
   public class DbFileCreationInformation : DbEntityCreationInformation
   {
      #region Properties

      public string Extension { get; set; }

      public string MimeType { get; set; }

      public string Name { get; set; }

      #endregion Properties
   }
}
