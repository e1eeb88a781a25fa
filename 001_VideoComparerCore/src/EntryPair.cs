/// <summary>
/// Pairs two VideoFileIndex references, left and right, with a reversed flag; both references start
/// null.
/// </summary>
class EntryPair
{
    public EntryPair()
    {
        Right = null;
        Left = null;
        IsReversed = false;
    }

    public VideoFileIndex Left;

    public VideoFileIndex Right;
    public bool IsReversed;
}
