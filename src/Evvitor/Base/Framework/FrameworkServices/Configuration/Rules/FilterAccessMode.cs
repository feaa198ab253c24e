/*
 * Read is 1 and Write is 4, so ReadWrite is 5, and mode & Write tests for write access.
 */
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    [Flags]
    public enum FilterAccessMode
    {
        Read = 1 << 0,
        Write = 1 << 2,
        ReadWrite = Read | Write
    }
}
