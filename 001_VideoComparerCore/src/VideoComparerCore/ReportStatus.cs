/*
 * Per-file outcome: Unknow, Valid and Pending at 0 to 2, error kinds at 3 to 10, required scan
 * levels at 11 and 12, and MaxFileReached at 13.
 */
namespace VideoComparerCore
{
    public enum ReportStatus
    {
        MaxFileReached = 13,
        RequiredScanThorough = 12,
        RequiredScanStandard = 11,
        ErrorDataCorrupted = 10,
        ErrorDurationGreaterMax = 9,
        ErrorDurationLessMin = 8,
        ErrorNotEnoughContent = 7,
        ErrorParamsOutOfRange = 6,
        ErrorCodec = 5,
        ErrorFile = 4,
        ErrorUnknow = 3,
        Pending = 2,
        Valid = 1,
        Unknow = 0
    }
}
