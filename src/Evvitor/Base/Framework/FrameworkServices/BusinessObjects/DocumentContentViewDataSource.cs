/*
 * Inherits all element handling unchanged from its base data source, and differs only in reporting
 * itself as non-hierarchical.
 */
namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    using Framework.Method;
    using Configuration;
    using Configuration.Rules;
    using Utilities;
    using Storage;

    public class DocumentContentViewDataSource : ElementsDataSource
    {
        /// <summary>
        /// The settings go straight to the base constructor, which does all the setup.
        /// </summary>
        public DocumentContentViewDataSource(SettingsBase settings) : base(settings)
        {
        }

        /// <summary>
        /// Content is shown as a flat list.
        /// </summary>
        public override bool IsHierarchical => false;
    }
}
