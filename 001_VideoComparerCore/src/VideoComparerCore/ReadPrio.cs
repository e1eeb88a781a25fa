namespace VideoComparerCore
{
    /// <summary>
    /// Read priorities from None at 0 up to VideoImage at 3.
    /// </summary>
    public enum ReadPrio
    {
        VideoImage = 3,
        KeyFrame = 2,
        FileInfo = 1,
        None = 0
    }
}
