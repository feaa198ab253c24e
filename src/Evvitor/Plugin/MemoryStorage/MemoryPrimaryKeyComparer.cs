/*
 * Orders keys by a Guid, then by an attribute type, then by culture. Attribute keys contribute
 * their entity's Guid and display keys their shape's Guid, so plain keys, attribute keys and
 * display keys sharing that Guid sort next to each other. MemoryPrimaryKey delegates CompareTo and
 * Equals here, and the sorted dictionaries in MemoryTransaction rely on this order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using Evvitor.Base.Framework;

namespace Evvitor.Plugin.MemoryStorage
{
  [Serializable()]
  internal sealed class MemoryPrimaryKeyComparer : IComparer<MemoryPrimaryKey>
  {
    int IComparer<MemoryPrimaryKey>.Compare(MemoryPrimaryKey left, MemoryPrimaryKey right)
    {
      return Compare(left, right);
    }

    internal static int Compare(MemoryPrimaryKey left, MemoryPrimaryKey right)
    {
      Guid leftGuid = Guid.Empty;
      string leftType = null;
      CultureInfo leftCulture = null;

      // A null key keeps Guid.Empty and null type and culture. For an attribute of entity E with
      // type "Name" and culture en-US, the values taken are E's id, "Name" and en-US, not the
      // attribute key's own InternalId.
      if (left != null)
      {
        if (left is MemoryAttributePrimaryKey)
        {
          MemoryAttributePrimaryKey elem = left as MemoryAttributePrimaryKey;
          leftGuid = elem.EntityKey.InternalId;
          leftType = elem.Type;
          leftCulture = elem.Culture;
        }
        else if (left is MemoryAttributeDisplayPrimaryKey)
        {
          MemoryAttributeDisplayPrimaryKey elem = left as MemoryAttributeDisplayPrimaryKey;
          leftGuid = elem.ShapeKey.InternalId;
          leftType = elem.Type;
        }
        else
        {
          leftGuid = left.InternalId;
        }
      }


      Guid rightGuid = Guid.Empty;
      string rightType = null;
      CultureInfo rightCulture = null;

      if (right != null)
      {
        if (right is MemoryAttributePrimaryKey)
        {
          MemoryAttributePrimaryKey elem = right as MemoryAttributePrimaryKey;
          rightGuid = elem.EntityKey.InternalId;
          rightType = elem.Type;
          rightCulture = elem.Culture;
        }
        else if (right is MemoryAttributeDisplayPrimaryKey)
        {
          MemoryAttributeDisplayPrimaryKey elem = right as MemoryAttributeDisplayPrimaryKey;
          rightGuid = elem.ShapeKey.InternalId;
          rightType = elem.Type;
        }
        else
        {
          rightGuid = right.InternalId;
        }
      }

      // The Guid decides first; the type and the culture only break ties between keys that belong
      // to the same owner.
      int result = leftGuid.CompareTo(rightGuid);
      if (result == 0)
      {
        // Culture-sensitive, case-sensitive comparison; a null type sorts before any non-null
        // type, so a plain key sorts ahead of its owner's attribute keys.
        result = string.Compare(leftType, rightType, false);
        if (result == 0)
        {
          // Cultures sharing an LCID are separated by an ordinal comparison of their names.
          if (leftCulture != null && rightCulture != null)
          {
            result = leftCulture.LCID.CompareTo(rightCulture.LCID);
            if (result == 0)
            {
              result = string.CompareOrdinal(leftCulture.Name, rightCulture.Name);
            }
          }
          else
          {
            // Display and plain keys have no culture on either side; both hash codes are then 0
            // and the keys compare equal.
            result = RuntimeHelpers.GetHashCode(leftCulture) - RuntimeHelpers.GetHashCode(rightCulture);
          }
        }
      }

      return result;
    }
  }
}
