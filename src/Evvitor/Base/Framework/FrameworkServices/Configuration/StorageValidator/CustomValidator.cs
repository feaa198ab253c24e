/*
 * Validator entry that delegates to the validator instance created from its Settings. When there
 * are no settings or no instance, it yields no results instead of failing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageValidator
{
  public class CustomValidator : ValidatorEntry
  {
    [XmlElement("Settings")]
    [DefaultValue(null)]
    public ValidatorSetting Settings { get; set; }

    public override IEnumerable<OperationDataResult<IValidator>> Validate(IStorage validatorStorage, IStorage storage)
    {
      var validator = Settings?.GetInstance();
      if (validator != null)
        return validator.Validate(validatorStorage, storage);
      return Enumerable.Empty<OperationDataResult<IValidator>>();
    }
  }
}
