/*
 * Exposes one read-only TypeName string that names a SQL type.
 */
namespace Evvitor.Plugin.DatabaseStorage.SqlServer
{
    public interface ISqlTypeName
    {
        string TypeName { get; }
    }
}
