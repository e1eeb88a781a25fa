/// <summary>
/// A pair of integers, Low and High, both zero at creation and after Reset.
/// </summary>
internal class IndexPair
{
    public int Low;

    public int High;

    public IndexPair()
    {
        High = 0;
        Low = 0;
    }

    public void Reset()
    {
        High = 0;
        Low = 0;
    }
}
