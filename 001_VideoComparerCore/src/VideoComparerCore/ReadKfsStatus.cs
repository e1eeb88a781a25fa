/*
 * Tells how keyframes were obtained, from ReadKfFromEntry at 1 to DetectKfFromFullAnalyze at 5;
 * Unknown is 0.
 */
namespace VideoComparerCore
{
    public enum ReadKfsStatus
    {
        Unknown = 0,
        DetectKfFromFullAnalyze = 5,
        DetectKfFromNearKf = 4,
        DetectKfFromHeaderSize = 3,
        ReadKfFromTagHeader = 2,
        ReadKfFromEntry = 1
    }
}
