/*
 * Read states: Synchronous at 0, two delay kinds, then Done at 3.
 */
namespace VideoComparerCore
{
    public enum BranchReadStatus
    {
        Done = 3,
        DelaySameCache = 2,
        DelayBinComp = 1,
        Synchronous = 0
    }
}
