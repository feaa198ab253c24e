/*
 * A diagram shapes data source that can never change anything: every proxy reports read-only, and
 * changing a parent, consolidating, copying, inserting, moving and removing are all refused. The
 * access override, by contrast, always grants access, so shapes stay visible while locked.
 */
namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

    public class ReadOnlyDiagramShapesDataSource : DiagramShapesDataSource
    {
        public ReadOnlyDiagramShapesDataSource(SettingsBase settings) : base(settings)
        {
        }

        public override bool IsReadOnly(ContextToken token, ProxyBase proxy)
        {
            return true;
        }

        protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected override bool CanConsolidateInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected override bool CanCopyInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type)
        {
            return false;
        }

        protected override bool CanMoveInternal(ContextToken token, ProxyBase proxy, MoveAction moveAction)
        {
            return false;
        }

        /// <summary>
        /// Returns a definite false rather than null, so removal is refused outright.
        /// </summary>
        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        /// <summary>
        /// Granting access here keeps the shapes viewable even though every edit operation above is
        /// denied.
        /// </summary>
        protected override bool OverrideCanAccess(ContextToken token, ProxyBase proxy)
        {
            return true;
        }
    }
}
