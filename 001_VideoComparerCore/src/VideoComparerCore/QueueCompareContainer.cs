/*
 * Indexes comparison containers; Count (5) is one past ReportPair at 4.
 */
namespace VideoComparerCore
{
    public enum QueueCompareContainer
    {
        Count = 5,
        ReportPair = 4,
        PairVideo = 3,
        ReadVideoBorder = 2,
        ReadVideoPair = 1,
        BinComp = 0
    }
}
