/*
 * Processing stages from Init at 0 through ReportPairCompleted at 4, with Error at 5.
 */
namespace VideoComparerCore
{
    public enum ProcessStatus
    {
        Error = 5,
        ReportPairCompleted = 4,
        CompareVideoPairCompleted = 3,
        CompareKeyFrameCompleted = 2,
        Started = 1,
        Init = 0
    }
}
