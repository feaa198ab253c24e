namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Describes a class representing setting for feedback in the current context. Extends <see cref="BehaviourSetting"/>
    /// </summary>
    public class FeedbackBehaviourSetting : BehaviourSetting
    {
    }
}
