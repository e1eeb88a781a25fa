/*
 * Picks no stereo, or a stereo image split left/right or top/bottom.
 */
namespace VideoComparerCore
{
    public enum ImageStereoMode
    {
        SideBySideTopBottom = 2,
        SideBySideLeftRight = 1,
        None = 0
    }
}
