/*
 * Five kinds of element a mapping can target; Folder is zero.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public enum ElementMappingType
    {
        Folder,
        Diagram,
        Item,
        User,
        UserGroup
    }
}
