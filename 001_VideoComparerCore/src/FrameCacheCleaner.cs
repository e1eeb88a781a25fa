#define TRACE

using System;
using System.Diagnostics;
using System.IO;

internal class FrameCacheCleaner : FrameReaderBase {
    public FrameCacheCleaner() {
    }

    public override void HandleChange(SequenceBuffer buffer) {
        try {
            if (buffer != null && buffer.Frames != null) {
                for (int index = 0; index < buffer.Frames.Length; index++) {
                    FrameSnapshot snapshot = buffer.Frames[index];
                    if (snapshot != null && snapshot.Frame != null) {
                        snapshot.Frame.Dispose();
                        // The reference is cleared after Dispose so a second call skips the
                        // already released frame.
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
            Module1.a((HeaderBlock*)frame);
            Module1.a(frame);
        }
    }

    protected unsafe bool BinarySearchIndex(long[] values, long target, int low, int high, int* index) {
        // The range must hold at least two elements; low equal to high is rejected rather than
        // treated as a single-element search.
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
        // The loop keeps values[low] < target < values[high] and returns low once the two are
        // adjacent, so a missing target yields the index of the largest smaller value. The 256 cap
        // bounds the loop if the array is not sorted.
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
    /// On success values is replaced by a new array of exactly count elements; elements past count
    /// are dropped.
    /// </summary>
    protected bool ApplyMedianFilter(ref float[] values, int count, int windowSize) {
        // Fewer than 50 samples is reported as success with the array left untouched; only a
        // window narrower than 5 is a failure.
        if (count < 50) {
            return true;
        }
        if (windowSize < 5) {
            return false;
        }
        float[] sorted = (float[])values.Clone();
        Array.Sort<float>(sorted, 0, count);
        // The cutoff is just above the value at the 0.5th percentile of the sorted samples; with
        // 1000 samples it is sorted[5] * 1.01. Only samples at or below it are candidates for
        // replacement.
        float threshold = sorted[count / 200] * 1.01f;
        float[] neighbours = new float[windowSize];
        float[] result = new float[count];
        int half = windowSize / 2;
        // With windowSize 5 and count 100, half is 2 and end is 97, so indices 0..1 and 97..99 are
        // copied unchanged and every window stays inside the array.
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
                // A candidate is kept unless it falls below 80% of the second smallest value in
                // its window, so a single deep dip is replaced while a run of two or more low
                // values survives.
                if (value >= neighbours[1] * 0.800000011920929) {
                    result[i] = value;
                } else {
                    // The replacement is the mean of the two direct neighbours read from the
                    // unfiltered input, so earlier replacements never feed into later ones.
                    result[i] = (float)(((double)values[i - 1] + values[i + 1]) * 0.5);
                }
            }
        }
        for (int i = end; i < count; i++) {
            result[i] = values[i];
        }
        values = result;
        return true;
    }

    protected bool SaveState(string path, long length, int interval, int count, long[] positions, float[] values, int markerCount, long[] markers) {
        try {
            // The arrays are trimmed to the valid counts before writing so the stored lengths
            // match the element counts; a count larger than the array pads with zeros.
            Array.Resize<long>(ref positions, count);
            Array.Resize<float>(ref values, count);
            Array.Resize<long>(ref markers, markerCount);
            FileInfo file = new FileInfo(path);
            if (!Directory.Exists(file.DirectoryName)) {
                Directory.CreateDirectory(file.DirectoryName);
            }
            // The whole record is built in memory first, so the file is opened and truncated only
            // after serialisation has succeeded.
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

    protected unsafe bool LoadState(string path, long* length, int* interval, int* count, ref long[] positions, ref float[] values, int* markerCount, ref long[] markers) {
        try {
            if (!File.Exists(path)) {
                return false;
            }
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read)) {
                // Empty files and files over 1 GiB are rejected before any field is read.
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
        // A stored length larger than the bytes left in the stream is rejected before the
        // allocation, so a corrupt header cannot request a huge array.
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
