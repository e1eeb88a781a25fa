namespace VideoComparerCore
{
    /// <summary>
    /// Scan depth from Quick at 0 up to Full at 3.
    /// </summary>
    public enum ScanType
    {
        Full = 3,
        Thorough = 2,
        Standard = 1,
        Quick = 0
    }
}
