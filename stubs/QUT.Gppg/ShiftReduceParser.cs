// Stands in for ShiftReduceParser<TValue, TSpan> of the Gardens Point Parser Generator runtime (QUT.Gppg), which
// gppg writes out as source beside a generated parser and which no net48 package ships: the table-driven LALR(1)
// driver that a generated parser derives from. It reads the states and rules the parser hands over in Initialize,
// shifts and reduces (running the parser's semantic actions in DoAction, $$ = $1 by default) and stops at the
// first syntax error, which it reports through the scanner's yyerror; it has no error recovery, so grammars
// with 'error' productions are not served.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QUT.Gppg
{
    public abstract class ShiftReduceParser<TValue, TSpan>
        where TSpan : IMerge<TSpan>
    {
        private readonly Stack<State> _stateStack = new Stack<State>();
        private State[] _states;
        private Rule[] _rules;
        private string[] _nonTerminals;
        private int _errorToken;
        private int _endOfFileToken;

        protected TValue CurrentSemanticValue;

        protected TSpan CurrentLocationSpan;

        protected ShiftReduceParser(AbstractScanner<TValue, TSpan> scanner)
        {
            Scanner = scanner;
        }

        protected AbstractScanner<TValue, TSpan> Scanner { get; }

        protected PushdownPrefixState<TValue> ValueStack { get; } = new PushdownPrefixState<TValue>();

        protected PushdownPrefixState<TSpan> LocationStack { get; } = new PushdownPrefixState<TSpan>();

        protected abstract void Initialize();

        protected abstract void DoAction(int actionNumber);

        protected abstract string TerminalToString(int terminal);

        protected void InitSpecialTokens(int err, int end)
        {
            _errorToken = err;
            _endOfFileToken = end;
        }

        protected void InitStates(State[] states) => _states = states;

        protected void InitRules(Rule[] rules) => _rules = rules;

        protected void InitNonTerminals(string[] names) => _nonTerminals = names;

        /// <summary>Reads the whole input; true when it matches the grammar.</summary>
        public bool Parse()
        {
            Initialize();
            _stateStack.Clear();
            ValueStack.Clear();
            LocationStack.Clear();

            var state = _states[0];
            _stateStack.Push(state);
            ValueStack.Push(CurrentSemanticValue);
            LocationStack.Push(CurrentLocationSpan);

            int nextToken = 0;
            while (true)
            {
                int action = state.DefaultAction;
                if (state.Actions.Count > 0)
                {
                    if (nextToken == 0)
                        nextToken = Scanner.yylex();
                    if (!state.Actions.TryGetValue(nextToken, out action))
                        action = state.DefaultAction;
                }

                if (action > 0)
                {
                    state = _states[action];
                    _stateStack.Push(state);
                    ValueStack.Push(Scanner.yylval);
                    LocationStack.Push(Scanner.yylloc);
                    if (nextToken != _endOfFileToken)
                        nextToken = 0;
                }
                else if (action < 0)
                {
                    // Rule 1 is "$accept: start EOF": reducing it accepts the input.
                    if (action == -1)
                        return true;
                    state = Reduce(-action);
                }
                else
                {
                    // The scanner has reported a bad character itself when it hands over the error token.
                    if (nextToken != _errorToken)
                        ReportError(state, nextToken);
                    return false;
                }
            }
        }

        protected static string CharToString(char input)
        {
            switch (input)
            {
                case '\a': return @"'\a'";
                case '\b': return @"'\b'";
                case '\f': return @"'\f'";
                case '\n': return @"'\n'";
                case '\r': return @"'\r'";
                case '\t': return @"'\t'";
                case '\v': return @"'\v'";
                case '\0': return @"'\0'";
                default: return string.Format(CultureInfo.InvariantCulture, "'{0}'", input);
            }
        }

        private State Reduce(int ruleNumber)
        {
            var rule = _rules[ruleNumber];
            int length = rule.RightHandSide.Length;
            if (length == 0)
            {
                CurrentSemanticValue = default(TValue);
                CurrentLocationSpan = default(TSpan);
            }
            else
            {
                CurrentSemanticValue = ValueStack[ValueStack.Depth - length];
                var first = LocationStack[LocationStack.Depth - length];
                var last = LocationStack[LocationStack.Depth - 1];
                CurrentLocationSpan = first != null && last != null ? first.Merge(last) : default(TSpan);
            }

            DoAction(ruleNumber);

            for (int i = 0; i < length; i++)
            {
                _stateStack.Pop();
                ValueStack.Pop();
                LocationStack.Pop();
            }

            var state = _states[_stateStack.Peek().Gotos[rule.LeftHandSide]];
            _stateStack.Push(state);
            ValueStack.Push(CurrentSemanticValue);
            LocationStack.Push(CurrentLocationSpan);
            return state;
        }

        private void ReportError(State state, int token)
        {
            var expected = state.Actions.Keys.Where(t => t != _errorToken).Select(TerminalToString).ToList();
            var message = "Syntax error, unexpected " + TerminalToString(token);
            if (expected.Count > 0)
                message += ", expecting " + string.Join(", or ", expected);
            Scanner.yyerror(message.Replace("{", "{{").Replace("}", "}}"));
        }
    }
}
