/*
 * Command argument with no data of its own: only a fixed CommandType and a publicly write-only
 * SupportedCommandTypes.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    internal class UpdatePlainTextValueCommand : IUpdatePlainTextValueCommand
    {
        #region Constructors

        public UpdatePlainTextValueCommand()
        {
        }

        #endregion Constructors

        #region Properties

        public Type CommandType
        {
            get { return typeof(IUpdatePlainTextValueCommand); }
        }

        /// <summary>
        /// The getter is private and unused here, so an assigned value is kept but never exposed.
        /// </summary>
        public IEnumerable<Type> SupportedCommandTypes { private get; set; }
    }

    #endregion Properties
}
