/*
 * Grammar of the Scapi template language (GPPG). A template is RTF text with tags in it:
 *   <% code flags %>    an ExecTag: the code runs, nothing is written
 *   <%= code flags %>   an EchoTag: the value of the code is written
 * The code is one expression: true, false, a number, a "string", a $variable or a call
 * name(expression, ...) whose parentheses may be left out when it has no parameters. The optional
 * flags are one name after the expression (rp or removeparagraph). The template becomes a flat
 * list of RawRtf and Tag elements (Scapi.Parser.ParsedTemplate), which the Interpreter walks.
 *
 * The semantic values carry only numbers and strings, so the tree is built beside the value
 * stack: the tag or call being read stands on top of a stack of IParametric containers and takes
 * each expression read inside it.
 *
 * Scapi.Parser.cs is generated from this file:
 *   gppg /gplex /nolines /out:Scapi.Parser.cs Scapi.y
 * (GPPG of the YaccLexTools.Gppg package); the Tokens enum and ValueType it writes first stand in
 * Parser.cs, and ScanBase and ScanObj in Scanner.cs, so only the Parser class is kept.
 */
%namespace Evvitor.Plugin.Document.Scapi.Generated
%visibility internal
%partial

%union {
        public float Number;
        public string String;
      }

%token RawRtf ExecTag EchoTag TagEnd True False Number String VarIdentifier Identifier

%%

template
    : /* empty */
    | template element
    ;

element
    : RawRtf                            { AddRawRtf($1.String); }
    | ExecTag                           { BeginTag(new Scapi.Parser.ParsedTemplate.ExecTag()); }
      expression flags TagEnd           { EndTag(); }
    | EchoTag                           { BeginTag(new Scapi.Parser.ParsedTemplate.EchoTag()); }
      expression flags TagEnd           { EndTag(); }
    ;

flags
    : /* empty */
    | Identifier                        { SetFlags($1.String); }
    ;

expression
    : True                              { AddExpression(new Scapi.Parser.ParsedTemplate.BooleanConstant { Value = true }); }
    | False                             { AddExpression(new Scapi.Parser.ParsedTemplate.BooleanConstant { Value = false }); }
    | Number                            { AddExpression(new Scapi.Parser.ParsedTemplate.NumberConstant { Value = $1.Number }); }
    | String                            { AddExpression(new Scapi.Parser.ParsedTemplate.StringConstant { Value = $1.String }); }
    | VarIdentifier                     { AddExpression(new Scapi.Parser.ParsedTemplate.VariableReference { Name = $1.String }); }
    | Identifier                        { BeginCall($1.String); }
      arguments                         { EndCall(); }
    ;

arguments
    : /* empty */
    | '(' ')'
    | '(' argumentList ')'
    ;

argumentList
    : expression
    | argumentList ',' expression
    ;

%%

    private readonly Stack<Scapi.Parser.ParsedTemplate.IParametric> _containers = new Stack<Scapi.Parser.ParsedTemplate.IParametric>();

    internal Parser(Scanner scanner, ErrorHandler errorHandler, CultureInfo culture)
        : base(scanner)
    {
        scanner.Handler = errorHandler;
        ParsedTemplate = new Scapi.Parser.ParsedTemplate(culture);
    }

    internal Scapi.Parser.ParsedTemplate ParsedTemplate { get; private set; }

    // Text between two tags is one RawRtf element, even when the scanner hands it over in pieces.
    private void AddRawRtf(string text)
    {
        var elements = ParsedTemplate.Elements;
        var last = elements.Count > 0 ? elements[elements.Count - 1] as Scapi.Parser.ParsedTemplate.RawRtf : null;
        if (last != null)
            last.Value += text;
        else
            elements.Add(new Scapi.Parser.ParsedTemplate.RawRtf { Value = text });
    }

    private void BeginTag(Scapi.Parser.ParsedTemplate.Tag tag)
    {
        _containers.Clear();
        _containers.Push(tag);
    }

    private void SetFlags(string flags)
    {
        ((Scapi.Parser.ParsedTemplate.Tag)_containers.Peek()).Flags = flags;
    }

    private void EndTag()
    {
        ParsedTemplate.Elements.Add((Scapi.Parser.ParsedTemplate.Element)_containers.Pop());
    }

    private void AddExpression(Scapi.Parser.ParsedTemplate.Expression expression)
    {
        _containers.Peek().AddExpression(expression);
    }

    // A call is added to its container when its name is read; its parameters follow into it.
    private void BeginCall(string name)
    {
        var call = new Scapi.Parser.ParsedTemplate.FunctionCall { Name = name };
        AddExpression(call);
        _containers.Push(call);
    }

    private void EndCall()
    {
        _containers.Pop();
    }
