using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.BasicXml;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
  /// <summary>
  /// This storage operation creates a relation between 2 items in a specified storage.
  /// </summary>
  /// <example>
  /// &lt;!-- Makes an relation from specified source to target without origin key assignation. -->
  /// &lt;Operation type="Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations.BuildRelation"&gt;
  ///   &lt;Setting key="SourceKey" value="file1"/&gt;
  ///   &lt;Setting key="TargetKey" value="cluster1"/&gt;
  /// &lt;/&gt;
  /// </example>
  public class BuildRelation : CustomStorageOperationBase
  {
    private readonly string _sourceKey;
    private readonly string _targetKey;

    public BuildRelation(OperationSetting settings)
    {
      // Missing keys are kept as null here and rejected at run time instead of in the constructor.
      _sourceKey = settings.TryGetValue("SourceKey", out var setting) ? setting.Value : null;
      _targetKey = settings.TryGetValue("TargetKey", out setting) ? setting.Value : null;
    }

    /// <summary>
    /// Runs this operation.
    /// </summary>
    /// <returns>True in case of success; false otherwise.</returns>
    public override bool Run(IStorage context, ConverterOptions options)
    {
      // An incomplete configuration is reported as "no change" rather than raising an error.
      if (string.IsNullOrEmpty(_sourceKey) || string.IsNullOrEmpty(_targetKey))
      {
        return false;
      }

      // Both records are looked up by origin key, not primary key; a missing key yields whatever
      // the lookup returns for it, which is then used directly.
      var source = StorageUtility.LoadByOriginKey<IEntity>(context, _sourceKey);
      var target = StorageUtility.LoadByOriginKey<IEntity>(context, _targetKey);
      DataUtility.AddRelation(source, target);
      return true;
    }
  }
}
