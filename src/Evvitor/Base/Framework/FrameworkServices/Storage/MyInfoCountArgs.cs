/*
 * Holds the filters for a count: an assigned user, a day span and type string filters, plus the
 * Count value that is set with the result.
 */
using System;
using System.Collections.Generic;


namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    public class MyInfoCountArgs : IMyInfoCountArgs
    {
        public MyInfoCountArgs()
        {}

        public IUser AssignedTo { get; set; }

        public Type CommandType => typeof(IMyInfoCountArgs);

        public int Count { get; set; }

        public int DaySpan { get; set; }

        public IEnumerable<Type> SupportedCommandTypes { get; set; }

        public IEnumerable<string> TypeStringFilter { get; set; }
    }
}
