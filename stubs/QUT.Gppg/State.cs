// Stands in for State of the Gardens Point Parser Generator runtime (QUT.Gppg): one state of the LALR automaton
// that a generated parser describes in its tables. Actions: a positive number shifts to that state, a negative
// one reduces by that rule; terminals without an entry take the default action (0: a syntax error).
using System.Collections.Generic;

namespace QUT.Gppg
{
    public class State
    {
        public int number;

        internal readonly Dictionary<int, int> Actions = new Dictionary<int, int>();

        internal readonly Dictionary<int, int> Gotos = new Dictionary<int, int>();

        internal readonly int DefaultAction;

        public State(int[] actions, int[] goToList)
            : this(actions)
        {
            AddPairs(Gotos, goToList);
        }

        public State(int[] actions)
        {
            AddPairs(Actions, actions);
        }

        public State(int defaultAction)
        {
            DefaultAction = defaultAction;
        }

        public State(int defaultAction, int[] goToList)
            : this(defaultAction)
        {
            AddPairs(Gotos, goToList);
        }

        private static void AddPairs(Dictionary<int, int> table, int[] pairs)
        {
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                table[pairs[i]] = pairs[i + 1];
        }
    }
}
