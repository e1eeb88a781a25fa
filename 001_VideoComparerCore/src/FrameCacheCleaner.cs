/*
 * Reads video files through native demux and decode calls and turns them into the data the
 * comparison uses. TryQueueItem queues a file and sets WorkSignal. TryProcessItem then either
 * fills in the stream's timing, size and codec, or builds the file's list of key positions in
 * milliseconds. Those positions come from container key-frame flags or from a scene-cut analysis
 * of every decoded frame. ReadFrame decodes the frames a SyncPlan sequence asks for into bitmaps,
 * and HandleChange disposes them. These members share the native handle, decoder context and
 * stream index: OpenSource sets them for one file and DisposeData releases them, so one file is
 * open at a time.
 */
#define TRACE

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using VideoComparerCore;

internal class FrameCacheCleaner : FrameReaderBase {
    /// <summary>
    /// Side of the square gray frames that are scored, and width of the display frames.
    /// </summary>
    public const int GraySize = 64;
    public const int DisplayWidth = 160;

    public FrameCacheCleaner() {
        PendingFrames = new Queue();
    }

    /// <summary>
    /// Hands the file to the decode thread: readKeyFrames false reads its stream information, true
    /// its key frames at the level ReadStatus asks for. IsPending stays set until it is done.
    /// </summary>
    public override bool TryQueueItem(VideoFileIndex file, bool readKeyFrames) {
        file.IsPending = true;
        // The queue is locked because it is shared with the thread that WorkSignal wakes; the call
        // always returns true.
        lock (PendingFrames) {
            PendingFrames.Enqueue(new KeyValuePair<VideoFileIndex, bool>(file, readKeyFrames));
        }
        WorkSignal.Set();
        return true;
    }

    public override unsafe bool TryProcessItem(VideoFileIndex file, bool readKeyFrames) {
        try {
            LeakLabel = Path.GetFileName(file.FilePath);
            // Full analysis is chosen only when key frames are wanted and ReadStatus is at least
            // DetectKfFromHeaderSize. Only then is a decoder opened, since ReadKeyFrames needs
            // packets alone.
            bool analyze = readKeyFrames && file.ReadStatus >= ReadKfsStatus.DetectKfFromHeaderSize;
            if (!OpenSource(file, analyze)) {
                return false;
            }
            if (!readKeyFrames) {
                NativeStream* stream = NativeHandle->Streams[SourceIndex];
                file.TimeBaseNum = stream->TimeBaseNum;
                file.TimeBaseDen = stream->TimeBaseDen;
                // A zero or negative time base is rejected here, before ToMs would divide by
                // TimeBaseDen.
                if (file.TimeBaseNum <= 0 || file.TimeBaseDen <= 0) {
                    file.SetReportStatus(ReportStatus.ErrorDataCorrupted);
                    return false;
                }
                // A 30000/1001 rate gives about 29.97; a zero denominator leaves the rate at 0.
                file.FrameRate = (stream->FrameRateDen > 0) ? (double)stream->FrameRateNum / stream->FrameRateDen : 0.0;
                file.StartTimeMs = (stream->StartTime != NativeMethods.NoPts) ? ToMs(file, stream->StartTime) : 0;
                // Without a stream duration, the container's duration divided by 1000 is used.
                file.DurationMs = (stream->Duration > 0) ? ToMs(file, stream->Duration) : NativeHandle->Duration / 1000;
                // With no frame count in the stream it is estimated: 10000 ms at 25 fps gives
                // 10000 * 25 / 1000 = 250.
                file.FrameCount = (stream->FrameCount > 0) ? stream->FrameCount : (long)(file.DurationMs * file.FrameRate / 1000.0);
                file.SizeImage = new Size(stream->CodecPar->Width, stream->CodecPar->Height);
                file.CodecFourCc = stream->CodecPar->CodecTag;
                if (file.CodecFourCc == 0) {
                    // Without a tag in the container the codec's own name gives the FourCC.
                    string name = (Marshal.PtrToStringAnsi(NativeMethods.GetCodecName(stream->CodecPar->CodecId)) + "    ").Substring(0, 4);
                    // Packs the characters with the first one in the lowest byte. A shorter name
                    // is padded with spaces, so a three-letter name gets a space as its high byte.
                    for (int i = 3; i >= 0; i--) {
                        file.CodecFourCc = (file.CodecFourCc << 8) | (byte)name[i];
                    }
                }
                // An out-of-range size is reported, but the method still returns true and keeps
                // the stream data read so far.
                if (!IsValidFrameSize(file.SizeImage)) {
                    file.SetReportStatus(ReportStatus.ErrorParamsOutOfRange);
                }
                return true;
            }
            List<PositionKey> keys = analyze ? AnalyzeFrames(file) : ReadKeyFrames(file);
            // Entries are ordered by their millisecond index, since packet order need not follow
            // timestamps.
            keys.Sort((first, second) => first.Index.CompareTo(second.Index));
            file.Entries = keys.ToArray();
            file.KfsReadStatus = analyze ? ReadKfsStatus.DetectKfFromFullAnalyze : ReadKfsStatus.ReadKfFromEntry;
            file.ReadStatus = file.KfsReadStatus;
            // Fewer than two key positions marks the file as lacking content, yet it still counts
            // as processed and its ReadStatus has already advanced.
            if (file.Entries.Length < 2) {
                file.SetReportStatus(ReportStatus.ErrorNotEnoughContent);
            }
            return true;
        } catch (Exception ex) {
            Trace.TraceError("Exception (traceline {0}, videoname {1} )\t{2}\n{3}", 1410, LeakLabel ?? "", ex.Message, ex.StackTrace);
            file.SetReportStatus(ReportStatus.ErrorUnknow);
            return false;
        } finally {
            // Runs on every exit path, including the early returns, so DisposeData releases the
            // native state of this file each time.
            DisposeData();
        }
    }

