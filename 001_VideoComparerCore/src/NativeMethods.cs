/*
 * Declares the FFmpeg entry points as typed P/Invoke calls, with the structs from NativeRecords
 * passed by pointer so their fixed offsets can be read directly. Together they cover FFmpeg's
 * decode cycle: open the input, find stream info, pick the video stream, build and open a codec
 * context from its parameters, read packets and pair SendPacket with ReceiveFrame, convert frames
 * with swscale, then free each object with its matching free call. Every int-returning call
 * reports failure as a negative error code.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The FFmpeg 5.1 calls of the readers (Debian's libavformat.so.59, libavcodec.so.59,
/// libswscale.so.6, libavutil.so.57).
/// </summary>
internal static unsafe class NativeMethods
{
    /// <summary>
    /// The file names carry the library major versions, so the loader binds only to that ABI;
    /// moving to another major version also means checking every FieldOffset in NativeRecords.
    /// </summary>
    private const string AvFormat = "libavformat.so.59";
    private const string AvCodec = "libavcodec.so.59";
    private const string AvUtil = "libavutil.so.57";
    private const string SwScale = "libswscale.so.6";

    /// <summary>
    /// An absent timestamp is INT64_MIN, so compare Pts, Dts and BestEffortTimestamp with this
    /// value before doing arithmetic on them.
    /// </summary>
    public const long NoPts = long.MinValue;
    public const int MediaTypeVideo = 0;
    public const int PacketFlagKey = 1;
    /// <summary>
    /// With this flag, SeekFrame lands on the keyframe at or before the requested timestamp rather
    /// than after it.
    /// </summary>
    public const int SeekFlagBackward = 1;
    /// <summary>
    /// This is AVERROR(EAGAIN) on Linux: ReceiveFrame returns it when the decoder needs another
    /// packet, so it means "send more", not a failure.
    /// </summary>
    public const int ErrorAgain = -11;

    /// <summary>
    /// When stream_index is zero or more, timestamp is in that stream's time base
    /// (TimeBaseNum/TimeBaseDen).
    /// </summary>
    [DllImport(AvFormat, EntryPoint = "av_seek_frame")]
    public static extern int SeekFrame(NativeSource* s, int stream_index, long timestamp, int flags);

    /// <summary>
    /// The new context is written through ps. The path is marshalled as UTF-8, so non-ASCII file
    /// names reach FFmpeg unchanged.
    /// </summary>
    [DllImport(AvFormat, EntryPoint = "avformat_open_input")]
    public static extern int OpenInput(NativeSource** ps, [MarshalAs(UnmanagedType.LPUTF8Str)] string url, void* fmt, void* options);

    [DllImport(AvFormat, EntryPoint = "avformat_find_stream_info")]
    public static extern int FindStreamInfo(NativeSource* s, void* options);

    /// <summary>
    /// Returns the chosen stream index, which indexes NativeSource.Streams, or a negative error.
    /// </summary>
    [DllImport(AvFormat, EntryPoint = "av_find_best_stream")]
    public static extern int FindBestStream(NativeSource* s, int type, int wanted_stream_nb, int related_stream, void** decoder_ret, int flags);

    /// <summary>
    /// Takes the address of the pointer; it closes the input and sets the caller's pointer to null.
    /// </summary>
    [DllImport(AvFormat, EntryPoint = "avformat_close_input")]
    public static extern void CloseInput(NativeSource** s);

    [DllImport(AvFormat, EntryPoint = "av_read_frame")]
    public static extern int ReadPacket(NativeSource* s, NativePacket* pkt);

    [DllImport(AvCodec, EntryPoint = "avcodec_alloc_context3")]
    public static extern NativeContextHandle* AllocContext(void* codec);

    /// <summary>
    /// Copies the stream's CodecPar into the context; it must run before OpenCodec so that width,
    /// height and pixel format are known.
    /// </summary>
    [DllImport(AvCodec, EntryPoint = "avcodec_parameters_to_context")]
    public static extern int ParametersToContext(NativeContextHandle* codec, NativeCodecParameters* par);

    [DllImport(AvCodec, EntryPoint = "avcodec_open2")]
    public static extern int OpenCodec(NativeContextHandle* avctx, void* codec, void* options);

    [DllImport(AvCodec, EntryPoint = "avcodec_free_context")]
    public static extern void FreeContext(NativeContextHandle** avctx);

    /// <summary>
    /// Call this after SeekFrame so frames buffered from before the seek are not returned.
    /// </summary>
    [DllImport(AvCodec, EntryPoint = "avcodec_flush_buffers")]
    public static extern void FlushBuffers(NativeContextHandle* avctx);

    [DllImport(AvCodec, EntryPoint = "avcodec_send_packet")]
    public static extern int SendPacket(NativeContextHandle* avctx, NativePacket* avpkt);

    [DllImport(AvCodec, EntryPoint = "avcodec_receive_frame")]
    public static extern int ReceiveFrame(NativeContextHandle* avctx, NativeFrame* frame);

    /// <summary>
    /// Returns a static C string owned by the library; read it and never free it.
    /// </summary>
    [DllImport(AvCodec, EntryPoint = "avcodec_get_name")]
    public static extern IntPtr GetCodecName(int id);

    [DllImport(AvCodec, EntryPoint = "av_packet_alloc")]
    public static extern NativePacket* PacketAlloc();

    [DllImport(AvCodec, EntryPoint = "av_packet_free")]
    public static extern void PacketFree(NativePacket** pkt);

    [DllImport(AvCodec, EntryPoint = "av_packet_unref")]
    public static extern void PacketUnref(NativePacket* pkt);

    [DllImport(AvUtil, EntryPoint = "av_log_set_level")]
    public static extern void SetLogLevel(int level);

    [DllImport(AvUtil, EntryPoint = "av_frame_alloc")]
    public static extern NativeFrame* FrameAlloc();

    [DllImport(AvUtil, EntryPoint = "av_frame_free")]
    public static extern void FrameFree(NativeFrame** frame);

    /// <summary>
    /// Takes the address of a pointer, frees the block and nulls the pointer; this is why
    /// FreePicture passes &amp;Data[0].
    /// </summary>
    [DllImport(AvUtil, EntryPoint = "av_freep")]
    public static extern void FreeP(void* ptr);

    /// <summary>
    /// Plane pointers are passed as 64-bit longs (as in HeaderBlock). The whole picture is one
    /// buffer, freed through pointers[0].
    /// </summary>
    [DllImport(AvUtil, EntryPoint = "av_image_alloc")]
    public static extern int ImageAlloc(long* pointers, int* linesizes, int w, int h, int pix_fmt, int align);

    [DllImport(SwScale, EntryPoint = "sws_getContext")]
    public static extern void* ScaleContext(int srcW, int srcH, int srcFormat, int dstW, int dstH, int dstFormat, int flags, void* srcFilter, void* dstFilter, double* param);

    /// <summary>
    /// Source and destination plane tables use the same long-per-pointer layout as ImageAlloc and
    /// HeaderBlock.Data.
    /// </summary>
    [DllImport(SwScale, EntryPoint = "sws_scale")]
    public static extern int Scale(void* c, long* srcSlice, int* srcStride, int srcSliceY, int srcSliceH, long* dst, int* dstStride);

    [DllImport(SwScale, EntryPoint = "sws_freeContext")]
    public static extern void FreeScaleContext(void* c);
}
