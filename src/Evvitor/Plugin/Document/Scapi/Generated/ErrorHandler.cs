using System.Collections.Generic;

namespace Evvitor.Plugin.Document.Scapi.Generated
{
    /// <summary>
    /// Collects the errors that the Scapi scanner and parser report while a template is read, each
    /// with the line and column of the token where it was found.
    /// </summary>
    internal sealed class ErrorHandler
    {
        internal ErrorHandler()
        {
            Errors = new List<Error>();
        }

        internal List<Error> Errors { get; private set; }

        internal void AddError(string message, int line, int column)
        {
            Errors.Add(new Error(message, line, column));
        }

        internal sealed class Error
        {
            internal Error(string message, int line, int column)
            {
                Message = message;
                Line = line;
                Column = column;
            }

            internal int Column { get; private set; }
            internal int Line { get; private set; }
            internal string Message { get; private set; }
        }
    }
}
