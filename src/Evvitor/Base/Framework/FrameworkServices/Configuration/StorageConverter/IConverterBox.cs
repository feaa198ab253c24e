/*
 * Exposes ConverterEntry items through one get-only SyncableLinkedList property, OrderedEntries.
 */
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public interface IConverterBox
    {
        SyncableLinkedList<ConverterEntry> OrderedEntries { get; }
    }
}
