/*
 * Task behaviour that passes its context and settings to TaskBehaviourBase and also keeps the
 * settings in a field of its own.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
    public class TaskBehaviour : TaskBehaviourBase
    {
        #region Fields

        private TaskBehaviourSetting _settings;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// The same settings object goes both to the base constructor and to _settings.
        /// </summary>
        public TaskBehaviour(IContext context, TaskBehaviourSetting settings)
                : base(context, settings) =>
            this._settings = settings;

        #endregion
    }
}
