using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;

using System.Collections.Generic;

namespace Evvitor.Plugin.XlsSerialization.XlsImport
{
  /// <summary>
  /// Shared settings for one import run; the post-processing maps collect entries across all rows
  /// and files.
  /// </summary>
  internal class ImportConfiguration
  {
    /// <summary>
    /// Creates an instance of <see cref="ImportConfiguration"/>.
    /// </summary>
    public ImportConfiguration()
    {
      // Sorted maps keep post-processing in ordinal key order; the maps are read-only properties,
      // so they live as long as this configuration.
      DeleteAttributePostProcessingMap = new SortedDictionary<string, DeleteAttributePostProcessing>();
      RelatedEntitiesPostProcessingMap = new SortedDictionary<string, RelatedEntityPostProcessing>();
    }

    public ContextToken ContextToken { get; set; }

    public SortedDictionary<string, DeleteAttributePostProcessing> DeleteAttributePostProcessingMap { get; }

    /// <summary>
    /// Gets the import file paths.
    /// </summary>
    /// <value>The import file paths.</value>
    public IEnumerable<string> ImportFilePaths { get; set; }

    /// <summary>
    /// Gets or sets from which side changes are preferred.
    /// </summary>
    /// <value>The side whose changes are preferred.</value>
    public PreferChangesFrom PreferChangesFrom { get; set; }

    public SortedDictionary<string, RelatedEntityPostProcessing> RelatedEntitiesPostProcessingMap { get; }

    /// <summary>
    /// Gets the report folder path.
    /// </summary>
    /// <value>The report folder path.</value>
    public string ReportFolderPath { get; set; }

    /// <summary>
    /// These are null while SourceContextToken is unset, and the data source is null without a
    /// facet view.
    /// </summary>
    public IContext SourceContext => SourceContextToken?.Context;
    public ContextToken SourceContextToken { get; set; }

    public IFacetViewDataSource SourceDataSource => SourceContextToken?.FacetView?.DataSource;
    public ContextToken TargetContextToken { get; set; }
    public IFacetViewDataSource TargetDataSource => TargetContextToken?.FacetView?.DataSource;
  }
}
