/*
 * Asks the storage to recompute plain-text values and keywords for attributes of the Html data
 * type when it supports that command. The supported command types are queried first; if the query
 * fails or the command type is not listed, the operation returns false. Otherwise it returns true
 * only when the command succeeds and reports at least one changed entity.
 */
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class UpdatePlainTextValueAndKeyWords : CustomStorageOperationBase
    {
        private readonly IContext _context;

        public UpdatePlainTextValueAndKeyWords(IContext context, OperationSetting settings)
        {
            _context = context;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var query = new EntityQuerySupport();
            if (!storage.Execute(query))
            {
                return false;
            }
            var htmlAttributeTypes = _context.Method.AttributeTypesByDataType.GetValue(AttributeDataType.Html).CheckNull();
            if (query.SupportedCommandTypes.Contains(typeof(IUpdatePlainTextValueAndSetKeyWords)))
            {
                // The command receives the keys of every attribute type whose data type is Html.
                var command = new UpdatePlainTextValueAndSetKeyWordsCommand(htmlAttributeTypes.Select(a => a.Key));
                return storage.Execute(command) && command.ChangedEntitiesCount > 0;
            }
            return false;
        }
    }
}
