/*
 * Provides two static helpers for WPF code. One lets the current dispatcher drain its pending work
 * while the caller waits; the other tests whether a property value counts as blank.
 */
using System.Windows.Threading;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public static class ArchitectHelpers
    {
        public static void DoEventsEmulation()
        {
            //see http://stackoverflow.com/questions/4502037/where-is-the-application-doevents-in-wpf
            var frame = new DispatcherFrame();

            // Queues a Background-priority callback that ends the frame. PushFrame runs a nested
            // loop until that callback fires, so every queued item of higher priority, such as
            // input and rendering, runs first.
            Dispatcher.CurrentDispatcher.BeginInvoke(
                                                     DispatcherPriority.Background,
                                                     new DispatcherOperationCallback(
                                                                                     f =>
                                                                                     {
                                                                                         ((DispatcherFrame)f).Continue = false;

                                                                                         return null;
                                                                                     }), frame);
            Dispatcher.PushFrame(frame);
        }

        public static bool IsPropertyValueNullOrEmpty(object value)
        {
            // Only null and strings that are empty or whitespace count as blank, so an empty
            // collection or the number 0 returns false.
            if (value == null)
            {
                return true;
            }

            if (value is string && string.IsNullOrWhiteSpace((string)value))
            {
                return true;
            }

            return false;
        }
    }
}
