namespace Evvitor.Base.Framework.Configuration
{
  /// <summary>
  /// A behaviour of a storage's context (release cycle, tasks, feedback, files, plugins, e-mail,
  /// widgets), created from its BehaviourSetting (see Behaviours).
  /// </summary>
  public interface IBehaviour
  {
  }
}
