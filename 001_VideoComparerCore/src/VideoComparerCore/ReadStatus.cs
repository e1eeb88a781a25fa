namespace VideoComparerCore
{
    /// <summary>
    /// Read progress from Init at 0 through file enumeration, keyframe and video reads to
    /// ReadVideoBorderCompleted at 7, with Error at 8.
    /// </summary>
    public enum ReadStatus
    {
        Error = 8,
        ReadVideoBorderCompleted = 7,
        ReadVideoPairCompleted = 6,
        ReadKeyFrameCompleted = 5,
        ReadKeyFrameSrcCompleted = 4,
        EnumFilesCompleted = 3,
        EnumFilesSrcCompleted = 2,
        EnumFilesStarted = 1,
        Init = 0
    }
}
