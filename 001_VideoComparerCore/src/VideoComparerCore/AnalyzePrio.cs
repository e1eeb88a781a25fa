/*
 * Ranks analysis work, from None at 0 up to DoComp at 4.
 */
namespace VideoComparerCore
{
    public enum AnalyzePrio
    {
        DoComp = 4,
        BinComp = 3,
        PairVideo = 2,
        ReportPair = 1,
        None = 0
    }
}
