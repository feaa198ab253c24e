using System;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
  /// <summary>
  /// This converter responds to two different scenarios.
  ///
  /// <para>
  /// For an entity, with its attributes of particular culture as source, the converter sets these attribute to another
  /// storage artifact with a culture as target.
  /// </para>
  ///
  /// <para>
  /// In the scenario where the source culture is located in all entities of a storage, this converter behaves like a storage
  /// converter by itself and triggers a <see cref="IConvertCultureCommand"/> action in the context of a storage.
  /// </para>
  /// </summary>
  /// <example>
  /// &lt;!-- Converts all attributes of a storage from one culture to another by using a <see cref="IConvertCultureCommand"/> command. -->
  /// &lt;Operation type="Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations.ConvertCulture"&gt;
  ///   &lt;Setting key="SourceLcid" value="1033"/>
  ///   &lt;Setting key="TargetLcid" value="1033"/>
  /// &lt;/&gt;
  ///
  /// &lt;!-- Converts an entities’s attributes to a new culture. -->
  /// &lt;Entity Type="File"&gt;
  ///   &lt;Convert&gt;
  ///     &lt;Operation type="Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations.ConvertCulture"&gt;
  ///       &lt;Setting key="SourceLcid" value="1040"/> &lt;!-- Italian LCID -->
  ///       &lt;Setting key="TargetLcid" value="1031"/> &lt;!-- German LCID -->
  ///     &lt;/&gt;
  ///   &lt;/&gt;
  /// &lt;/&gt;
  /// </example>
  public class ConvertCulture : CustomOperationBase
  {
    /// <summary>
    /// Read once in the constructor; both stay 0 when no settings object is given, and nothing
    /// later checks for that.
    /// </summary>
    private readonly int _sourceLcid;
    private readonly int _targetLcid;

    public ConvertCulture(OperationSetting settings)
    {
      if (settings != null)
      {
        // Both keys are required whenever settings exist, so a partial configuration fails at load
        // time rather than during a run.
        if (!settings.TryGetValue("SourceLcid", out var setting))
        {
          throw new ArgumentException("Required settings was not provided: SourceLcid");
        }

        _sourceLcid = setting.ValueToInt();

        if (!settings.TryGetValue("TargetLcid", out setting))
        {
          throw new ArgumentException("Required settings was not provided: TargetLcid");
        }

        _targetLcid = setting.ValueToInt();
      }
    }

    public override bool Run(IEntity entity, ConverterOptions options)
    {
      // Passing null as the type filter selects attributes of every type, restricted to the source
      // culture only.
      var sourceAttributes = entity.GetAttributes(null, StorageUtility.YieldThis(new System.Globalization.CultureInfo(_sourceLcid)));
      // False tells the converter nothing changed for this entity.
      if (sourceAttributes.IsEmpty() || _sourceLcid == _targetLcid)
      {
        return false;
      }

      foreach (var attribute in sourceAttributes)
      {
        // The value is written under the target culture before the source row is deleted, so a
        // failure in between leaves a duplicate rather than losing the value.
        StorageUtility.SetAttributeValue(
          entity,
          attribute.Type,
          new System.Globalization.CultureInfo(_targetLcid),
          attribute.Value
        );
        // Source and target LCID differ here, so the row deleted is always the source row.
        entity.Storage.Delete(attribute.PrimaryKey);
      }

      return true;
    }

    public override bool Run(IStorage storage, ConverterOptions options)
    {
      var storageQuerySupport = new EntityQuerySupport();
      // The storage is first asked which commands it supports; the culture command is only sent
      // when it is listed.
      var ok = storage.Execute(storageQuerySupport);

      if (ok && storageQuerySupport.SupportedCommandTypes.Contains(typeof(IConvertCultureCommand)))
      {
        var command = new ConvertCultureCommand(_sourceLcid, _targetLcid);
        ok = storage.Execute(command);
        // Reports a change only when at least one entity was actually converted.
        return ok && command.ChangedEntitiesCount > 0;
      }
      else
      {
        throw new InvalidOperationException("The ConvertCulture converter on storage level can only run on storages which support IConvertCultureCommand");
      }
    }
  }
}
