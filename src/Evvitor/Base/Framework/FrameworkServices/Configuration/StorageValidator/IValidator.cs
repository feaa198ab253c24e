/*
 * Validate checks one IStorage against a second, validator IStorage and yields a sequence of
 * OperationDataResult values typed on IValidator.
 */
using System.Collections.Generic;

using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageValidator
{
    public interface IValidator
    {
        IEnumerable<OperationDataResult<IValidator>> Validate(IStorage validatorStorage, IStorage storage);
    }
}
