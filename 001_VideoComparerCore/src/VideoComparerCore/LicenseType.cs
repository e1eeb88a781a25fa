/*
 * Unvalid at 0, Free at 1, then editions at 10, 15 and 20.
 */
namespace VideoComparerCore
{
    public enum LicenseType
    {
        ProEdition = 20,
        ExpertEdition = 15,
        HomeEdition = 10,
        Free = 1,
        Unvalid = 0
    }
}
