/*
 * Lists the methods on the current call stack as "Namespace.Type.Method" strings, either lazily
 * through EnumerateStackTrace or as one numbered, joined string through GetStackTrace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static class ReflectionHelpers
    {
        /// <summary>
        /// Walks outward one frame at a time from index 1 and stops at the first index where
        /// GetMethod returns null, which is past the end of the stack. Only frames whose method
        /// equals skipUntilThisMethod are left out, and later frames are still yielded.
        /// </summary>
        public static IEnumerable<string> EnumerateStackTrace(MethodBase skipUntilThisMethod = null)
        {
            int framestoSkip = 1;
            MethodBase method;

            do
            {
                var frame = new StackFrame(framestoSkip);
                method = frame.GetMethod();
                if (method != null)
                {
                    if (skipUntilThisMethod == null || skipUntilThisMethod != method)
                    {
                        yield return string.Format("{0}.{1}", method.DeclaringType == null ? "" : method.DeclaringType.FullName, method.Name);
                    }
                }
                framestoSkip++;
            }
            while (method != null);
        }

        public static string GetStackTrace(string delimiter = ". ")
        {
            // Counts down from the list length minus one, after dropping the first two entries.
            // For example, five names give count 4, and the three kept names become "3. A. 2. B.
            // 1. C" with the default delimiter.
            var methods = EnumerateStackTrace(MethodBase.GetCurrentMethod())
                .ToList();

            var count = methods.Count() - 1;

            return String.Join(delimiter, methods.Skip(2)
                .Select((m) => new
                {
                    ID = --count,
                    Method = (m)
                })
                .Select((m) => string.Format("{0}. {1}", m.ID, m.Method))
                .ToArray());
        }
    }
}
