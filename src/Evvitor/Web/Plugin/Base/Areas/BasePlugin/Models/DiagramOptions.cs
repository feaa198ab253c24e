/*
 * Carries what a diagram view needs: navigation targets, shape infos and attachment links. The
 * shape count decides an optional client notification. The constructor rejects null arguments. It
 * then checks the maximum threshold before the warning threshold, so a count over both gets only
 * the stronger message. Over the maximum, it adds a warning notification and an Error log entry.
 * Over the warning threshold, it adds an information notification and a Warning log entry. Below
 * both, Notification stays null.
 */
using System.Collections.Generic;
using System.Diagnostics;

using Evvitor.Base;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    public class DiagramOptions
    {
        #region Constructors

        public DiagramOptions
            (NavigationTargetModel navigationTargets, Dictionary<string, ShapeInfo> shapeInfos
            , Dictionary<string, LinksValue> attachmentInfos, int shapeCount)
        {
            // Each of the three required arguments throws ParameterException when null, before any
            // threshold is checked.
            NavigationTargets = navigationTargets ?? throw new ParameterException("navigationTargets", ".ctor");
            ShapeInfos = shapeInfos ?? throw new ParameterException("shapeInfos", ".ctor");
            AttachmentInfos = attachmentInfos ?? throw new ParameterException("attachmentInfos", ".ctor");

            // The else-if keeps the two cases exclusive, so a count over the maximum never also
            // gets the warning-threshold message.
            if (DiagramHelper.ShapeCountMaximumThresholdReached(shapeCount))
            {
                Notification = new ClientNotificationInfo
                    (Resources.OpResult_NumberOfShapesMaximumExceeded
                    , Resources.UI_Label_FurtherInformation, Resources.OpResult_NumberOfShapesThresholdExceeded_Url
                    , 12000, NotificationType.Warning);

                // Logging is skipped when there is no current application or event log, while the
                // notification is still set.
                WebApplication.Current?.EventLog?.LogEvent(GetType(), TraceEventType.Error, 0
                    , Resources.OpResult_NumberOfShapesMaximumExceeded
                    + $"  {navigationTargets.OriginKey}): {shapeCount} Shapes");
            }
            else if (DiagramHelper.ShapeCountWarningThresholdReached(shapeCount))
            {
                Notification = new ClientNotificationInfo
                    (Resources.OpResult_NumberOfShapesThresholdExceeded
                    , Resources.UI_Label_FurtherInformation, Resources.OpResult_NumberOfShapesThresholdExceeded_Url
                    , 12000, NotificationType.Information);

                WebApplication.Current?.EventLog?.LogEvent(GetType(), TraceEventType.Warning, 0
                    , Resources.OpResult_NumberOfShapesThresholdExceeded
                    + $"  {navigationTargets.OriginKey}): {shapeCount} Shapes");
            }
        }

        #endregion Constructors

        #region Properties

        public Dictionary<string, LinksValue> AttachmentInfos { get; private set; }
        public NavigationTargetModel NavigationTargets { get; private set; }
        /// <summary>
        /// Null when neither shape-count threshold was reached; views must handle that case.
        /// </summary>
        public ClientNotificationInfo Notification { get; private set; }
        public Dictionary<string, ShapeInfo> ShapeInfos { get; private set; }

        #endregion Properties
    }
}
