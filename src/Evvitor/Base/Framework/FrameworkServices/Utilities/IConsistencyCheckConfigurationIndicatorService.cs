namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
  /// <summary>
  /// Simple switch/check/trigger for consistency checks where only the consistency check configurations with *_EVVITOR keys will be used.
  /// If false this switch is still useful for calculating Kpis. When Kpis are collected its calculated for consistency checks.
  /// </summary>
  public interface IConsistencyCheckConfigurationIndicatorService
  {
    /// <summary>
    /// Specifies if only consistency checks should be executed that fully belong to evvitor with keys *_EVVITOR.
    /// Keys of consistency checks that belong to third parties are ignored.
    /// If set to false consistency checks of all keys are executed.
    /// </summary>
    /// <value>
    ///   <c>true</c> if executed [only evvitor configurations]; otherwise, <c>false</c>.
    /// </value>
    bool ExecutedOnlyEvvitorConfigurations { get; }
  }
}
