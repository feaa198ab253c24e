namespace Evvitor.Plugin.Document.Scapi
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;

    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Storage;
    using static Evvitor.Plugin.Document.Scapi.Parser;

    /// <summary>Implements the Evvitor Configuration API (SCAPI) Interpreter.</summary>
    /// <remarks>Use the static Run method to execute a template.</remarks>
    public sealed partial class Interpreter
    {
        #region Function calls

        /// <summary>Executes stringright.</summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The result.</returns>
        private static object __stringright(object[] parameterValues)
        {
            if (parameterValues.Length != 2)
            {
                throw new ArgumentException("The number of arguments must be 2. (stringright)");
            }

            // Unlike stringshort and stringtrim, a null first argument is not handled here:
            // ToString on null throws before this check, so the null test can only catch a
            // ToString override that returns null.
            string stringToEval = parameterValues[0].ToString();
            if (stringToEval == null)
            {
                return String.Empty;
            }

            int numberOfChars;
            // A count that does not parse as an integer, including a non-integral number such as
            // "2.5", makes the function return an empty string instead of throwing.
            if (!Int32.TryParse(parameterValues[1].ToString(), out numberOfChars))
            {
                return String.Empty;
            }

            // The sign of the count is ignored and the count is clamped to the string length.
            // Example: "abcdef" with 3 or -3 gives "def", and with 10 gives the whole "abcdef".
            return
                stringToEval.Substring(Math.Max(0, stringToEval.Length - Math.Abs(numberOfChars)), Math.Min(stringToEval.Length, Math.Abs(numberOfChars)));
        }

        /// <summary>Executes stringshort.</summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The result.</returns>
        private static object __stringshort(object[] parameterValues)
        {
            if (parameterValues.Length != 3)
            {
                throw new ArgumentException("The number of arguments must be 3. (stringshort)");
            }

            if (parameterValues[0] == null)
            {
                return null;
            }

            string stringToEval = parameterValues[0].ToString();
            // Convert.ToInt32 rounds a double to the nearest even integer, so a count of 2.5
            // becomes 2. A negative count makes Substring throw.
            int numberOfChars = Convert.ToInt32(parameterValues[1]);
            string termination = parameterValues[2].ToString();

            // The termination text is appended only when characters were actually cut. Example:
            // "abcdef" with 3 and "~" gives "abc~", while "abc" with 3 is returned unchanged.
            return (stringToEval.Length <= numberOfChars)
                       ? stringToEval
                       : stringToEval.Substring(0, numberOfChars) + termination;
        }

        /// <summary>Executes stringsplit.</summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The result.</returns>
        private static object __stringsplit(object[] parameterValues)
        {
            if (parameterValues.Length < 2)
            {
                throw new ArgumentException("The number of arguments must be 2 or more. (stringsplit)");
            }

            // Every argument after the first is a separator, so stringsplit("a;b,c", ";", ",")
            // splits on both characters.
            var stringSeparators = new string[parameterValues.Length - 1];
            for (int i = 0; i < stringSeparators.Length; i++)
            {
                stringSeparators[i] = parameterValues[i + 1].ToString();
            }

            // StringSplitOptions.None keeps empty entries, so "a;;b" split on ";" yields three
            // items with an empty middle one. A null source yields a list with one empty string.
            return new ArrayList((parameterValues[0] ?? string.Empty).ToString().Split(stringSeparators, StringSplitOptions.None));
        }

        /// <summary>Executes stringtrim.</summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The result.</returns>
        private static object __stringtrim(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException("The number of arguments must be 1. (stringtrim)");
            }

            if (parameterValues[0] == null)
            {
                return null;
            }

            return parameterValues[0].ToString().Trim();
        }

        /// <summary>Executes stringtrimellipsis.</summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The result.</returns>
        private static object __stringtrimellipsis(object[] parameterValues)
        {
            if (parameterValues.Length != 2 && parameterValues.Length != 3)
            {
                throw new ArgumentException("The number of arguments must be 2 or 3. (stringtrimellipsis)");
            }

            if (parameterValues[0] == null)
            {
                return string.Empty;
            }

            var text = parameterValues[0].ToString();
            var length = Convert.ToInt32(parameterValues[1]);
            // The ellipsis defaults to three dots when no third argument is given.
            var ellipse = parameterValues.Length == 3 ? parameterValues[2].ToString() : "...";

            // Length is measured after trimming, and the cut also applies to the trimmed text.
            // Example: "  hello world " with 5 gives "hello...".
            return text.Trim().Length <= length ? text.Trim() : text.Trim().Substring(0, length) + ellipse;
        }

        /// <summary>Executes sublistcontains.</summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The result.</returns>
        private static object __sublistcontains(object[] parameterValues)
        {
            if (parameterValues.Length != 3)
            {
                throw new ArgumentException("The number of arguments must be 3. (__sublistcontains)");
            }

            var list = parameterValues[0] as ArrayList;
            if (list == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to ArrayList. (__sublistcontains)");
            }

            // The position is a zero-based index into each inner list. Inner lists that are too
            // short are skipped rather than treated as an error.
            int position = Convert.ToInt32(parameterValues[1]);
            for (int index = 0; index < list.Count; index++)
            {
                var sublist = list[index] as ArrayList;
                if (sublist == null)
                {
                    throw new ArgumentException(string.Format("List element {0} is null or can't be converted to ArrayList. ({1})", index, "__sublistcontains"));
                }

                // Equals is called on the stored element, so a null element at that position
                // throws. Boxed values compare by type as well as value, so the integer 1 does not
                // match the double 1.0.
                if (position < sublist.Count && sublist[position].Equals(parameterValues[2]))
                {
                    return true; 
                }
            }

            return false;  
        }

        /// <summary>Executes sublistindex.</summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The result.</returns>
        private static object __sublistindex(object[] parameterValues)
        {
            if (parameterValues.Length != 3)
            {
                throw new ArgumentException("The number of arguments must be 3. (__sublistindex)");
            }

            var list = parameterValues[0] as ArrayList;
            if (list == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to ArrayList. (__sublistindex)");
            }

            // The search uses the same rules as sublistcontains but returns the index of the first
            // matching outer element, or -1 when nothing matches.
            int position = Convert.ToInt32(parameterValues[1]);
            for (int index = 0; index < list.Count; index++)
            {
                var sublist = list[index] as ArrayList;
                if (sublist == null)
                {
                    throw new ArgumentException(string.Format("List element {0} is null or can't be converted to ArrayList. ({1})", index, "__sublistindex"));
                }

                if (position < sublist.Count && sublist[position].Equals(parameterValues[2]))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>Executes the table of contents function call.</summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The result.</returns>
        private static object __toc(object[] parameterValues)
        {
            if (parameterValues.Length != 0)
            {
                throw new ArgumentException("The number of arguments must be 0. (toc)");
            }

            // The table of contents is wrapped in Pre so it can be distinguished from plain string
            // values.
            return new Pre(TableOfContents);
        }

        /// <summary>Executes the type function call.</summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The result.</returns>
        private static object __type(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException("The number of arguments must be 1. (type)");
            }

            // The order of these checks matters for entities that implement more than one
            // interface. The first match wins, so for example Folder takes precedence over Item.
            if (parameterValues[0] is IFolder)
            {
                return "Folder";
            }

            if (parameterValues[0] is IDiagram)
            {
                return "Diagram";
            }

            if (parameterValues[0] is IShape)
            {
                return "Shape";
            }

            if (parameterValues[0] is ILane)
            {
                return "Lane";
            }

            if (parameterValues[0] is IItem)
            {
                return "Item";
            }

            if (parameterValues[0] is bool)
            {
                return "Boolean";
            }

            if (parameterValues[0] is string)
            {
                return "String";
            }

            // Only these boxed numeric types count as numbers. Decimal, byte and unsigned types
            // fall through to "Unknown", as does null.
            if (parameterValues[0] is double || parameterValues[0] is float || parameterValues[0] is short || parameterValues[0] is int || parameterValues[0] is long)
            {
                return "Number";
            }

            return "Unknown";
        }
        #endregion

        /// <summary>Retrieves the value of a SCAPI variable encapsulated in a container object.</summary>
        /// <param name="variable">Must be <see cref="Parser.ParsedTemplate.VariableReference" /> or <see cref="VariableName" />.</param>
        /// <returns>The unwrapped value.</returns>
        /// <remarks>Not intended for regular SCAPI handling.</remarks>
        public object AccessValueForUnitTest(object variable)
        {
            Parser.ParsedTemplate.VariableReference variableReference = variable as Parser.ParsedTemplate.VariableReference;
            if (variableReference != null)
            {
                return GetVariableValue(variableReference.Name);
            }

            VariableName variableName = variable as VariableName;
            if (variableName != null)
            {
                return GetVariableValue(variableName.Name);
            }

            LoggingUtility.LogError(this._eventLog, EventClass.General, "Bad 'variable'. Unable to cast to 'Parser.ParsedTemplate.VariableReference' or 'NestedClasses.VariableName'.");
            return null;
        }

        /// <summary>Creates a SCAPI function call container object which can be evaluated by <see cref="ExecuteFunctionCallForUnitTest" />.</summary>
        /// <param name="functionName">The name of the SCAPI function being called.</param>
        /// <param name="param">Can be <see cref="Parser.ParsedTemplate.Expression" />, <see cref="VariableName" />, <see cref="String" />, <see cref="Int32" />, <see cref="Single" />, <see cref="Double" /> or <see cref="Boolean" /></param>
        /// <returns>The encapsulated function call.</returns>
        /// <remarks>Not intended for regular SCAPI handling.</remarks>
        public object CreateFunctionCallForUnitTest(string functionName, params object[] param)
        {
            // Parameters stays null when no arguments are passed, rather than becoming an empty
            // list.
            var call = new Parser.ParsedTemplate.FunctionCall { Name = functionName };
            // The index counts parameters only for the error message below.
            int index = 0;
            if (param != null && param.Length > 0)
            {
                call.Parameters = new List<Parser.ParsedTemplate.Expression>();
                foreach (var o in param)
                {
                    Parser.ParsedTemplate.Expression expression = o as Parser.ParsedTemplate.Expression;
                    if (expression != null)
                    {
                        call.Parameters.Add(expression);
                    }
                    else
                    {
                        VariableName variableName = o as VariableName;
                        if (variableName != null)
                        {
                            Parser.ParsedTemplate.VariableReference variableReference = new Parser.ParsedTemplate.VariableReference()
                            {
                                Name = variableName.Name
                            };
                            call.Parameters.Add(variableReference);
                        }
                        else
                        {
                            string text = o as string;
                            if (text != null)
                            {
                                Parser.ParsedTemplate.StringConstant constant = new Parser.ParsedTemplate.StringConstant()
                                {
                                    Value = text
                                };

                                call.Parameters.Add(constant);
                            }
                            else
                            {
                                if (o != null && (o is int || o is float || o is double))
                                {
                                    var constant = new Parser.ParsedTemplate.NumberConstant();
                                    if (o is int)
                                    {
                                        constant.Value = (int)o;
                                    }

                                    if (o is float)
                                    {
                                        constant.Value = (float)o;
                                    }

                                    if (o is double)
                                    {
                                        // A double is narrowed to float, so precision beyond
                                        // single precision is lost.
                                        constant.Value = (float)(double)o;
                                    }

                                    call.Parameters.Add(constant);
                                }
                                else
                                {
                                    if (o != null && o is bool)
                                    {
                                        Parser.ParsedTemplate.BooleanConstant constant = new Parser.ParsedTemplate.BooleanConstant()
                                        {
                                            Value = (bool)o
                                        };

                                        call.Parameters.Add(constant);
                                    }
                                    else
                                    {
                                        ArrayList dataList = o as ArrayList;
                                        if (dataList != null)
                                        {
                                            // An ArrayList cannot be written as a constant, so it
                                            // is stored under a freshly generated unique variable
                                            // name and passed by reference. These generated
                                            // variables stay in _variables after the call.
                                            Parser.ParsedTemplate.VariableReference variableReference = new Parser.ParsedTemplate.VariableReference()
                                            {
                                                Name = Guid.NewGuid().ToString("n")
                                            };

                                            _variables[variableReference.Name] = dataList;
                                            call.Parameters.Add(variableReference);
                                        }
                                        else
                                        {
                                            LoggingUtility.LogError(this._eventLog, EventClass.General, string.Format("Bad parameter {0}. Supported types are 'Parser.ParsedTemplate.Expression', 'string', 'int', 'float', 'double' and 'bool'.", index));
                                            // One unsupported parameter aborts the whole call, and
                                            // null is returned instead of a partial call. A null
                                            // element also ends up here.
                                            return null;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    index++;
                }
            }

            return call;
        }

        /// <summary>Executes a SCAPI function call.</summary>
        /// <param name="function">Must be a function call container object.</param>
        /// <param name="callDepth">The call depth corresponds to the amount of nested function calls.</param>
        /// <param name="currentPosition">The position within the template.</param>
        /// <param name="suppressOutput">The value specifies whether the interpreter will generate RTF output.</param>
        /// <param name="suppressParsing">The value specifies whether the interpreter will react on SCAPI directives.</param>
        /// <remarks>Not intended for regular SCAPI handling.</remarks>
        public object ExecuteFunctionCallForUnitTest(object function, int callDepth, ref int currentPosition, ref bool suppressOutput, ref bool suppressParsing)
        {
            Parser.ParsedTemplate.FunctionCall functionCall = function as Parser.ParsedTemplate.FunctionCall;
            if (functionCall == null)
            {
                LoggingUtility.LogError(this._eventLog, EventClass.General, "Bad 'function'. Unable to cast to 'Parser.ParsedTemplate.FunctionCall'.");
                return null;
            }

            return ExecuteFunctionCall(functionCall, callDepth, ref currentPosition, ref suppressOutput, ref suppressParsing);
        }

        /// <summary>Writes an event into the event log.</summary>
        /// <param name="eventType">The event type.</param>
        /// <param name="eventId">The identifier of the event.</param>
        /// <param name="messageTemplate">The message.</param>
        /// <param name="propertyValues">Additional parameters.</param>
        public void LogEvent(TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
        {
            if (this._eventLog != null)
            {
                this._eventLog.LogEvent(GetType(), eventType, EventClass.General, messageTemplate, propertyValues);
            }
        }

        /// <summary>Removes a SCAPI variable from <see cref="_variables" />.</summary>
        /// <param name="name">The variable name.</param>
        private void DropVariable(string name)
        {
            // Dropping a name that was never set is a no-op.
            if (this._variables.ContainsKey(name))
            {
                this._variables.Remove(name);
            }
        }

        /// <summary>Retrieves the correct version of the provided entity if applicable.</summary>
        /// <param name="entity">Is the element or element version.</param>
        /// <returns>The correct entity version based on the provided <see cref="ReleaseCycleBehaviourBase" />.</returns>
        private IEntity EnsureCorrectVersionEntity(IEntity entity)
        {
            // Entities that are neither element nor version containers are returned unchanged.
            if (!this._releaseCycleBehaviour.IsElementContainer(entity) && !_releaseCycleBehaviour.IsVersionContainer(entity))
            {
                return entity;
            }

            // When no last version is found, the original entity is returned, so the result is
            // never null for a non-null input.
            return this._releaseCycleBehaviour.GetLastVersionEntity(
                       entity,
                       this._contextToken.Role,
                       this._contextToken.User,
                       LastVersionStrategy.ReleasedOrLastInProcess,
                       false) ?? entity;
        }

        /// <summary>Evaluates an expression within a parsed SCAPI document.</summary>
        /// <param name="expression">The expression.</param>
        /// <param name="callDepth">The call depth of the expression.</param>
        /// <param name="currentPosition">The position of the expression within the document.</param>
        /// <param name="suppressOutput">The value specifies whether the interpreter will generate RTF output.</param>
        /// <param name="suppressParsing">The value specifies whether the interpreter will react on SCAPI directives.</param>
        /// <returns>The computed value of the expression.</returns>
        private object EvaluateExpression(Parser.ParsedTemplate.Expression expression, int callDepth, ref int currentPosition, ref bool suppressOutput, ref bool suppressParsing)
        {
            // Any exception while evaluating the expression is logged and turned into null, so
            // template errors do not abort the run at this level.
            try
            {
                var numberConstant = expression as Parser.ParsedTemplate.NumberConstant;
                if (numberConstant != null)
                {
                    return numberConstant.Value;
                }

                var stringConstant = expression as Parser.ParsedTemplate.StringConstant;
                if (stringConstant != null)
                {
                    return stringConstant.Value;
                }

                var booleanConstant = expression as Parser.ParsedTemplate.BooleanConstant;
                if (booleanConstant != null)
                {
                    return booleanConstant.Value;
                }

                var variableReference = expression as Parser.ParsedTemplate.VariableReference;
                if (variableReference != null)
                {
                    return GetVariableValue(variableReference.Name);
                }

                var functionCall = expression as Parser.ParsedTemplate.FunctionCall;
                if (functionCall != null)
                {
                    return ExecuteFunctionCall(functionCall, callDepth, ref currentPosition, ref suppressOutput, ref suppressParsing);
                }

                return null;
            }
            catch (Exception exception)
            {
                // The indentation of four spaces per call depth makes nested calls readable in the
                // verbose log.
                this.LogEvent(TraceEventType.Verbose, EventClass.General, "{0}{1} at {2} (so={3})", new string(' ', callDepth * 4), expression.ToTraceString(), currentPosition, suppressOutput);
                this.LogEvent(TraceEventType.Error, EventClass.General, Properties.Resources.Message_ErrorInExpression, expression.ToTraceString(), exception.Message);
                this.LogEvent(TraceEventType.Verbose, EventClass.General, "{0}", exception.StackTrace);
                return null;
            }
        }

        /// <summary>Substitutes RTF keywords and special chars for non-western cultures.</summary>
        /// <param name="s">The original string which should be replaced.</param>
        /// <param name="culture">The culture which includes the RTF replace logic.</param>
        /// <returns>The RTF compatible substituted value.</returns>
        internal static string RtfReplaceForNonWesternCultures(string s, CultureInfo culture)
        {
            // Only these cultures keep typographic quotes and the multiplication sign: German
            // (Germany), English (United States), English (United Kingdom), Spanish (traditional
            // sort) and French (France). Every other culture gets the replacements.
            if (culture.LCID != 1031 && culture.LCID != 1033 && culture.LCID != 2057 && culture.LCID != 1034 && culture.LCID != 1036)
            {
                // Replace typographic quotation marks and the multiplication sign by plain ASCII chars.
                s = s.Replace('\u201C', '\u0022').Replace('\u201D', '\u0022').Replace('\u201E', '\u0022').Replace('\u201F', '\u0022')
                     .Replace('\u275D', '\u0022').Replace('\u275E', '\u0022').Replace('\u2E42', '\u0022').Replace('\u301D', '\u0022').Replace('\u301E', '\u0022').Replace('\u301F', '\u0022').Replace('\uFF02', '\u0022')
                     .Replace('\u2018', '\u0027').Replace('\u2019', '\u0027').Replace('\u201A', '\u0027').Replace('\u201B', '\u0027')
                     .Replace('\u275B', '\u0027').Replace('\u275C', '\u0027').Replace('\u275F', '\u0027')
                     .Replace('\u00D7', '\u0078');

                // Replace custom chars from configuration.
                var keyChars = (System.Configuration.ConfigurationManager.AppSettings["Evvitor.Document.Manuals.RtfReplaceCharsForNonWesternCultures"] as string)?.ToCharArray();
                // When the setting is absent, keyChars is null and CheckNull is used so that no
                // characters are replaced. Each configured character is replaced by a space.
                foreach (var keyChar in LinqUtility.CheckNull<char>(keyChars))
                {
                    s = s.Replace(keyChar, ' ');
                }
            }

            return s;
        }

        /// <summary>Escapes a text for usage within an RTF document.</summary>
        /// <param name="s">The string which should be escaped.</param>
        /// <returns>The escaped version of the string, suitable for greater than 7-bit ASCII</returns>
        internal static string RtfEscape(string s)
        {
            // The culture-specific replacement has to happen before escaping, so that substituted
            // characters are escaped as well.
            s = RtfReplaceForNonWesternCultures(s, Culture);

            var sb = new StringBuilder();
            foreach (var c in s)
            {
                if (c == '\\')
                {
                    // Escape the actual backslash char.
                    sb.Append("\\\\");
                }
                else if (c == '{')
                {
                    // Escape the actual curly bracket char.
                    sb.Append("\\{");
                }
                else if (c == '}')
                {
                    // Escape the actual curly bracket char.
                    sb.Append("\\}");
                }
                else if (c > 255)
                {
                    // We have to escape chars out of range of codepage 1252 by writing their UTF-16 value.
                    switch (c)
                    {
                        // These characters are mapped to their single-byte codes in codepage 1252
                        // instead of the Unicode form.
                        case '\u20AC':
                            sb.Append("\\'80");
                            break;
                        case '\u201E':
                            sb.Append("\\'84");
                            break;
                        case '\u201C':
                            sb.Append("\\'93");
                            break;
                        case '\u00A3':
                            sb.Append("\\'a3");
                            break;
                        case '\u00A5':
                            sb.Append("\\'a5");
                            break;
                        default:
                            sb.AppendFormat("{{\\uc1 \\u{0}\\'20}}", Convert.ToUInt16(c));
                            break;
                    }
                }
                else if (c > 127)
                {
                    // Escape other values beyond 127 using hex codes.
                    if (c == '\u00A0')
                    {
                        // The non-breaking space is written as the RTF non-breaking space keyword.
                        sb.Append("\\~");
                    }
                    else
                    {
                        // Characters from 128 to 255 are written as two-digit hex bytes, for
                        // example 'é' (0xE9) becomes \'E9.
                        sb.AppendFormat("\\'{0:X2}", Convert.ToUInt16(c));
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }

            // \r\n is replaced first so that it produces a single paragraph rather than two. A
            // literal "\line " in the text appears as "\\line " after backslash escaping and is
            // turned back into a newline here.
            return sb.ToString().Replace("\r\n", RtfParagraph).Replace("\r", RtfParagraph).Replace("\n", RtfParagraph).Replace("\\\\line ", RtfNewline);
        }

        /// <summary>Interprets the SCAPI template.</summary>
        /// <param name="contextToken">The context of the engine.</param>
        /// <param name="parsedTemplate">The parsed representation of the input template.</param>
        /// <param name="context">The context entity.</param>
        /// <param name="outputFilePath">The file path for the result.</param>
        /// <param name="exportSettings">The various export settings.</param>
        internal static void Run(ContextToken contextToken, ParsedTemplate parsedTemplate, IEntity context, string outputFilePath, EvvitorDocumentExporter.ExportSettings exportSettings)
        {
            Run(contextToken, parsedTemplate, context, outputFilePath, exportSettings, null);
        }

        /// <summary>Interprets the SCAPI template.</summary>
        /// <param name="contextToken">The context of the engine.</param>
        /// <param name="parsedTemplate">The parsed representation of the input template.</param>
        /// <param name="context">The context entity.</param>
        /// <param name="outputFilePath">The file path for the result.</param>
        /// <param name="exportSettings">The various export settings.</param>
        /// <param name="eventLog">The event log to write to.</param>
        internal static void Run(ContextToken contextToken, ParsedTemplate parsedTemplate, IEntity context, string outputFilePath, EvvitorDocumentExporter.ExportSettings exportSettings, IEventLog eventLog)
        {
            // The writer is disposed after the run even when an exception escapes, which flushes
            // any partial output to the file.
            using (var writer = new StreamWriter(outputFilePath))
            {
                Run(contextToken, parsedTemplate, context, writer, exportSettings, eventLog);
            }
        }

        /// <summary>Interprets the SCAPI template.</summary>
        /// <param name="contextToken">The context of the engine.</param>
        /// <param name="parsedTemplate">The parsed representation of the input template.</param>
        /// <param name="context">The context entity.</param>
        /// <param name="writer">The stream to write the output to.</param>
        /// <param name="exportSettings">The various export settings.</param>
        /// <param name="eventLog">The event log to write to.</param>
        internal static void Run(ContextToken contextToken, ParsedTemplate parsedTemplate, IEntity context, StreamWriter writer, EvvitorDocumentExporter.ExportSettings exportSettings, IEventLog eventLog)
        {
            var engine = new Interpreter(contextToken, parsedTemplate.Culture, exportSettings.ImageFormat, exportSettings.DocumentContentFlags, eventLog, context?.Storage, exportSettings.ForceEmf, exportSettings.DownloadBaseUri, exportSettings.DocumentImageLogoLink, exportSettings.DocumentTitle);
            // The document content flags and the context and table variables must be set before
            // any element is processed, because tags may read them.
            engine.SetDocumentContentFlags(parsedTemplate);
            engine.SetVariableValue(parsedTemplate.ContextName, context);
            engine.SetVariableValue(FontTableEntries, parsedTemplate.FontTableEntries);
            engine.SetVariableValue(ColorTableEntries, parsedTemplate.ColorTableEntries);

            // These flags carry state across elements: each raw-text or tag step can change them
            // for the elements that follow.
            var suppressOutput = false;
            var suppressParsing = false;
            var suppressCleaning = false;

            for (var position = 0; position < parsedTemplate.Elements.Count; position++)
            {
                try
                {
                    var rawRtfElement = parsedTemplate.Elements[position] as Parser.ParsedTemplate.RawRtf;
                    if (rawRtfElement != null)
                    {
                        suppressCleaning = ParseRawRtf(writer, suppressOutput, suppressCleaning, rawRtfElement);
                        continue;
                    }

                    var tagElement = parsedTemplate.Elements[position] as Parser.ParsedTemplate.Tag;
                    if (tagElement != null)
                    {
                        // Position is passed by reference because a tag can move the loop, for
                        // example to jump over a block.
                        suppressCleaning = ParseTag(writer, engine, ref suppressOutput, ref suppressParsing, ref position, tagElement);
                    }
                }
                catch (Exception ex)
                {
                    if (eventLog != null)
                    {
                        eventLog.LogEvent(typeof(Interpreter), TraceEventType.Verbose, EventClass.General, "### EXCEPTION CONTEXT ###");
                        // Neighbouring elements are logged only when they exist, which keeps the
                        // index within range.
                        if (position > 0)
                        {
                            eventLog.LogEvent(typeof(Interpreter), TraceEventType.Verbose, EventClass.General, "Previous  element #{0}: {1}", position - 1, GetContextString(parsedTemplate.Elements[position - 1]));
                        }

                        eventLog.LogEvent(typeof(Interpreter), TraceEventType.Verbose, EventClass.General, "Errornous element #{0}: {1}", position, GetContextString(parsedTemplate.Elements[position]));
                        if (position < parsedTemplate.Elements.Count - 1)
                        {
                            eventLog.LogEvent(typeof(Interpreter), TraceEventType.Verbose, EventClass.General, "Following element #{0}: {1}", position + 1, GetContextString(parsedTemplate.Elements[position + 1]));
                        }

                        eventLog.LogEvent(typeof(Interpreter), TraceEventType.Verbose, EventClass.General, "{0}", ex.StackTrace);
                    }

                    // Any failure of a single element stops the whole run. The original exception
                    // is kept as the inner exception.
                    throw new Exception(string.Format(Properties.Resources.Message_InterpreterException, parsedTemplate.OriginalFilePath, position, GetContextString(parsedTemplate.Elements[position]), ex.Message), ex);
                }
            }
        }
    }
}
