namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
   using System;
   using System.Collections.Generic;

   /// <summary>
   /// <para>
   /// Class  DbEntityCreationInformation
   /// </para>
   /// </summary>
   public class DbEntityCreationInformation
   {
      #region Constructors

      public DbEntityCreationInformation()
      {
         this.Attributes = new List<DbAttributeCreationInformation>();
         this.PermissionRedirects = new List<(Guid EntityKey, string PermissionFlags)>();
      }

      #endregion Constructors

      #region Properties

      public List<DbAttributeCreationInformation> Attributes { get; }

      public Guid EntityKey { get; set; }

      /// <summary>
      /// <para>
      /// Gets the entity type of this entity. This is a string for easy extensibility in the future or to support different customer use cases.
      /// </para>
      /// </summary>
      public string EntityType { get; set; }

      /// <summary>
      /// <para>
      /// Kind as an integer.
      /// </para>
      /// </summary>
      public int KindValue { get; set; }

      public string OriginApp { get; set; }

      /// <summary>
      /// Every new instance starts with a random origin key, which stays in place unless a
      /// non-blank value is set.
      /// </summary>
      private string _originKey = Guid.NewGuid().ToString();

      public virtual string OriginKey
      {
         get => _originKey;
         set
         {
            // Blank values are ignored, keeping the generated key.
            if (!string.IsNullOrWhiteSpace(value))
            {
               _originKey = value;
            }
         }
      }

      public List<(Guid EntityKey, string PermissionFlags)> PermissionRedirects { get; }

      public Guid? ReleaseVersionEntityEntityKey { get; set; }

      public string Type { get; set; }

      #endregion Properties

      #region Methods

      /// <summary>
      /// Converts KindValue into the given enum type.
      /// </summary>
      public virtual TKind GetKind<TKind>() where TKind : struct, Enum, IConvertible
      {
         if (!typeof(TKind).IsEnum)
         {
            throw new ArgumentException("TKind must be an enumerated type.");
         }

         // An undefined value throws instead of giving an unnamed enum value; for example, 7 on an
         // enum with only 0 and 1 throws.
         if (!typeof(TKind).IsEnumDefined(KindValue))
         {
            throw new InvalidCastException($"The value {KindValue} is not convertible to the enumeration {typeof(TKind).FullName}");
         }

         return (TKind)Enum.ToObject(typeof(TKind), KindValue);
      }

      #endregion Methods
   }
}