    /// <summary>
    /// Decodes the frames that the sequence of *kind asks for on the branch: small gray frames for
    /// GrayPairing, display frames for the others.
    /// </summary>
    public override unsafe void ReadFrame(SyncPlan plan, int branch, SequenceType* kind) {
        SequenceBuffer sequence = plan.FindSequence(*kind, branch);
        VideoFileIndex file = plan.Branches[branch];
        if (sequence == null || sequence.Frames == null) {
            return;
        }
        try {
            LeakLabel = Path.GetFileName(file.FilePath);
            if (!OpenSource(file, true)) {
                return;
            }
            bool gray = *kind == SequenceType.GrayPairing;
            // Display frames keep the aspect ratio at a width of 160, with the height rounded down
            // to even and at least 2: a 352x240 file gives 160 * 240 / 352 = 109, stored as 108.
            Size size = gray ? new Size(GraySize, GraySize) : new Size(DisplayWidth, Math.Max(2, DisplayWidth * file.SizeImage.Height / Math.Max(1, file.SizeImage.Width) / 2 * 2));
            NativeFrame* frame = NativeMethods.FrameAlloc();
            NativePacket* packet = NativeMethods.PacketAlloc();
            foreach (FrameSnapshot snapshot in sequence.Frames) {
                // Snapshots already decoded are skipped, and a stop request skips all remaining
                // ones.
                if (snapshot == null || snapshot.IsLoaded || StopRequested) {
                    continue;
                }
                // Seeks by time in ms, so that both files of a pair are read at the same times
                // whatever their time bases.
                long target = (long)snapshot.Position.Index * file.TimeBaseDen / ((long)file.TimeBaseNum * 1000L);
                // The backward seek lands on a key frame at or before the target. The flush drops
                // decoder state from before the seek, and DecodeFrame then decodes forward to the
                // target.
                NativeMethods.SeekFrame(NativeHandle, SourceIndex, target, NativeMethods.SeekFlagBackward);
                NativeMethods.FlushBuffers(NativeContext);
                // A frame that cannot be decoded leaves its snapshot unloaded.
                if (DecodeFrame(packet, frame, target)) {
                    snapshot.Frame = ToBitmap(frame, size, gray ? FrameOptions.Gray : FrameOptions.Bgr24);
                    snapshot.IsLoaded = true;
                }
            }
            NativeMethods.PacketFree(&packet);
            NativeMethods.FrameFree(&frame);
        } catch (Exception ex) {
            Trace.TraceError("Exception (traceline {0}, videoname {1} )\t{2}\n{3}", 1460, LeakLabel ?? "", ex.Message, ex.StackTrace);
        } finally {
            DisposeData();
        }
    }

    protected override unsafe NativeFrame* AllocateFrame(Size size, FrameOptions format) {
        NativeFrame* frame = NativeMethods.FrameAlloc();
        // Allocates the image buffer with an alignment of 1; if that fails, the bare frame is
        // freed and null is returned.
        if (frame != null && NativeMethods.ImageAlloc(frame->Header.Data, frame->Header.LineSize, size.Width, size.Height, (int)format, 1) < 0) {
            Module1.FreeFrame(frame);
            return null;
        }
        return frame;
    }

