/*
 * Describes a relation between a parent and a child entity type, with a mapping type, a mapping
 * entity type and a direction flag, and compares by value over all five properties.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework
{
    public class ParentRelation
    {
        public string ChildType { get; set; }

        public bool IsReverse { get; set; }

        public string MappingEntityType { get; set; }

        public RelationMappingType MappingType { get; set; }

        public string ParentType { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as ParentRelation;
            if (other == null)
            {
                return false;
            }
            // The string properties compare with ordinal ==, so names that differ only in case are
            // not equal.
            return (ChildType == other.ChildType) &&
                   (IsReverse == other.IsReverse) &&
                   (MappingEntityType == other.MappingEntityType) &&
                   (MappingType == other.MappingType) &&
                   (ParentType == other.ParentType);
        }

        public override int GetHashCode()
        {
            // Because ?? binds looser than +, a non-null ChildType alone decides the hash.
            // Otherwise IsReverse plus MappingEntityType is used, then MappingType plus ParentType
            // when that is null, then 0.
            return ChildType?.GetHashCode() ??
                   IsReverse.GetHashCode() + MappingEntityType?.GetHashCode() ?? MappingType.GetHashCode() + ParentType?.GetHashCode() ?? 0;
        }
    }
}
