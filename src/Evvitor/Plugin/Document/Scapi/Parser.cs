/*
 * Turns an RTF template into a list of parsed elements and answers questions about that list.
 * ParseTemplate wraps the input in a PreParsedRtfStream and feeds it through a Generated.Scanner
 * into a Generated.Parser, together with an ErrorHandler and an export culture. It returns the
 * parser's ParsedTemplate only when parsing succeeds. ParsedTemplate keeps an ordered list of
 * Element objects (raw RTF, and tags whose Code is an expression tree), and its properties derive
 * settings from the first context, prefix or suffix function call in that list.
 * FilterElementContent and FieldPredicateProvider select elements and field values by runtime type
 * name and field name through reflection, and Pre wraps a string callers may edit with Replace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Evvitor.Plugin.Document.Scapi.Generated;

namespace Evvitor.Plugin.Document.Scapi
{
    internal static class Parser
    {
        /// <summary>
        /// Returns the text of the parameter at nIndex when functionCall is a
        /// ParsedTemplate.FunctionCall. A StringConstant yields its raw Value without quotes, and
        /// any other expression is converted with ToString(). A non-FunctionCall argument, or an
        /// index outside 0..Count-1, gives null; for a call with three parameters, both -1 and 3
        /// return null.
        /// </summary>
        internal static string ExtractFunctionCallParamName(object functionCall, int nIndex)
        {
            if (!(functionCall is ParsedTemplate.FunctionCall))
                return null;

            // The upper bound is Count - 1, so an empty parameter list rejects every index,
            // including 0.
            if (nIndex < 0 || nIndex > (functionCall as ParsedTemplate.FunctionCall).Parameters.Count - 1)
                return null;

            ParsedTemplate.Expression threshholdConstExpr = (functionCall as ParsedTemplate.FunctionCall).Parameters[nIndex];
            if (threshholdConstExpr is ParsedTemplate.StringConstant)
                return (threshholdConstExpr as ParsedTemplate.StringConstant).Value;
            
            return threshholdConstExpr.ToString();
        }

        /// <summary>
        /// Parses the template at templateFilePath. The FileStream opened here goes into the
        /// PreParsedRtfStream, and the using block disposes that wrapper on every exit path,
        /// including when Parse fails or throws.
        /// </summary>
        internal static ParsedTemplate ParseTemplate(string templateFilePath, CultureInfo exportCulture, out List<ErrorHandler.Error> errors)
        {
            using (PreParsedRtfStream preParsingStream = new PreParsedRtfStream(new FileStream(templateFilePath, FileMode.Open, FileAccess.Read)))
            {
                ErrorHandler errorHandler = new ErrorHandler();
                // The scanner reads from the pre-parsing wrapper, not from the FileStream
                // directly.
                Generated.Parser parser = new Generated.Parser(new Generated.Scanner(preParsingStream), errorHandler, exportCulture);
                // errors is assigned before Parse runs, so the caller receives the handler's
                // Errors list even when the method returns null.
                errors = errorHandler.Errors;

                // The font and color table entries are taken from the pre-parsing stream and set
                // on the parser's ParsedTemplate before Parse is called, so a returned template
                // already carries them.
                parser.ParsedTemplate.FontTableEntries = preParsingStream.FontTableEntries;
                parser.ParsedTemplate.ColorTableEntries = preParsingStream.ColorTableEntries;

                // Only a successful parse hands back the template; on failure the method returns
                // null and the caller has only errors to go on.
                if (parser.Parse())
                {
                    // Set only on success; until then the constructor's empty string stays in
                    // place.
                    parser.ParsedTemplate.OriginalFilePath = templateFilePath;
                    return parser.ParsedTemplate;
                }
                return null;
            }
        }
        /// <summary>
        /// Follows the same steps as the path overload but reads a stream supplied by the caller.
        /// templateFilePath only fills OriginalFilePath, and the stream is handed to the
        /// PreParsedRtfStream that this using block disposes.
        /// </summary>
        internal static ParsedTemplate ParseTemplate(Stream templateFileStream, string templateFilePath, CultureInfo exportCulture, out List<ErrorHandler.Error> errors)
        {
            using (PreParsedRtfStream preParsingStream = new PreParsedRtfStream(templateFileStream))
            {
                ErrorHandler errorHandler = new ErrorHandler();
                Generated.Parser parser = new Generated.Parser(new Generated.Scanner(preParsingStream), errorHandler, exportCulture);
                errors = errorHandler.Errors;

                parser.ParsedTemplate.FontTableEntries = preParsingStream.FontTableEntries;
                parser.ParsedTemplate.ColorTableEntries = preParsingStream.ColorTableEntries;

                if (parser.Parse())
                {
                    parser.ParsedTemplate.OriginalFilePath = templateFilePath;
                    return parser.ParsedTemplate;
                }
                return null;
            }
        }

        /// <summary>
        /// Reads the template through a PreParsedRtfStream and writes the resulting bytes to
        /// writeToFilePath, one byte at a time, so the output holds what the scanner is fed in
        /// ParseTemplate. FileMode.Create overwrites an existing target file.
        /// </summary>
        internal static void WritePreParsedTemplateFile(string preParseFilePath, string writeToFilePath)
        {
            using (Stream templateFileStream = new PreParsedRtfStream(new FileStream(preParseFilePath, FileMode.Open, FileAccess.Read)))
            {
                using (FileStream fileOutputStream = new FileStream(writeToFilePath, FileMode.Create))
                {
                    int readByte;
                    // ReadByte returns -1 at the end of the stream, which ends the loop; any other
                    // value is in 0..255, so the byte cast loses nothing.
                    while ((readByte = templateFileStream.ReadByte()) != -1)
                    {
                        fileOutputStream.WriteByte((byte)readByte);
                    }
                }
            }
        }

        /// <summary>
        /// Copies readFromFilePath to writeToFilePath unchanged, byte by byte, creating or
        /// truncating the target. Unlike WritePreParsedTemplateFile, no PreParsedRtfStream sits
        /// between the two files.
        /// </summary>
        internal static void WriteThroughTemplateFile(string readFromFilePath, string writeToFilePath)
        {
            using (FileStream fileInputStream = new FileStream(readFromFilePath, FileMode.Open, FileAccess.Read))
            {
                using (FileStream fileOutputStream = new FileStream(writeToFilePath, FileMode.Create))
                {
                    int readByte;
                    while ((readByte = fileInputStream.ReadByte()) != -1)
                    {
                        fileOutputStream.WriteByte((byte)readByte);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a FieldPredicate that tests an object for a runtime field named _fieldName and,
        /// when _fieldValue is given, compares that field's ToString() text with it. The delegate
        /// type matches the predicate parameter of FilterElementContent and
        /// ValidateFilterElementContent.
        /// </summary>
        internal class FieldPredicateProvider
        {
            private readonly string _fieldName;
            private readonly string _fieldValue;

            public FieldPredicateProvider(string fieldName, string fieldValue)
            {
                _fieldName = fieldName;
                _fieldValue = fieldValue;
            }

            private FieldPredicateProvider() { }


            public FieldPredicate Predicate
            {
                // Each read returns a new delegate bound to this instance, so every delegate from
                // one provider tests the same name and value.
                get { return new FieldPredicate(FieldPredicateImplementation); }
            }

            private bool FieldPredicateImplementation(object element)
            {

                // A null element and a blank field name never match.
                if (element == null)
                {
                    return false;
                }
                if (string.IsNullOrWhiteSpace(_fieldName))
                {
                    return false;
                }

                // Names are compared ordinally and case-sensitively. The field must match exactly
                // once, so a name that matches no field, or several fields, gives false.
                IEnumerable<FieldInfo> fields = element.GetType().GetRuntimeFields().Where(f => f.Name.Equals(_fieldName));
                if (fields != null && fields.Count() == 1)
                {
                    // A blank _fieldValue turns the test into a pure existence check: any object
                    // that has the field matches, whatever the field holds.
                    if (string.IsNullOrWhiteSpace(_fieldValue))
                    {
                        return true;
                    }
                    else
                    {
                        object foundObject = fields.ToArray()[0].GetValue(element);
                        // A null field value stays null, and _fieldValue.Equals(null) is false, so
                        // a null field matches only in the blank-value case above.
                        string foundValue = foundObject != null ? foundObject.ToString() : null;

                        // The comparison uses the ToString() text of the field, ordinal and
                        // case-sensitive; for example, an int field holding 3 matches "3" but not
                        // "03".
                        if (_fieldValue.Equals(foundValue))
                        {
                            return true;
                        }

                        return false;
                    }
                }
                return false;
            }

            /// <summary>
            /// Signature of the test passed as predicate to FilterElementContent and
            /// ValidateFilterElementContent; it receives the element or the field content as a
            /// plain object.
            /// </summary>
            public delegate bool FieldPredicate(object element);
        }


        /// <summary>
        /// Result of a parse: the ordered element list plus the font and color tables, culture and
        /// source path, with read-only properties that derive settings from tags in Elements. The
        /// nested classes form the element and expression tree stored in Elements, and
        /// IParametric.AddExpression attaches a child expression to a tag or a function call.
        /// </summary>
        internal sealed class ParsedTemplate
        {
            private List<string> _fontTableEntries;
            private string _prefix;
            private string _suffix;

            /// <summary>
            /// Starts with an empty element list and an empty path, so a template with no elements
            /// still gives defaults: Unknown context class, empty prefix and suffix, null context
            /// name and null attribute filter, and empty type-filter arrays. ColorTableEntries and
            /// FontTableEntries stay null until set.
            /// </summary>
            internal ParsedTemplate(CultureInfo culture)
            {
                OriginalFilePath = string.Empty;
                _prefix = string.Empty;
                _suffix = string.Empty;
                Elements = new List<Element>();
                Culture = culture;
            }

            public List<string> ColorTableEntries { get; set; }
            public List<string> FontTableEntries { get { return _fontTableEntries; } set { _fontTableEntries = value; } }
            public string OriginalFilePath { get; set; }

            /// <summary>
            /// Looks at the first tag whose code is a function call named exactly "context" and
            /// builds an AttributeValueFilter from a createattributecomparer(name, option, value)
            /// call among that call's third and later parameters. The inner name is matched
            /// case-insensitively through ToLower and needs exactly three parameters, typed
            /// StringConstant, NumberConstant and StringConstant. When several calls qualify the
            /// last one wins, because the loop keeps overwriting filter.
            /// </summary>
            internal AttributeValueFilter ContextAttributeValueFilter
            {
                get
                {
                    foreach (Element element in Elements)
                    {
                        Tag tag = element as Tag;
                        if (tag != null)
                        {
                            FunctionCall functionCall = tag.Code as FunctionCall;
                            if (functionCall != null && functionCall.Name == "context")
                            {
                                // Parameters 0 and 1 hold the context name and class (see
                                // ContextName and ContextClass), so two or fewer leave nothing to
                                // scan; break leaves the loop and null is returned.
                                if (functionCall.Parameters.Count <= 2)
                                {
                                    break;
                                }

                                AttributeValueFilter filter = null;
                                for (int i = 2; i < functionCall.Parameters.Count; i++)
                                {
                                    if (functionCall.Parameters[i] is FunctionCall)
                                    {
                                        FunctionCall innerFunctionCall = functionCall.Parameters[i] as FunctionCall;
                                        if (innerFunctionCall != null && innerFunctionCall.Name.ToLower().Equals("createattributecomparer") && innerFunctionCall.Parameters.Count == 3)
                                        {
                                            StringConstant attributeName = innerFunctionCall.Parameters[0] as StringConstant;
                                            if (attributeName != null)
                                            {
                                                NumberConstant attributeFilterOption = innerFunctionCall.Parameters[1] as NumberConstant;
                                                if (attributeFilterOption != null)
                                                {
                                                    StringConstant attributeValue = innerFunctionCall.Parameters[2] as StringConstant;
                                                    if (attributeValue != null)
                                                    {
                                                        // Name and value are trimmed, the template's Culture
                                                        // is passed along, and the int cast truncates the
                                                        // float option toward zero, so 2.9 becomes 2.
                                                        filter = new AttributeValueFilter(attributeName.Value.Trim(), (int)attributeFilterOption.Value, attributeValue.Value.Trim(), Culture);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                return filter;
                            }
                        }
                    }
                    return null;
                }
            }

            /// <summary>
            /// Reads the string constants among the first context call's third and later parameters
            /// and splits the black filter on commas and semicolons. Only the whole string is
            /// trimmed, not the pieces, and empty pieces are kept: " A, B;;C " becomes "A", " B",
            /// "" and "C". No context call, or one with two or fewer parameters, gives an empty
            /// array. Fewer than two string constants, or an empty black string after trimming,
            /// gives null.
            /// </summary>
            internal string[] ContextBlackTypeFilter
            {
                get
                {
                    foreach (Element element in Elements)
                    {
                        Tag tag = element as Tag;
                        if (tag != null)
                        {
                            FunctionCall functionCall = tag.Code as FunctionCall;
                            if (functionCall != null && functionCall.Name == "context")
                            {
                                if (functionCall.Parameters.Count <= 2)
                                {
                                    break;
                                }

                                string whiteTypeFilter = null;
                                string blackTypeFilter = null;


                                for (int i = 2; i < functionCall.Parameters.Count; i++)
                                {
                                    if (functionCall.Parameters[i] is StringConstant)
                                    {
                                        // The first string seen is reserved for the white filter,
                                        // and each later string overwrites blackTypeFilter, so
                                        // only the last one survives; for example, "A", "B", "C"
                                        // give "C" as the black filter.
                                        if (whiteTypeFilter == null)
                                        {
                                            whiteTypeFilter = ((StringConstant)functionCall.Parameters[i]).Value;
                                            whiteTypeFilter = whiteTypeFilter.Trim();
                                        }
                                        else
                                        {
                                            blackTypeFilter = ((StringConstant)functionCall.Parameters[i]).Value;
                                            blackTypeFilter = blackTypeFilter.Trim();
                                        }
                                    }
                                }
                                string[] typeFilter = null;
                                if (!string.IsNullOrEmpty(blackTypeFilter))
                                {
                                    typeFilter = blackTypeFilter.Split(new Char[] { ',', ';' });
                                }
                                return typeFilter;
                            }
                        }
                    }

                    return new string[] { }; // empty array to be safe - this is usually iterated using "foreach"
                }
            }

            /// <summary>
            /// Maps the second parameter of the first context call to a context class. Matching is
            /// exact per spelling: only the listed forms such as "Folder", "FOLDER" and "IFolder"
            /// are recognised, so "folder" gives Unknown, and Node has no I-prefixed form. A
            /// missing or non-string second parameter also gives Unknown.
            /// </summary>
            internal TemplateContextClass ContextClass
            {
                get
                {
                    foreach (Element element in Elements)
                    {
                        Tag tag = element as Tag;
                        if (tag != null)
                        {
                            FunctionCall functionCall = tag.Code as FunctionCall;
                            if (functionCall != null && functionCall.Name == "context")
                            {
                                if (functionCall.Parameters.Count <= 1 || !(functionCall.Parameters[1] is StringConstant))
                                {
                                    break;
                                }
                                switch (((StringConstant)functionCall.Parameters[1]).Value)
                                {
                                    case "IFolder":
                                    case "Folder":
                                    case "FOLDER":
                                        return Parser.ParsedTemplate.TemplateContextClass.Folder;
                                    case "Node":
                                    case "NODE":
                                        return Parser.ParsedTemplate.TemplateContextClass.Node;
                                    case "IDiagram":
                                    case "Diagram":
                                    case "DIAGRAM":
                                        return Parser.ParsedTemplate.TemplateContextClass.Diagram;
                                    case "IItem":
                                    case "Item":
                                    case "ITEM":
                                        return Parser.ParsedTemplate.TemplateContextClass.Item;
                                    case "IShape":
                                    case "Shape":
                                    case "SHAPE":
                                        return Parser.ParsedTemplate.TemplateContextClass.Shape;
                                    default:
                                        return Parser.ParsedTemplate.TemplateContextClass.Unknown;
                                }
                            }
                        }
                    }
                    return TemplateContextClass.Unknown;
                }
            }

            /// <summary>
            /// Returns the name of the variable given as the first parameter of the first context
            /// call. A missing first parameter, or one that is not a VariableReference such as a
            /// quoted string, gives null, as does a template without a context call.
            /// </summary>
            internal string ContextName
            {
                get
                {
                    foreach (Element element in Elements)
                    {
                        Tag tag = element as Tag;
                        if (tag != null)
                        {
                            FunctionCall functionCall = tag.Code as FunctionCall;
                            if (functionCall != null && functionCall.Name == "context")
                            {
                                if (functionCall.Parameters.Count <= 0 || !(functionCall.Parameters[0] is VariableReference))
                                {
                                    break;
                                }
                                return ((VariableReference)functionCall.Parameters[0]).Name;
                            }
                        }
                    }
                    return null;
                }
            }

            /// <summary>
            /// Returns the first string constant among the first context call's third and later
            /// parameters, trimmed and split on commas and semicolons; for example, "Class;Actor"
            /// gives "Class" and "Actor". With more than two parameters but no string, or an empty
            /// string after trimming, the result is null. Without a context call, or with two or
            /// fewer parameters, it is an empty array.
            /// </summary>
            internal string[] ContextWhiteTypeFilter
            {
                get
                {
                    foreach (Element element in Elements)
                    {
                        Tag tag = element as Tag;
                        if (tag != null)
                        {
                            FunctionCall functionCall = tag.Code as FunctionCall;
                            if (functionCall != null && functionCall.Name == "context")
                            {
                                if (functionCall.Parameters.Count <= 2)
                                {
                                    break;
                                }

                                string whiteTypeFilter = null;
                                for (int i = 2; i < functionCall.Parameters.Count; i++)
                                {
                                    // The whiteTypeFilter == null test keeps only the first string
                                    // constant; ContextBlackTypeFilter takes the black filter from
                                    // the strings after it.
                                    if (functionCall.Parameters[i] is StringConstant && whiteTypeFilter == null)
                                    {
                                        whiteTypeFilter = ((StringConstant)functionCall.Parameters[i]).Value;
                                        whiteTypeFilter = whiteTypeFilter.Trim();
                                    }
                                }
                                string[] typeFilter = null;
                                if (!string.IsNullOrEmpty(whiteTypeFilter))
                                {
                                    typeFilter = whiteTypeFilter.Split(new Char[] { ',', ';' });
                                }
                                return typeFilter;
                            }
                        }
                    }

                    return new string[] { }; // empty array to be safe - this is usually iterated using "foreach"
                }
            }

            internal CultureInfo Culture { get; private set; }
            /// <summary>
            /// Every derived property walks this list in order and acts only on the first tag with
            /// the matching function name, so reordering elements can change the derived settings.
            /// </summary>
            internal List<Element> Elements { get; private set; }

            /// <summary>
            /// Returns the text of the first prefix call's single string parameter, untrimmed. Any
            /// other parameter shape on that first call stops the search and gives an empty string,
            /// even when a later prefix call is well formed.
            /// </summary>
            internal string FileNamePrefix
            {
                get
                {
                    foreach (Element element in Elements)
                    {
                        Tag tag = element as Tag;
                        if (tag != null)
                        {
                            FunctionCall functionCall = tag.Code as FunctionCall;
                            if (functionCall != null && functionCall.Name == "prefix")
                            {
                                if (functionCall.Parameters.Count != 1 || !(functionCall.Parameters[0] is StringConstant))
                                {
                                    break;
                                }
                                return ((StringConstant)functionCall.Parameters[0]).Value;
                            }
                        }
                    }
                    return string.Empty;
                }
            }

            /// <summary>
            /// Works like FileNamePrefix but for the first call named "suffix", with the same rule
            /// that a malformed first call ends the search with an empty string.
            /// </summary>
            internal string FileNameSuffix
            {
                get
                {
                    foreach (Element element in Elements)
                    {
                        Tag tag = element as Tag;
                        if (tag != null)
                        {
                            FunctionCall functionCall = tag.Code as FunctionCall;
                            if (functionCall != null && functionCall.Name == "suffix")
                            {
                                if (functionCall.Parameters.Count != 1 || !(functionCall.Parameters[0] is StringConstant))
                                {
                                    break;
                                }
                                return ((StringConstant)functionCall.Parameters[0]).Value;
                            }
                        }
                    }
                    return string.Empty;
                }
            }

            /// <summary>
            /// Returns elements whose short runtime type name equals elementTypeName, which
            /// defaults to ExecTag. Without fieldName the matching elements themselves are
            /// returned. With fieldName, that field is read by reflection from each match and its
            /// value is kept only if ValidateFilterElementContent accepts it, so the list then
            /// holds field values rather than elements. For example, "RawRtf" with fieldName
            /// "Value" and fieldValueTypeName "String" collects the raw RTF strings. A blank
            /// elementTypeName gives an empty list.
            /// </summary>
            internal static List<object> FilterElementContent(List<Element> sourceCollection, string elementTypeName = "ExecTag", string fieldName = null, string fieldValueTypeName = null, FieldPredicateProvider.FieldPredicate predicate = null)
            {
                List<Object> filteredResults = new List<object>();
                if (string.IsNullOrWhiteSpace(elementTypeName))
                {
                    return filteredResults;
                }

                foreach (Element element in sourceCollection)
                {
                    if (element.GetType().Name.Equals(elementTypeName))
                    {
                        if (string.IsNullOrWhiteSpace(fieldName))
                        {
                            filteredResults.Add(element);
                        }
                        else
                        {
                            IEnumerable<FieldInfo> fields = element.GetType().GetRuntimeFields().Where(f => f.Name.Equals(fieldName));
                            // A field that is missing, or matched more than once, is skipped
                            // without notice.
                            if (fields != null && fields.Count() == 1)
                            {
                                Object foundContent = fields.ToArray()[0].GetValue(element);
                                if (ValidateFilterElementContent(foundContent, fieldValueTypeName, predicate))
                                {
                                    filteredResults.Add(foundContent);
                                }
                            }
                        }
                    }
                }

                return filteredResults;
            }

            /// <summary>
            /// Accepts any non-null content when no type name is given. Otherwise the content's
            /// short runtime type name must equal fieldValueTypeName, and a supplied predicate must
            /// also return true. The predicate is ignored whenever fieldValueTypeName is blank.
            /// </summary>
            internal static bool ValidateFilterElementContent(Object content, string fieldValueTypeName = null, FieldPredicateProvider.FieldPredicate predicate = null)
            {
                if (content == null)
                {
                    return false;
                }
                if (string.IsNullOrWhiteSpace(fieldValueTypeName))
                {
                    return true;
                }
                else if (content.GetType().Name.Equals(fieldValueTypeName))
                {
                    if (predicate != null)
                    {
                        if (predicate(content))
                        {
                            return true;
                        }
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// ToStringRepresentation writes lowercase "true" or "false", while the trace string
            /// goes through bool.ToString and reads "True" or "False".
            /// </summary>
            [DebuggerDisplay("BooleanConst (Value={Value})")]
            internal sealed class BooleanConstant : ConstantExpression
            {
                internal bool Value;

                public override string ToStringRepresentation()
                {
                    return (Value ? "true" : "false");
                }

                internal override string ToTraceString()
                {
                    return "boolean const=" + Value.ToString(CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// Common base for literal expressions; it adds no members of its own.
            /// </summary>
            internal abstract class ConstantExpression : Expression
            {
            }

            [DebuggerDisplay("EchoTag (Flags={Flags}, Code={Code})")]
            internal sealed class EchoTag : Tag
            {
                /// <summary>
                /// Renders the code expression and, when Flags is not null, appends a space and the
                /// flags. Code is dereferenced, so it must have been set through AddExpression
                /// before rendering.
                /// </summary>
                public override string ToStringRepresentation()
                {
                    return Flags != null ? Code.ToStringRepresentation() + " " + Flags : Code.ToStringRepresentation();
                }
            }

            internal abstract class Element
            {
                public abstract string ToStringRepresentation();
            }

            /// <summary>
            /// Renders exactly like EchoTag; the two differ only by type, which
            /// FilterElementContent matches by name, and "ExecTag" is its default.
            /// </summary>
            [DebuggerDisplay("ExecTag (Flags={Flags}, Code={Code})")]
            internal sealed class ExecTag : Tag
            {
                public override string ToStringRepresentation()
                {
                    return Flags != null ? Code.ToStringRepresentation() + " " + Flags : Code.ToStringRepresentation();
                }
            }

            /// <summary>
            /// ToStringRepresentation renders template syntax, and ToTraceString gives a labelled
            /// form such as "number const=1.5".
            /// </summary>
            internal abstract class Expression
            {
                public abstract string ToStringRepresentation();
                internal abstract string ToTraceString();
            }

            [DebuggerDisplay("FunctionCall (Name={Name}, Parameters={Parameters})")]
            internal sealed class FunctionCall : Expression, IParametric
            {
                /// <summary>
                /// Appends parameters in the order they arrive. The field initializer already
                /// creates the list, so the null check matters only if Parameters was set to null.
                /// </summary>
                void IParametric.AddExpression(Expression expression)
                {
                    if (Parameters == null)
                    {
                        Parameters = new List<Expression>();
                    }

                    Parameters.Add(expression);
                }

                public override string ToStringRepresentation()
                {
                    // For Name "context" with a VariableReference ctx and a StringConstant Item,
                    // this renders context(ctx, "Item").
                    return Name + "(" + string.Join(", ",Parameters.Select(p => p.ToStringRepresentation())) + ")";
                }

                internal override string ToTraceString()
                {
                    return "function call=" + Name;
                }

                internal string Name;
                /// <summary>
                /// The list is created up front, so the Count checks in ParsedTemplate's properties
                /// also work on calls without arguments.
                /// </summary>
                internal List<Expression> Parameters = new List<Expression>();
            }

            [DebuggerDisplay("NumberConst (Value={Value})")]
            internal sealed class NumberConstant : ConstantExpression
            {
                internal float Value;

                public override string ToStringRepresentation()
                {
                    // Formats with the current culture, so 1.5 may render as "1,5", whereas
                    // ToTraceString always uses the invariant culture.
                    return Value.ToString();
                }

                internal override string ToTraceString()
                {
                    return "number const=" + Value.ToString(CultureInfo.InvariantCulture);
                }
            }

            [DebuggerDisplay("RawRtf (Value={Value})")]
            internal sealed class RawRtf : Element
            {
                public override string ToStringRepresentation()
                {
                    // Returns the stored text unchanged; Value starts as an empty string rather
                    // than null.
                    return Value;
                }

                internal string Value = String.Empty;
            }

            [DebuggerDisplay("StringConst (Value={Value})")]
            internal sealed class StringConstant : ConstantExpression
            {
                public override string ToStringRepresentation()
                {
                    // '"' is a char, and adding a char to a string concatenates text, so Item
                    // becomes "Item" with quotes.
                    return '"' + Value + '"';
                }

                internal override string ToTraceString()
                {
                    return "string const=" + Value;
                }

                internal string Value = string.Empty;
            }

            internal abstract class Tag : Element, IParametric
            {
                /// <summary>
                /// A tag holds one expression; a second AddExpression call throws
                /// InvalidOperationException instead of replacing Code.
                /// </summary>
                void IParametric.AddExpression(Expression expression)
                {
                    if (Code != null)
                        throw new InvalidOperationException();
                    Code = expression;
                }

                internal Expression Code;
                /// <summary>
                /// Optional text appended after the code when rendering; null means none.
                /// </summary>
                internal string Flags;
            }

            [DebuggerDisplay("VariableRef (Name={Name})")]
            internal sealed class VariableReference : Expression
            {
                public override string ToStringRepresentation()
                {
                    return Name;
                }

                internal override string ToTraceString()
                {
                    return "variable ref=" + Name;
                }

                internal string Name;
            }

            /// <summary>
            /// Lets a container take child expressions without knowing its concrete type: Tag
            /// stores one, and FunctionCall appends to its parameter list. Both implement it
            /// explicitly, so AddExpression is reachable only through the interface.
            /// </summary>
            internal interface IParametric
            {
                void AddExpression(Expression expression);
            }

            /// <summary>
            /// Values returned by ContextClass. Unknown is the first member and so also the enum's
            /// default value.
            /// </summary>
            internal enum TemplateContextClass
            {
                Unknown,
                Folder,
                Node,
                Diagram,
                Item,
                Shape
            } 
        }
    }

    /// <summary>
    /// Holds a preformatted string that only internal code can supply at construction; after that,
    /// Replace is the only way to change it.
    /// </summary>
    public sealed class Pre
    {
        internal Pre(string preformatted) 
        {
            Preformatted = preformatted;
        }

        public string Preformatted { get; private set; }

        /// <summary>
        /// Calls the equivalent of "String.Replace" - but for the "Preformatted" string. 
        /// </summary>
        /// <param name="oldValue">The string to be replaced in the "Preformatted" string.</param>
        /// <param name="newValue">The new value replacing the old value.</param>
        public void Replace(string oldValue, string newValue)
        {
            // String.Replace returns a new string, so the result is stored back. A null oldValue
            // throws ArgumentNullException, an empty one throws ArgumentException, and a null
            // Preformatted throws NullReferenceException.
            Preformatted = Preformatted.Replace(oldValue, newValue);
        }    
    }
}
