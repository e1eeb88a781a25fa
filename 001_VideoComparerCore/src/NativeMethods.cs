using System.Runtime.InteropServices;

/// <summary>
/// The FFmpeg 5.1 calls of the readers (Debian's libavformat.so.59, libavcodec.so.59,
/// libswscale.so.6, libavutil.so.57).
/// </summary>
internal static unsafe class NativeMethods
{
    private const string AvFormat = "libavformat.so.59";
    private const string AvUtil = "libavutil.so.57";

    [DllImport(AvFormat, EntryPoint = "av_seek_frame")]
    public static extern int SeekFrame(NativeSource* s, int stream_index, long timestamp, int flags);

    [DllImport(AvUtil, EntryPoint = "av_freep")]
    public static extern void FreeP(void* ptr);

    [DllImport(AvUtil, EntryPoint = "av_frame_free")]
    public static extern void FrameFree(NativeFrame** frame);
}
