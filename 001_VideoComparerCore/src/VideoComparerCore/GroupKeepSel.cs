/*
 * Chooses which file in a group to keep, by quality, duration or both.
 */
namespace VideoComparerCore
{
    public enum GroupKeepSel
    {
        HighestQualityAndLongestDuration = 5,
        LowestQuality = 4,
        HighestQuality = 3,
        ShorterDuration = 2,
        LongestDuration = 1,
        None = 0
    }
}
