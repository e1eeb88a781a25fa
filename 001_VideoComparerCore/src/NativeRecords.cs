using System.Runtime.InteropServices;

/// <summary>
/// The 216-byte program block that Module1.CreateHandle fills; Signature tells that it was filled.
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
    Gray = 8,
    Bgr24 = 3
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
[StructLayout(LayoutKind.Explicit)]
internal struct NativeFrame
{
    [FieldOffset(0)] public HeaderBlock Header;
    [FieldOffset(104)] public int Width;
    [FieldOffset(108)] public int Height;
    [FieldOffset(136)] public long Pts;
    [FieldOffset(344)] public long BestEffortTimestamp;
}

/// <summary>
/// FFmpeg 5.1's AVFormatContext, the fields read here only.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal unsafe struct NativeSource
{
    [FieldOffset(48)] public NativeStream** Streams;
    [FieldOffset(72)] public long Duration;
}

/// <summary>
/// FFmpeg 5.1's AVStream, the fields read here only.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal unsafe struct NativeStream
{
    [FieldOffset(16)] public int TimeBaseNum;
    [FieldOffset(20)] public int TimeBaseDen;
    [FieldOffset(24)] public long StartTime;
    [FieldOffset(32)] public long Duration;
    [FieldOffset(40)] public long FrameCount;
    [FieldOffset(72)] public int FrameRateNum;
    [FieldOffset(76)] public int FrameRateDen;
    [FieldOffset(208)] public NativeCodecParameters* CodecPar;
}

/// <summary>
/// FFmpeg 5.1's AVCodecParameters, the fields read here only.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct NativeCodecParameters
{
    [FieldOffset(4)] public int CodecId;
    [FieldOffset(8)] public uint CodecTag;
    [FieldOffset(56)] public int Width;
    [FieldOffset(60)] public int Height;
}

/// <summary>
/// FFmpeg 5.1's AVCodecContext, the fields read here only.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct NativeContextHandle
{
    [FieldOffset(116)] public int Width;
    [FieldOffset(120)] public int Height;
    [FieldOffset(136)] public int PixelFormat;
}

/// <summary>
/// FFmpeg 5.1's AVPacket, the fields read here only.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct NativePacket
{
    [FieldOffset(8)] public long Pts;
    [FieldOffset(16)] public long Dts;
    [FieldOffset(36)] public int StreamIndex;
    [FieldOffset(40)] public int Flags;
}
