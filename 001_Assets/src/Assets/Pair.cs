// The pair VoronoiRenderer makes of each wall (or pylon) group and its index; the compiler-made type was lost.
public class Pair<TFirst, TSecond>
{
    public TFirst First;
    public TSecond kdg;

    public Pair(TFirst first, TSecond second)
    {
        First = first;
        kdg = second;
    }
}
