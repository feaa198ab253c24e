// Stands in for AbstractScanner<TValue, TSpan> of the Gardens Point Parser Generator runtime (QUT.Gppg), which
// gppg normally emits as source and which no net48 package ships: the base that generated scanners derive from.
namespace QUT.Gppg
{
    public abstract class AbstractScanner<TValue, TSpan>
        where TSpan : IMerge<TSpan>
    {
        public TValue yylval;

        public virtual TSpan yylloc
        {
            get { return default(TSpan); }
            set { }
        }

        public abstract int yylex();

        public virtual void yyerror(string format, params object[] args)
        {
        }
    }
}