    /// <summary>
    /// Opens the file and finds its video stream, with its decoder when withDecoder is set; a
    /// failure sets ErrorFile or ErrorCodec.
    /// </summary>
    private unsafe bool OpenSource(VideoFileIndex file, bool withDecoder) {
        // Releases whatever an earlier call left open, before this file is opened.
        DisposeData();
        NativeSource* source = null;
        if (NativeMethods.OpenInput(&source, file.FilePath, null, null) < 0) {
            file.SetReportStatus(ReportStatus.ErrorFile);
            return false;
        }
        // The handle is stored as soon as the input opens, so the DisposeData that callers run in
        // finally also releases it when a later step fails.
        NativeHandle = source;
        if (NativeMethods.FindStreamInfo(source, null) < 0) {
            file.SetReportStatus(ReportStatus.ErrorFile);
            return false;
        }
        void* decoder = null;
        // The -1 arguments let the library pick the best video stream itself, and it also hands
        // back the decoder for that stream.
        SourceIndex = NativeMethods.FindBestStream(source, NativeMethods.MediaTypeVideo, -1, -1, &decoder, 0);
        if (SourceIndex < 0 || decoder == null) {
            file.SetReportStatus(ReportStatus.ErrorCodec);
            return false;
        }
        if (withDecoder) {
            NativeContext = NativeMethods.AllocContext(decoder);
            if (NativeContext == null
                || NativeMethods.ParametersToContext(NativeContext, source->Streams[SourceIndex]->CodecPar) < 0
                || NativeMethods.OpenCodec(NativeContext, decoder, null) < 0) {
                file.SetReportStatus(ReportStatus.ErrorCodec);
                return false;
            }
        }
        return true;
    }

    private static int ToMs(VideoFileIndex file, long timestamp) {
        // Converts a stream timestamp to milliseconds: with a time base of 1/90000, 180000 gives
        // 180000 * 1 * 1000 / 90000 = 2000. The product is formed in long before the division, and
        // the result is truncated to int.
        return (int)(timestamp * file.TimeBaseNum * 1000L / file.TimeBaseDen);
    }

    /// <summary>
    /// The key frames that the container marks, read from the packets without decoding.
    /// </summary>
    private unsafe List<PositionKey> ReadKeyFrames(VideoFileIndex file) {
        List<PositionKey> keys = new List<PositionKey>();
        NativePacket* packet = NativeMethods.PacketAlloc();
        while (!StopRequested && NativeMethods.ReadPacket(NativeHandle, packet) >= 0) {
            // The presentation time is preferred, with the decode time as a fallback; packets that
            // have neither are dropped.
            long pts = (packet->Pts != NativeMethods.NoPts) ? packet->Pts : packet->Dts;
            if (packet->StreamIndex == SourceIndex && (packet->Flags & NativeMethods.PacketFlagKey) != 0 && pts != NativeMethods.NoPts) {
                PositionKey key = new PositionKey();
                key.Position = pts;
                key.Index = ToMs(file, pts);
                keys.Add(key);
            }
            // Each packet is unreferenced after use, so the same packet can be reused for the next
            // read.
            NativeMethods.PacketUnref(packet);
        }
        NativeMethods.PacketFree(&packet);
        return keys;
    }

