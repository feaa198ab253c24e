using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// An <see cref="IAttributeSelectionFilter"/> to set the <see cref="Attribute.AttributeType.Multiple"/> where the selectable items come from a fix set of list.
    /// </summary>
    /// <seealso cref="IAttributeSelectionFilter" />
    public class RenameableHtmlTextStringsSelectionFilter : RenameablePlainTextStringsSelectionFilter
    {
        /// <summary>
        /// Gets the <see cref="TextFormat"/> to search for.
        /// </summary>
        protected override TextFormat Format => TextFormat.Html;
    }
}
