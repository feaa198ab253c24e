namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
    /// <summary>
    /// An entity that takes the rest of its state from the creation information it was read with,
    /// after the DbEntity constructor has set the key, attributes and permission redirects.
    /// </summary>
    public interface IEntityLoading<in TCreationInformation> where TCreationInformation : DbEntityCreationInformation
    {
        void Load(TCreationInformation creationInformation);
    }
}
