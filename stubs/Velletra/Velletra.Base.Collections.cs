// Stand-in for the maker's Velletra.Base.Collections.
namespace Velletra.Base.Collections
{
    public class Pair<TA, TB>
    {
        public TA A;
        public TB B;

        public Pair(TA a, TB b)
        {
            A = a;
            B = b;
        }
    }
}
