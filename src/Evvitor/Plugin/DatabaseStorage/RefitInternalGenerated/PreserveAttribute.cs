/*
 * Declares an internal marker attribute that can be placed on classes, structs, enums, members,
 * interfaces and delegates; it has no behaviour and only carries two public boolean fields,
 * AllMembers and Conditional.
 */
namespace Evvitor.Plugin.DatabaseStorage.RefitInternalGenerated
{
   using System;

   #region Attributes
   [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
   [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate)]
   internal sealed class PreserveAttribute : System.Attribute
   {
      #region Fields
      public bool AllMembers;
      public bool Conditional;
      #endregion
   }
   #endregion
}
