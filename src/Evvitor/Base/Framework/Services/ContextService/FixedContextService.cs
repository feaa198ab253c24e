/*
 * Context service that always reports the single context given at construction. CurrentRole calls
 * the role delegate on every read, and that delegate returns Viewer unless one is supplied. The
 * sys-admin context comes from a registered IContextService when there is one.
 */
using System;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;

namespace Evvitor.Base.Framework.Services.ContextService
{
    public class FixedContextService : IContextService
    {
        public IContext Current { get; }

        private readonly Func<Role> _role;

        public FixedContextService(IContext context)
            : this(context, () => Role.Viewer)
        {
        }

        public FixedContextService(IContext context, Func<Role> role)
        {
            Current = context;
            _role = role;

            // Fallback order: the context itself, then the base of a storage-collection context,
            // then two levels up from a storage context. If none of these is an ISysAdminContext,
            // the property is null.
            var sysAdminContext = ServiceLocator.Current.GetService<IContextService>()?.SysAdminContext
                                  // The Current context must also be the sysadminContext in a fixed service
                                  ?? context as ISysAdminContext
                                  ?? (context as IStorageCollectionContext)?.BaseContext as ISysAdminContext
                                  ?? (context as IStorageContext)?.BaseContext?.BaseContext as ISysAdminContext;

            SysAdminContext = sysAdminContext;
        }

        /// <inheritdoc />
        public ISysAdminContext SysAdminContext { get; }

        /// <inheritdoc />
        public Role CurrentRole => _role();

        /// <inheritdoc />
        public int Sequence => 1;

        /// <inheritdoc />
        public string ServiceName => "Fixed Context Service";
    }
}
