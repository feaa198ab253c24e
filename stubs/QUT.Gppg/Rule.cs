// Stands in for Rule of the Gardens Point Parser Generator runtime (QUT.Gppg): a production of the grammar, its
// left-hand non-terminal (a negative number) and its right-hand symbols.
namespace QUT.Gppg
{
    public class Rule
    {
        internal readonly int LeftHandSide;

        internal readonly int[] RightHandSide;

        public Rule(int left, int[] right)
        {
            LeftHandSide = left;
            RightHandSide = right;
        }
    }
}