    /// <summary>
    /// Full analysis: every frame is decoded and compared with the one before on a 16x16 gray
    /// thumbnail; after the median filter the peaks of that difference are the scene cuts.
    /// </summary>
    private unsafe List<PositionKey> AnalyzeFrames(VideoFileIndex file) {
        List<long> positions = new List<long>();
        List<float> changes = new List<float>();
        byte[] previous = null;
        NativeFrame* frame = NativeMethods.FrameAlloc();
        NativePacket* packet = NativeMethods.PacketAlloc();
        while (!StopRequested && DecodeFrame(packet, frame, NativeMethods.NoPts)) {
            // Each frame is reduced to a 16x16 gray thumbnail and copied row by row, since the
            // bitmap stride can exceed 16 bytes.
            byte[] thumbnail = new byte[256];
            using (Bitmap bitmap = ToBitmap(frame, new Size(16, 16), FrameOptions.Gray)) {
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, 16, 16), ImageLockMode.ReadOnly, bitmap.PixelFormat);
                for (int y = 0; y < 16; y++) {
                    Marshal.Copy(bits.Scan0 + y * bits.Stride, thumbnail, y * 16, 16);
                }
                bitmap.UnlockBits(bits);
            }
            // The change is the mean absolute difference per pixel, from 0 to 255. The first frame
            // gets float.MaxValue, so it becomes a cut whenever its timestamp is known.
            float change = 0f;
            for (int i = 0; previous != null && i < 256; i++) {
                change += Math.Abs(thumbnail[i] - previous[i]) / 256f;
            }
            positions.Add(frame->BestEffortTimestamp);
            changes.Add(previous == null ? float.MaxValue : change);
            previous = thumbnail;
        }
        NativeMethods.PacketFree(&packet);
        NativeMethods.FrameFree(&frame);
        float[] values = changes.ToArray();
        ApplyMedianFilter(ref values, values.Length, 5);
        float[] sorted = (float[])values.Clone();
        Array.Sort(sorted);
        // The threshold is four times the median change, but never below 8: a median of 2.5 gives
        // 10, and a median of 1 gives 8.
        float threshold = Math.Max(sorted.Length > 0 ? sorted[sorted.Length / 2] * 4f : 0f, 8f);
        List<PositionKey> keys = new List<PositionKey>();
        for (int i = 0; i < values.Length; i++) {
            // A peak is at least as large as each neighbour that exists, so a plateau of equal
            // values above the threshold yields a key at each of its frames.
            bool peak = (i == 0 || values[i] >= values[i - 1]) && (i + 1 == values.Length || values[i] >= values[i + 1]);
            if (values[i] > threshold && peak && positions[i] != NativeMethods.NoPts) {
                PositionKey key = new PositionKey();
                key.Position = positions[i];
                key.Index = ToMs(file, positions[i]);
                keys.Add(key);
            }
        }
        return keys;
    }

    /// <summary>
    /// Decodes on until a frame at or after target (NoPts: the next frame); false at the end.
    /// </summary>
    private unsafe bool DecodeFrame(NativePacket* packet, NativeFrame* frame, long target) {
        // Returns false when a stop is requested, when the decoder reports an error other than
        // needing input, or once the drained decoder has no frames left.
        while (!StopRequested) {
            int received = NativeMethods.ReceiveFrame(NativeContext, frame);
            if (received >= 0) {
                // Frames without a timestamp are accepted, since they cannot be compared with the
                // target; earlier frames are dropped and the next one is received.
                if (target == NativeMethods.NoPts || frame->BestEffortTimestamp == NativeMethods.NoPts || frame->BestEffortTimestamp >= target) {
                    return true;
                }
                continue;
            }
            if (received != NativeMethods.ErrorAgain) {
                return false;
            }
            // The decoder wants more input: the next packet of the stream, or a flush at the end.
            int read;
            do {
                NativeMethods.PacketUnref(packet);
                read = NativeMethods.ReadPacket(NativeHandle, packet);
            } while (read >= 0 && packet->StreamIndex != SourceIndex);
            // At the end of the file a null packet is sent, which puts the decoder in drain mode
            // so buffered frames still come out.
            NativeMethods.SendPacket(NativeContext, read >= 0 ? packet : null);
            NativeMethods.PacketUnref(packet);
        }
        return false;
    }

    /// <summary>
    /// Scales a decoded frame to a bitmap: 8-bit gray or 24-bit colour.
    /// </summary>
    private unsafe Bitmap ToBitmap(NativeFrame* frame, Size size, FrameOptions format) {
        NativeFrame* scaled = AllocateFrame(size, format);
        // The scale context converts from the decoder's pixel format to the requested size and
        // format, and is freed right after this one frame.
        void* scaler = NativeMethods.ScaleContext(frame->Width, frame->Height, NativeContext->PixelFormat, size.Width, size.Height, (int)format, 2, null, null, null);
        NativeMethods.Scale(scaler, frame->Header.Data, frame->Header.LineSize, 0, frame->Height, scaled->Header.Data, scaled->Header.LineSize);
        NativeMethods.FreeScaleContext(scaler);
        bool gray = format == FrameOptions.Gray;
        Bitmap bitmap = new Bitmap(size.Width, size.Height, gray ? PixelFormat.Format8bppIndexed : PixelFormat.Format24bppRgb);
        if (gray) {
            // An 8-bit indexed bitmap gets a gray-ramp palette, so that index i shows as gray
            // level i.
            ColorPalette palette = bitmap.Palette;
            for (int i = 0; i < 256; i++) {
                palette.Entries[i] = Color.FromArgb(i, i, i);
            }
            bitmap.Palette = palette;
        }
        BitmapData bits = bitmap.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.WriteOnly, bitmap.PixelFormat);
        // Rows are copied one at a time because the frame's line size and the bitmap's stride may
        // differ; only width or width * 3 bytes of each row are image data.
        int rowBytes = gray ? size.Width : size.Width * 3;
        for (int y = 0; y < size.Height; y++) {
            Buffer.MemoryCopy((byte*)scaled->Header.Data[0] + (long)y * scaled->Header.LineSize[0], (byte*)bits.Scan0 + (long)y * bits.Stride, rowBytes, rowBytes);
        }
        bitmap.UnlockBits(bits);
        // The scaled native frame is freed here, and the caller owns the returned bitmap.
        FreeFrame(scaled);
        return bitmap;
    }

    /// <summary>
    /// Disposes the bitmaps held by the buffer's snapshots and clears their references; errors are
    /// logged, not thrown.
    /// </summary>
    public override void HandleChange(SequenceBuffer buffer) {
        try {
            if (buffer != null && buffer.Frames != null) {
                for (int index = 0; index < buffer.Frames.Length; index++) {
                    FrameSnapshot snapshot = buffer.Frames[index];
                    if (snapshot != null && snapshot.Frame != null) {
                        snapshot.Frame.Dispose();
                        buffer.Frames[index].Frame = null;
                    }
                }
            }
        } catch (Exception ex) {
            Trace.TraceError("Exception (traceline {0}, videoname {1} )\t{2}\n{3}", 1670, LeakLabel ?? "", ex.Message, ex.StackTrace);
        }
    }

    protected override unsafe void FreeFrame(NativeFrame* frame) {
        if (frame != null) {
            // The picture buffer is freed before the frame that points to it.
            Module1.FreePicture((HeaderBlock*)frame);
            Module1.FreeFrame(frame);
        }
    }

    /// <summary>
    /// Searches the ascending range values[low..high] and writes to *index an exact match, or else
    /// the last position whose value is below target. A target at or below values[low] gives low.
    /// Returns false for a bad range, including low equal to high, or for a target above
    /// values[high]. With values 0, 10, 20, 30 over 0..3 and target 15, the range narrows to low 1
    /// and high 2, giving 1.
    /// </summary>
    protected unsafe bool BinarySearchIndex(long[] values, long target, int low, int high, int* index) {
        if (low < 0 || high >= values.Length || low >= high) {
            return false;
        }
        if (target <= values[low]) {
            *index = low;
            return true;
        }
        long last = values[high];
        if (target > last) {
            return false;
        }
        if (target == last) {
            *index = high;
            return true;
        }
        for (int iteration = 0; iteration < 256; iteration++) {
            int middle = (low + high) / 2;
            long value = values[middle];
            if (value == target) {
                *index = middle;
                return true;
            }
            if (value < target) {
                low = middle;
            } else {
                high = middle;
            }
            if (high - low <= 1) {
                *index = low;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Replaces isolated dips. A value is replaced by the mean of its two neighbours only if it is
    /// at or below 1.01 times the value at sorted rank count / 200 (rank 5 for 1000 values), and
    /// also below 80% of the second-smallest value in its window. Fewer than 50 values are left as
    /// they are and report true; a window under 5 reports false.
    /// </summary>
    protected bool ApplyMedianFilter(ref float[] values, int count, int windowSize) {
        if (count < 50) {
            return true;
        }
        if (windowSize < 5) {
            return false;
        }
        float[] sorted = (float[])values.Clone();
        Array.Sort<float>(sorted, 0, count);
        float threshold = sorted[count / 200] * 1.01f;
        float[] neighbours = new float[windowSize];
        float[] result = new float[count];
        int half = windowSize / 2;
        // The first windowSize / 2 and last (windowSize + 1) / 2 values are kept unchanged, so the
        // window never reaches outside the array; with 5, that is 2 at the start and 3 at the end.
        int end = count - (windowSize + 1) / 2;
        for (int i = 0; i < half; i++) {
            result[i] = values[i];
        }
        for (int i = half; i < end; i++) {
            float value = values[i];
            if (value > threshold) {
                result[i] = value;
            } else {
                for (int n = 0; n < windowSize; n++) {
                    neighbours[n] = values[i - half + n];
                }
                Array.Sort<float>(neighbours);
                // With window values 1, 6, 7, 8, 9, a value of 1 is compared with 6 * 0.8 = 4.8
                // and so is replaced by the mean of its neighbours.
                if (value >= neighbours[1] * 0.800000011920929) {
                    result[i] = value;
                } else {
                    result[i] = (float)(((double)values[i - 1] + values[i + 1]) * 0.5);
                }
            }
        }
        for (int i = end; i < count; i++) {
            result[i] = values[i];
        }
        // The ref array is replaced by a new one of length count.
        values = result;
        return true;
    }

    /// <summary>
    /// Writes length, interval and count, then positions, values and markers, each as its length
    /// followed by its items. The arrays are first resized to count and markerCount, trimmed or
    /// padded with zeros. These parameters are not ref, so the caller's arrays are untouched.
    /// </summary>
    protected bool SaveState(string path, long length, int interval, int count, long[] positions, float[] values, int markerCount, long[] markers) {
        try {
            Array.Resize<long>(ref positions, count);
            Array.Resize<float>(ref values, count);
            Array.Resize<long>(ref markers, markerCount);
            FileInfo file = new FileInfo(path);
            if (!Directory.Exists(file.DirectoryName)) {
                Directory.CreateDirectory(file.DirectoryName);
            }
            // The whole file is built in memory and written in one call, so a serialization error
            // leaves any existing file as it was.
            using (MemoryStream buffer = new MemoryStream()) {
                BinaryWriter writer = new BinaryWriter(buffer);
                writer.Write(length);
                writer.Write(interval);
                writer.Write(count);
                writer.Write(positions.Length);
                foreach (long position in positions) {
                    writer.Write(position);
                }
                writer.Write(values.Length);
                foreach (float value in values) {
                    writer.Write(value);
                }
                writer.Write(markerCount);
                writer.Write(markers.Length);
                foreach (long marker in markers) {
                    writer.Write(marker);
                }
                writer.Flush();
                using (FileStream stream = new FileStream(path, FileMode.Create)) {
                    stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
                }
            }
            return true;
        } catch (Exception ex) {
            Trace.TraceError("Exception (traceline {0}, videoname {1} )\t{2}\n{3}", 1250, LeakLabel ?? "", ex.Message, ex.StackTrace);
            return false;
        }
    }

    /// <summary>
    /// Reads a file in the layout SaveState writes. Any error returns false, and fields already
    /// written through the pointers or refs keep what was read.
    /// </summary>
    protected unsafe bool LoadState(string path, long* length, int* interval, int* count, ref long[] positions, ref float[] values, int* markerCount, ref long[] markers) {
        try {
            if (!File.Exists(path)) {
                return false;
            }
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read)) {
                // Empty files and files over 1 GiB are refused before any reading.
                if (stream.Length <= 0L || stream.Length > 1073741824L) {
                    return false;
                }
                using (BinaryReader reader = new BinaryReader(stream)) {
                    *length = reader.ReadInt64();
                    *interval = reader.ReadInt32();
                    *count = reader.ReadInt32();
                    positions = ReadInt64Array(reader);
                    values = ReadSingleArray(reader);
                    *markerCount = reader.ReadInt32();
                    markers = ReadInt64Array(reader);
                }
            }
            return true;
        } catch (Exception ex) {
            Trace.TraceError("Exception (traceline {0}, videoname {1} )\t{2}\n{3}", 1290, LeakLabel ?? "", ex.Message, ex.StackTrace);
            return false;
        }
    }

    private static long[] ReadInt64Array(BinaryReader reader) {
        int length = reader.ReadInt32();
        // A stored length larger than the remaining bytes could hold is rejected, so a damaged
        // file fails with an exception instead of a huge allocation.
        if (length < 0 || length > (reader.BaseStream.Length - reader.BaseStream.Position) / sizeof(long)) {
            throw new InvalidDataException("Invalid array length.");
        }
        long[] result = new long[length];
        for (int i = 0; i < length; i++) {
            result[i] = reader.ReadInt64();
        }
        return result;
    }

    private static float[] ReadSingleArray(BinaryReader reader) {
        int length = reader.ReadInt32();
        if (length < 0 || length > (reader.BaseStream.Length - reader.BaseStream.Position) / sizeof(float)) {
            throw new InvalidDataException("Invalid array length.");
        }
        float[] result = new float[length];
        for (int i = 0; i < length; i++) {
            result[i] = reader.ReadSingle();
        }
        return result;
    }
}
