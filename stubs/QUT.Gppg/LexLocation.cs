// Stands in for LexLocation of the Gardens Point Parser Generator runtime (QUT.Gppg): a span of source text.
namespace QUT.Gppg
{
    public class LexLocation : IMerge<LexLocation>
    {
        public LexLocation()
        {
        }

        public LexLocation(int startLine, int startColumn, int endLine, int endColumn)
        {
            StartLine = startLine;
            StartColumn = startColumn;
            EndLine = endLine;
            EndColumn = endColumn;
        }

        public int StartLine { get; }

        public int StartColumn { get; }

        public int EndLine { get; }

        public int EndColumn { get; }

        public LexLocation Merge(LexLocation last) => new LexLocation(StartLine, StartColumn, last.EndLine, last.EndColumn);
    }
}
