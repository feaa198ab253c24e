/*
 * Scanner of the Scapi template language (GPLEX). It reads the template as PreParsedRtfStream
 * delivers it: RTF whose tags hold plain code. Outside tags everything is RawRtf; "<%" opens an
 * ExecTag, "<%=" an EchoTag, and "%>" ends either. Inside a tag it reads true, false, numbers
 * (invariant, '.' as decimal mark, optional leading '-'), "strings" (\" and \\ stand for " and \),
 * $variables, names and the punctuation ( ) , of calls; white space and line ends are skipped.
 *
 * Scapi.Scanner.cs is generated from this file:
 *   gplex /out:Scapi.Scanner.cs Scapi.lex
 * (GPLEX of the YaccLexTools.Gplex package); the BlockReader delegate it writes among its buffer
 * classes stands in Parser.cs, so that line is left out.
 */
%namespace Evvitor.Plugin.Document.Scapi.Generated
%visibility internal
%option unicode, codePage:utf-8
%using QUT.Gppg;

%x CODE

Name            [A-Za-z_][A-Za-z0-9_]*
Digits          [0-9]+

%%

<INITIAL>"<%="                  { BEGIN(CODE); return (int)Tokens.EchoTag; }
<INITIAL>"<%"                   { BEGIN(CODE); return (int)Tokens.ExecTag; }
<INITIAL>[^<]+                  { yylval.String = yytext; return (int)Tokens.RawRtf; }
<INITIAL>"<"                    { yylval.String = yytext; return (int)Tokens.RawRtf; }

<CODE>"%>"                      { BEGIN(INITIAL); return (int)Tokens.TagEnd; }
<CODE>[ \t\r\n\f]+              { }
<CODE>true                      { return (int)Tokens.True; }
<CODE>false                     { return (int)Tokens.False; }
<CODE>-?{Digits}(\.{Digits})?   { yylval.Number = float.Parse(yytext, CultureInfo.InvariantCulture); return (int)Tokens.Number; }
<CODE>\"(\\.|[^\\\"])*\"        { yylval.String = Unescape(yytext); return (int)Tokens.String; }
<CODE>\${Name}                  { yylval.String = yytext; return (int)Tokens.VarIdentifier; }
<CODE>{Name}                    { yylval.String = yytext; return (int)Tokens.Identifier; }
<CODE>[(),]                     { return (int)yytext[0]; }
<CODE>.                         { yyerror("Unexpected character '{0}' in tag", yytext); return (int)Tokens.error; }

%{
    yylloc = new LexLocation(tokLin, tokCol, tokELin, tokECol);
%}

%%

    // Receives the errors of this scanner and of the parser that reads from it.
    internal ErrorHandler Handler { get; set; }

    public override void yyerror(string format, params object[] args)
    {
        if (Handler != null)
            Handler.AddError(string.Format(CultureInfo.InvariantCulture, format, args), tokLin, tokCol);
    }

    // Drops the quotes and resolves \" and \\ (any other escaped character stands for itself).
    private static string Unescape(string quoted)
    {
        var text = new StringBuilder(quoted.Length);
        for (int i = 1; i < quoted.Length - 1; i++)
        {
            if (quoted[i] == '\\' && i < quoted.Length - 2)
                i++;
            text.Append(quoted[i]);
        }
        return text.ToString();
    }
