/*
 * Event data naming the context being closed, with a Cancel flag that handlers may set.
 */
using System;

namespace Evvitor.Base.Framework.Services.ContextService
{
    public class ContextCloseEventArgs : EventArgs, ICancelable
    {
        public ContextCloseEventArgs(IContext context)
         => Context = context;
        /// <inheritdoc />
        public bool Cancel { get; set; }

        /// <inheritdoc />
        public IContext Context { get; private set; }
    }
}
