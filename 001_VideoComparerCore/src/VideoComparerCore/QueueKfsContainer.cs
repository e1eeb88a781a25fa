/*
 * Indexes keyframe containers from 0 to 6, declared out of order; Count (7) is one past
 * DetectKfFromFullAnalyze at 6.
 */
namespace VideoComparerCore
{
    public enum QueueKfsContainer
    {
        Count = 7,
        CheckValidKf = 2,
        CompliteParentKfs = 1,
        AddFileInfo = 0,
        DetectKfFromFullAnalyze = 6,
        DetectKfFromNearKf = 5,
        DetectKfFromHeaderSize = 4,
        ReadKfFromTagHeader = 3
    }
}
