/*
 * Cache reuse modes: FromBeginning at 0, Continue at 1, NoUpdate at 2.
 */
namespace VideoComparerCore
{
    public enum ScanFileCacheLevel
    {
        Continue = 1,
        NoUpdate = 2,
        FromBeginning = 0
    }
}
