/*
 * Declares, inside the partial PermissionHelper class, the modes in which permissions can be
 * calculated: fully, without redirects, or with redirects only.
 */
using System;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.RegularExpressions;


namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	#region Permission Helper

    public static partial class PermissionHelper
    {
        /// <summary>
        /// Full is the first member, so it is the default value (0) of an unassigned field of this
        /// enum type.
        /// </summary>
        public enum PermissionCalculationMode
        {
            Full,
            NoRedirects,
            OnlyRedirects
        }
    }

    #endregion Permission Helper
}
