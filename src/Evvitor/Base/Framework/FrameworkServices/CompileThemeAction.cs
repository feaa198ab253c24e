/*
 * Triggers compilation of the current context from a view action. The context is looked up once
 * through the service locator when the action is created and reused on every Execute. CanExecute
 * refuses only viewers, and Execute returns success without any view updates.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
    using System.Collections.Generic;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Services;
    using Evvitor.Base.Framework.Services.ContextService;

    /// <summary>
    /// Defines the compile theme view content action.
    /// </summary>
    /// <seealso cref="IViewContentAction"/>
    public class CompileThemeAction : IViewContentAction
    {
        private readonly IContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="CompileThemeAction" /> class.
        /// </summary>
        public CompileThemeAction()
        {
            // Is null when no IContextService is registered or it has no current context; later
            // changes to the current context are not picked up.
            _context = ServiceLocator.Current.GetService<IContextService>()?.Current;
        }

        /// <inheritdoc />
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // A null selection makes the comparison false, so the action counts as executable.
            if (selection?.Token.Role == Role.Viewer)
            {
                return false;
            }

            return true;
        }

        /// <inheritdoc />
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // Ignores the selection and the dialog result and compiles the context captured in the
            // constructor.
            _context.Compile();
            return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Success);
        }
    }
}
