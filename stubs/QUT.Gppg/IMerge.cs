// Stands in for IMerge<TSpan> of the Gardens Point Parser Generator runtime (QUT.Gppg).
namespace QUT.Gppg
{
    public interface IMerge<TSpan>
    {
        TSpan Merge(TSpan last);
    }
}
