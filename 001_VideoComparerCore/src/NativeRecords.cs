using System.Runtime.InteropServices;

/// <summary>
/// The 216-byte program block that Module1.b fills; Signature tells that it was filled.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 216)]
internal struct NativeHandle2
{
    public int Signature;
}

/// <summary>
/// The 56-byte block of a ProcessingContext.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct NativeHandle
{
    public int Signature;
}

/// <summary>
/// A copy buffer of NativeBuffers; only its address is used.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CopyBlock
{
    private long alignment;
}

/// <summary>
/// Output pixel format of AllocateFrame.
/// </summary>
internal enum FrameOptions
{
    Gray = 0,
    Bgr24 = 1
}

/// <summary>
/// The leading header of FFmpeg's AVFrame: the plane pointers and their line sizes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct HeaderBlock
{
    public fixed long Data[8];
    public fixed int LineSize[8];
}

/// <summary>
/// FFmpeg 5.1's AVFrame, the fields read here only.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeFrame
{
    public HeaderBlock Header;
}

/// <summary>
/// FFmpeg 5.1's AVFormatContext, the fields read here only.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeSource
{
    private long alignment;
}

/// <summary>
/// FFmpeg 5.1's AVCodecContext, the fields read here only.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeContextHandle
{
    private long alignment;
}
