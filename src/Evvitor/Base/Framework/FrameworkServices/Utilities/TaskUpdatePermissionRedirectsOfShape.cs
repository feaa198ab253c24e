/*
 * Permission-recalculation task that updates redirected permissions for one shape, given either
 * its old diagram or its old item. Each constructor checks its arguments, takes the facet from the
 * context's rules and captures the matching PermissionHelper call in a closure that Run executes.
 * The task refuses to combine with others and reports no queued items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Method <see cref="IEntityItem.SetParentId"/> needs permission updates for redirected permissions ( <c>PermissionHelper.UpdatePermissionRedirectsOfShape</c> ).
    /// </summary>
    internal class TaskUpdatePermissionRedirectsOfShape : TaskBasePermissionRecalculation
    {
        private readonly Action _runnable;

        /// <summary>
        /// The base constructor runs before the body, so DetermineFacet must handle a null context
        /// before the ParameterException checks below are reached.
        /// </summary>
        public TaskUpdatePermissionRedirectsOfShape(IShape shape, IDiagram oldDiagram, IContext context)
            : base(Enumerable.Empty<ProxyBase>(), context, DetermineFacet(shape, context), PermissionHelper.PermissionCalculationMode.OnlyRedirects)
        {
            if (context == null)
                throw new ParameterException("context", ".ctor");

            if (shape == null)
                throw new ParameterException("shape", ".ctor");

            _runnable = () => { RunUpdatePermissionRedirectsOfShape(shape, oldDiagram, context); };
        }

        public TaskUpdatePermissionRedirectsOfShape(IShape shape, IItem oldItem, IContext context)
            : base(Enumerable.Empty<ProxyBase>(), context, DetermineFacet(shape, context), PermissionHelper.PermissionCalculationMode.OnlyRedirects)
        {
            if (context == null)
                throw new ParameterException("context", ".ctor");

            if (shape == null)
                throw new ParameterException("shape", ".ctor");

            _runnable = () => { RunUpdatePermissionRedirectsOfShape(shape, oldItem, context); };
        }

        internal override int Order => 30;

        internal override PermissionCalculationQueue.PriorityCategory TaskPriority => PermissionCalculationQueue.PriorityCategory.Calculating;

        /// <summary>
        /// A new GUID on every read makes the key differ even between two reads of the same
        /// instance.
        /// </summary>
        protected override string TaskKey => $"{nameof(TaskUpdatePermissionRedirectsOfShape)}_{Guid.NewGuid()}";

        private static BusinessObjects.Facet DetermineFacet(IShape shape, IContext context)
        {
            if (context == null)
                return null;                 

            return context.Rules.DetermineFacet(shape);
        }

        private static void RunUpdatePermissionRedirectsOfShape(IShape shape, IDiagram oldDiagram, IContext context)
        {                
            // Only the diagram variant passes an explicit null permissionCalculationToken.
            PermissionHelper.RunUpdatePermissionRedirectsOfShape(shape, oldDiagram, context, permissionCalculationToken: null);            
        }

        private static void RunUpdatePermissionRedirectsOfShape(IShape shape, IItem oldItem, IContext context)
        {
            PermissionHelper.RunUpdatePermissionRedirectsOfShape(shape, oldItem, context);
        }

        /// <summary>
        /// Returning null declines combining with any other task.
        /// </summary>
        internal override TaskBasePermissionRecalculation CombineTask(TaskBasePermissionRecalculation otherTask)
        {            
            return null;
        }

        /// <summary>
        /// All work happens synchronously inside the captured PermissionHelper call; no follow-up
        /// items are queued.
        /// </summary>
        internal override void Run(out IEnumerable<PermissionCalculationQueueItemBase> queuedItems)
        {
            queuedItems = Enumerable.Empty<PermissionCalculationQueueItemBase>();
            _runnable();
        }
    }
}
