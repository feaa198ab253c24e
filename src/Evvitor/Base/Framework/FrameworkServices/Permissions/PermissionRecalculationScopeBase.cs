/*
 * Lets permission recalculation tasks for a context be collected in a scope and run when the scope
 * is disposed, instead of being run at once. Each scope registers itself in a static dictionary
 * keyed by context id and managed thread id. TryAddTaskToCurrentCalculationScopeIfAny finds an
 * open scope for a task's context and either drops the task (ignoring scope) or hands it to
 * AddTask. Disposing closes the scope once, removes its entry, possibly restores its parent, and
 * only then evaluates what was collected. All dictionary access is done under a lock on the
 * dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
    public abstract class PermissionRecalculationScopeBase : IDisposable
    {
        /// <summary>
        /// Context id and thread id are captured before RegisterThisScope because both form the
        /// dictionary key it writes.
        /// </summary>
        protected PermissionRecalculationScopeBase(IContext context)
        {
            ContextId = context.Id;
            RegisterdManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            RegisterThisScope();
        }

        /// <summary>
        /// Set only when an open scope for the same context was found during registration;
        /// UnregisterClosedScope puts it back in the dictionary if it shares this scope's thread
        /// id.
        /// </summary>
        public PermissionRecalculationScopeBase ParentScope { get; private set; }




        internal string ContextId { get; }
        internal bool IsClosed { get; private set; }
        internal int RegisterdManagedThreadId { get; }
        /// <summary>
        /// Called from TryAddTaskToCurrentCalculationScopeIfAny while the dictionary lock is held.
        /// </summary>
        internal abstract void AddTask(TaskBasePermissionRecalculation calculationTask);

        /// <summary>
        /// Runs after the scope is closed and unregistered, so tasks raised during evaluation for
        /// this context are no longer collected by this scope.
        /// </summary>
        protected abstract void EvaluateCollectedTasks();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// True means the task was handled (collected or ignored); false means no open scope was
        /// found and the caller must handle it.
        /// </summary>
        internal static bool TryAddTaskToCurrentCalculationScopeIfAny(TaskBasePermissionRecalculation calculationTask, bool runSynchronously, int maxSyncRetries)
        {
            PermissionRecalculationScopeBase registeredScope;
            lock (_permissionCalculationScopeByContextIdAndManagedThreadId)
            {
                registeredScope = null;
                if (ThreadManager.Contains(false, threadId => _permissionCalculationScopeByContextIdAndManagedThreadId
                                     .TryGetValue((calculationTask.Context.Id, threadId), out registeredScope)))
                {
                    // A closed scope still found in the dictionary is treated as absent.
                    if (registeredScope?.IsClosed == false)
                    {
                        if (registeredScope is PermissionRecalculationIgnoringScope)
                            return true; // return true (handled this while ignoring it) :)

                        // A synchronous run with a finite retry budget cannot be deferred, so it
                        // throws: runSynchronously true with maxSyncRetries 0 throws, while -1 is
                        // collected.
                        if (runSynchronously && maxSyncRetries >= 0)
                            throw new PermissionCalculationTaskCombineException(
                                "synchronous permission recalculation " +
                                " with a finite number of retries" +
                                " is not possible within a recalculation deferring scope");

                        registeredScope.AddTask(calculationTask);
                        return true; // return true (handled by adding it to the scope)
                    }
                }
                // not (ThreadManager.Contains(...)) => return false;
                return false; // return false: no scope registered for given context and threadId => not handled use try next...
            }
        }

        #region Dispose ----------------------------------------
        protected virtual void Dispose(bool disposing)
        {
            // With disposing false the scope is neither unregistered nor evaluated.
            if (!disposing) return;
            // A second Dispose returns here, so collected tasks are evaluated at most once.
            if (IsClosed) return;
            // Closed before unregistering so UnregisterClosedScope sees this scope as closed when
            // it removes it.
            IsClosed = true;
            UnregisterClosedScope();
            EvaluateCollectedTasks();
        }

        #endregion Dispose -------------------------------------

        private void RegisterThisScope()
        {
            lock (_permissionCalculationScopeByContextIdAndManagedThreadId)
            {
                PermissionRecalculationScopeBase parentScopeOfThis = null;
                PermissionRecalculationScopeBase fetchedScope = null;
                if (ThreadManager.Contains(false, threadId => _permissionCalculationScopeByContextIdAndManagedThreadId
                                     .TryGetValue((ContextId, threadId), out fetchedScope)) &&
                    fetchedScope?.IsClosed == false)
                    parentScopeOfThis = fetchedScope;

                // This scope's own key always ends up pointing to it, overwriting any earlier
                // scope stored under the same context and thread.
                _permissionCalculationScopeByContextIdAndManagedThreadId
                    .AddOrUpdate(
                        (ContextId, RegisterdManagedThreadId),
                        _ => this,
                        (_, __) => this
                    );
                // The guard keeps a scope from becoming its own parent.
                if (parentScopeOfThis != null && this != parentScopeOfThis)
                    ParentScope = parentScopeOfThis;
            }
        }
        private void UnregisterClosedScope()
        {
            lock (_permissionCalculationScopeByContextIdAndManagedThreadId)
            {
                // The removed entry may be another scope under the same key; an open one is put
                // back unchanged, and only a closed one restores its parent, when the parent has
                // the same thread id and is still open.
                if (_permissionCalculationScopeByContextIdAndManagedThreadId
                    .TryRemove((ContextId, RegisterdManagedThreadId), out PermissionRecalculationScopeBase removedScope))
                {
                    if (!removedScope.IsClosed)
                    {
                        _permissionCalculationScopeByContextIdAndManagedThreadId
                            .TryAdd(
                                (removedScope.ContextId, removedScope.RegisterdManagedThreadId),
                                removedScope);
                    }
                    else if (removedScope.ParentScope?.RegisterdManagedThreadId == removedScope.RegisterdManagedThreadId
                          && removedScope.ParentScope?.IsClosed == false)
                    {
                        _permissionCalculationScopeByContextIdAndManagedThreadId
                            .TryAdd(
                                (removedScope.ParentScope.ContextId, removedScope.ParentScope.RegisterdManagedThreadId),
                                removedScope.ParentScope);
                    }
                }
            }
        }
        /// <summary>
        /// Shared by all scopes; lock statements on this instance serialize registration, lookup
        /// and removal.
        /// </summary>
        private static readonly ThreadsafeDictionary<(string ContextId, int ManagedThreadId), PermissionRecalculationScopeBase>
            _permissionCalculationScopeByContextIdAndManagedThreadId = new ThreadsafeDictionary<(string, int), PermissionRecalculationScopeBase>();
    }

}
