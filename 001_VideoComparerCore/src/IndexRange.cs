/// <summary>
/// Holds two indexes, a start and an end offset, and a ready flag, all zero or false at creation.
/// </summary>
internal class IndexRange
{
    public int FirstIndex;

    public int SecondIndex;

    public bool IsReady;

    public int StartOffset;

    public int EndOffset;

    public IndexRange()
    {
        EndOffset = 0;
        StartOffset = 0;
        SecondIndex = 0;
        FirstIndex = 0;
        IsReady = false;
    }
}
