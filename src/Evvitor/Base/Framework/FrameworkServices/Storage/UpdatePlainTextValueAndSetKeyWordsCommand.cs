/*
 * Command argument carrying the attribute types to be treated as HTML, with ChangedEntitiesCount
 * as a settable result.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    internal class UpdatePlainTextValueAndSetKeyWordsCommand : IUpdatePlainTextValueAndSetKeyWords
    {
        public UpdatePlainTextValueAndSetKeyWordsCommand(IEnumerable<string> htmlAttributeTypes)
        {
            HtmlAttributeTypes = htmlAttributeTypes;
        }

        public int ChangedEntitiesCount { get; set; }

        public Type CommandType
        {
            get { return typeof(IUpdatePlainTextValueAndSetKeyWords); }
        }

        public IEnumerable<string> HtmlAttributeTypes { get; }

        /// <summary>
        /// The setter discards its value and there is no getter, so any assigned list is dropped.
        /// </summary>
        IEnumerable<Type> ICommandArgs.SupportedCommandTypes
        {
            set { }
        }
    }
}
