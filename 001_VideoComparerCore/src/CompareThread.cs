/*
 * Finds duplicate videos by comparing pairs of indexed files on worker threads that share one
 * ComparisonSession. Each CompareThread waits until the session reports its key frames read, then
 * takes pairs from TryAdvance one at a time under the session lock and runs ComparePair on them
 * outside it. For each pair, FramePairer places sample positions in a SyncPlan, either at the same
 * times in both files or at times shifted by the key-frame pattern. The reading worker is asked
 * through a process queue to load those frames, and TryFinalizeMatch scores the gray frames by
 * their phase-correlation peak. Matching pairs are added to the session's data pairs and merged
 * into color groups, and both files are saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

/// <summary>
/// FrameMatcherBase specialisation that fills a SyncPlan's sequences with frame positions and
/// scores loaded frames; IsSecondaryMatch and IsPrimaryMatch differ only in how the positions are
/// chosen, and both leave the pairs in plan.Tracks.
/// </summary>
internal class FramePairer : FrameMatcherBase
{
    /// <summary>
    /// Mean phase-correlation peak from which two files are duplicates.
    /// </summary>
    public const double SimilarityThreshold = 0.3;

    public FramePairer()
    {
    }

    /// <summary>
    /// Has an empty body; DisposeManaged still calls it before the base disposal runs.
    /// </summary>
    private void Release()
    {
    }

    /// <summary>
    /// Aligns the pair by key-frame pattern, then fills the display sequences on both sides of the
    /// aligned overlap; a failed alignment or any failed TryMatchFrame call returns false at once,
    /// leaving the sequences filled so far as they are.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public override bool IsPrimaryMatch(SyncPlan plan)
    {
        bool result;
        // IsCandidateFrame also writes plan.Groups, CurrentIndex and Step, which TryMatchFrame
        // reads below, so it must run first.
        if (!this.IsCandidateFrame(plan, MaxThreads * ActiveWorkerCount))
        {
            result = false;
        }
        else
        {
            // The loop runs for indexes 0 and 1, and each pass fills a DisplayBefore and a
            // DisplayAfter sequence.
            int i = 0;
            do
            {
                // The density is ActiveWorkerCount / 2 in integer division, so with
                // ActiveWorkerCount of 1 it is 0 and TryMatchFrame returns false.
                if (!this.TryMatchFrame(plan, plan.FindSequence(VideoComparerCore.SequenceType.DisplayBefore, i), ActiveWorkerCount / 2))
                {
                    return false;
                }
                if (!this.TryMatchFrame(plan, plan.FindSequence(VideoComparerCore.SequenceType.DisplayAfter, i), ActiveWorkerCount / 2))
                {
                    return false;
                }
                i++;
            }
            while (i < 2);
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Places sample positions at the same times in both files, taken from one file's index when
    /// one is usable and otherwise spread evenly by frame number; it also compares the chosen index
    /// entries of both files and records in plan.IsPaused whether they differed.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public override bool IsSecondaryMatch(SyncPlan plan)
    {
        bool result;
        try
        {
            // Starts from MaxThreads * ActiveWorkerCount, then is capped to one sample per 5 s of
            // duration and to frameCount - 1.
            int sampleCount = MaxThreads * ActiveWorkerCount;
            long frameCount = 0L;
            // For each branch, the file chained in Next is used when there is one, and the branch
            // itself otherwise.
            VideoFileIndex[] files = new VideoFileIndex[2];
            for (int i = 0; i < 2; i++)
            {
                VideoFileIndex branch = plan.Branches[i];
                VideoFileIndex selected;
                if (branch.Next != null)
                {
                    selected = branch.Next;
                }
                else
                {
                    selected = branch;
                }
                files[i] = selected;
            }
            // Only the first file that is complete, has a positive duration and holds at least
            // sampleCount index entries is used as the index source; -1 means neither file
            // qualifies.
            int indexedFile = -1;
            for (int j = 0; j < 2; j++)
            {
                VideoFileIndex candidate = files[j];
                if (candidate.IsComplete && candidate.DurationMs > 0L && (long)candidate.Entries.Length >= (long)sampleCount)
                {
                    indexedFile = j;
                    break;
                }
            }
            if (indexedFile >= 0)
            {
                // For example, an indexed file of 60000 ms allows at most 12 samples.
                sampleCount = Math.Min(sampleCount, (int)(files[indexedFile].DurationMs / 5000L));
                frameCount = files[indexedFile].FrameCount;
            }
            else
            {
                // Without an index the longer duration sets the cap, and the larger frame count is
                // the range the even spacing below is spread over.
                sampleCount = Math.Min(sampleCount, (int)Math.Max(files[0].DurationMs, files[1].DurationMs) / 5000);
                frameCount = Math.Max(files[0].FrameCount, files[1].FrameCount);
                VideoFileIndex reference = files[0];
                // The even-spacing path turns frame numbers into milliseconds and time-base ticks
                // from files[0], so a zero or negative time base or frame rate would give a
                // division by zero or meaningless positions.
                if (reference.TimeBaseDen <= 0 || reference.TimeBaseNum <= 0 || reference.FrameRate <= 0.0)
                {
                    return false;
                }
            }
            // Keeps every sample on a distinct interior frame; fewer than 8 samples or fewer than
            // 16 frames reject the pair.
            sampleCount = Math.Min(sampleCount, (int)frameCount - 1);
            if (sampleCount < 8)
            {
                return false;
            }
            if (frameCount < 16L)
            {
                return false;
            }
            // The entries count as the same only when an index source exists, both files are
            // complete with entries, and the two entry arrays have the same length; the sample
            // loop can still clear this.
            bool sameEntries = indexedFile >= 0;
            for (int k = 0; k < 2; k++)
            {
                VideoFileIndex checkedFile = files[k];
                if (!checkedFile.IsComplete || checkedFile.Entries == null)
                {
                    sameEntries = false;
                    break;
                }
            }
            if (sameEntries)
            {
                sameEntries = files[0].Entries.Length == files[1].Entries.Length;
            }
            // One holder per sample; each holder references the gray snapshots of both branches at
            // that sample.
            DualFrameHolder[] holders = new DualFrameHolder[sampleCount];
            SequenceBuffer[] sequences = new SequenceBuffer[2];
            for (int k = 0; k < 2; k++)
            {
                // A missing gray sequence for either branch rejects the pair before any positions
                // are written.
                sequences[k] = plan.FindSequence(VideoComparerCore.SequenceType.GrayPairing, k);
                if (sequences[k] == null)
                {
                    return false;
                }
                sequences[k].Frames = new FrameSnapshot[sampleCount];
            }
            // When no file was chosen, source stays null and the position arrays stay null, so the
            // loop below takes the even-spacing branch.
            VideoFileIndex source = (indexedFile >= 0) ? files[indexedFile] : null;
            TimedPositionKey[] timedKeys = null;
            TimestampKey[] timestampKeys = null;
            ExtendedPositionKey[] extendedKeys = null;
            if (source != null)
            {
                // CastEntries fills whichever of the three typed views the entries support; the
                // views left null decide which fields are copied later.
                source.CastEntries(source.Entries, ref timedKeys, ref timestampKeys, ref extendedKeys);
            }
            int halfStep;
            if (source != null)
            {
                // This is half the width of one sample slice. With 100 entries and 10 samples it
                // is 5, so slice 3 covers entries 30 to 39 and its midpoint is entry 35.
                halfStep = source.Entries.Length / sampleCount / 2;
            }
            else
            {
                halfStep = 0;
            }
            for (int i = 0; i < sampleCount; i++)
            {
                int index = 0;
                long position = 0L;
                long offset = 0L;
                long endPosition = 0L;
                long span = 0L;
                // Indexed path: split the entries into sampleCount equal slices and pick one entry
                // per slice.
                if (indexedFile >= 0)
                {
                    int entryCount = source.Entries.Length;
                    int rangeStart = entryCount * i / sampleCount;
                    int rangeEnd = (i + 1) * entryCount / sampleCount;
                    int best = rangeStart;
                    long bestGap = -1L;
                    long gap = 0L;
                    // Only timed keys carry a gap, Position minus Offset. When there are no timed
                    // keys the gap stays 0 and the slice midpoint is used.
                    if (timedKeys != null)
                    {
                        TimedPositionKey key = timedKeys[rangeStart + halfStep];
                        gap = key.Position - key.Offset;
                    }
                    // A midpoint with gap 0 is taken directly; otherwise every entry in the slice
                    // is scanned and the one with the smallest gap wins, with the earliest entry
                    // winning ties.
                    if (gap == 0L)
                    {
                        bestGap = 0L;
                        best = rangeStart + halfStep;
                    }
                    else
                    {
                        int n = rangeStart;
                        while (n < rangeEnd)
                        {
                            long candidateGap;
                            if (timedKeys != null)
                            {
                                TimedPositionKey key = timedKeys[n];
                                candidateGap = key.Position - key.Offset;
                            }
                            else
                            {
                                candidateGap = 0L;
                            }
                            if (bestGap == -1L || candidateGap < bestGap)
                            {
                                bestGap = candidateGap;
                                best = n;
                            }
                            n++;
                        }
                    }
                    // Index and Position come from the base entry. Offset falls back to Position
                    // when there are no timed keys, and the end position comes from extended keys
                    // first, then from timestamp keys.
                    PositionKey entry = source.Entries[best];
                    index = entry.Index;
                    long entryPosition = entry.Position;
                    position = entryPosition;
                    long entryOffset;
                    if (timedKeys != null)
                    {
                        entryOffset = timedKeys[best].Offset;
                    }
                    else
                    {
                        entryOffset = entryPosition;
                    }
                    offset = entryOffset;
                    if (extendedKeys != null)
                    {
                        ExtendedPositionKey extended = extendedKeys[best];
                        endPosition = extended.EndPosition;
                        span = extended.Span;
                    }
                    else if (timestampKeys != null)
                    {
                        endPosition = timestampKeys[best].Timestamp;
                    }
                    // Compares the other file's entry at the same slot; one difference in Index or
                    // Position clears sameEntries for the rest of the loop.
                    if (sameEntries)
                    {
                        PositionKey other = files[1 - indexedFile].Entries[best];
                        PositionKey own = files[indexedFile].Entries[best];
                        if (own.Index != other.Index || own.Position != other.Position)
                        {
                            sameEntries = false;
                        }
                    }
                }
                else
                {
                    // Even-spacing path: sample i falls on frame (i+1)*frameCount/(sampleCount+1).
                    // With 1000 frames and 9 samples that gives frames 100, 200, up to 900, all
                    // inside the file.
                    int frame = (int)((long)(i + 1) * frameCount / (long)(sampleCount + 1));
                    VideoFileIndex timing = files[0];
                    int startMs = (int)timing.StartTimeMs;
                    // Frame number to milliseconds plus the start time; frame 100 at 25 fps gives
                    // 4000 ms after the start.
                    index = (int)Math.Round((double)frame * 1000.0 / files[0].FrameRate) + startMs;
                    // Milliseconds to time-base ticks as TimeBaseDen*ms/(TimeBaseNum*1000); at a
                    // 1/90000 time base, 4000 ms becomes 360000 ticks.
                    position = (long)timing.TimeBaseDen * (long)index / ((long)timing.TimeBaseNum * 1000L);
                    // The offset lies up to 20000 ms before the sample but never before the file
                    // start, and is converted with the same formula.
                    int earliest = Math.Max(startMs, index - 20000);
                    timing = files[0];
                    offset = (long)timing.TimeBaseDen * (long)earliest / ((long)timing.TimeBaseNum * 1000L);
                    // The end position is the file length scaled by the frame's share of all
                    // frames, and the span lies 5242880 bytes (5 MiB) earlier, clamped at 0.
                    endPosition = timing.FileLength * (long)frame / frameCount;
                    span = Math.Max(endPosition - 5242880L, 0L);
                }
                holders[i] = new DualFrameHolder();
                for (int k = 0; k < 2; k++)
                {
                    // Both branches get a separate snapshot with identical position fields, and
                    // the holder references those same snapshot objects.
                    sequences[k].Frames[i] = new FrameSnapshot();
                    sequences[k].Frames[i].Position.Index = index;
                    sequences[k].Frames[i].Position.Position = position;
                    sequences[k].Frames[i].Position.Offset = offset;
                    sequences[k].Frames[i].Position.EndPosition = endPosition;
                    sequences[k].Frames[i].Position.Span = span;
                    holders[i].Frames[k] = sequences[k].Frames[i];
                }
            }
            // Replaces any earlier tracks with the new holders, whose snapshots are shared with
            // the gray sequences.
            plan.Tracks = holders;
            sequences = null;
            for (int l = 0; l < 2; l++)
            {
                SequenceBuffer gray = plan.FindSequence(VideoComparerCore.SequenceType.GrayPairing, l);
                SequenceBuffer display = plan.FindSequence(VideoComparerCore.SequenceType.DisplayPairing, l);
                // The display sequences get fresh snapshots with copied positions, so loading
                // display frames does not touch the gray snapshots held in plan.Tracks.
                if (gray != null && gray.Frames != null && display != null)
                {
                    display.Frames = new FrameSnapshot[gray.Frames.Length];
                    for (int m = 0; m < gray.Frames.Length; m++)
                    {
                        display.Frames[m] = new FrameSnapshot();
                        display.Frames[m].Position.CopyFrom(gray.Frames[m].Position);
                    }
                }
            }
            files = null;
            // True only if every sample matched entry for entry; any other outcome sets IsPaused.
            plan.IsPaused = !sameEntries;
            result = (holders.Length > 0);
        }
        catch (Exception ex)
        {
            // Any exception is traced with its own traceline number and reported as no match.
            object[] args = new object[]
            {
                1082,
                ex.Message,
                ex.StackTrace
            };
            System.Diagnostics.Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", args);
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Aligns the pair by its key-frame pattern: the time shift that lines up the most key frames
    /// of both files, within 100 ms, maps the overlap into plan.Groups, and sampleCount gray frames
    /// are placed in it at the same content times on both sides.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    protected override bool IsCandidateFrame(SyncPlan plan, int sampleCount)
    {
        // The voting below needs at least three key frames in each file.
        VideoFileIndex first = plan.Branches[0];
        VideoFileIndex second = plan.Branches[1];
        if (first.Entries == null || second.Entries == null || first.Entries.Length < 3 || second.Entries.Length < 3)
        {
            return false;
        }
        // Both the vote buckets and the partner test use this 100 ms tolerance.
        const int tolerance = 100;
        Dictionary<int, int> votes = new Dictionary<int, int>();
        // Only every step-th key frame of the first file votes, so about 200 of them are compared
        // against all key frames of the second file.
        int step = Math.Max(1, first.Entries.Length / 200);
        for (int i = 0; i < first.Entries.Length; i += step)
        {
            for (int j = 0; j < second.Entries.Length; j++)
            {
                // Each pairing votes for the time difference rounded to 100 ms. For example, keys
                // at 5000 and 7030 differ by 2030, which is bucket 20 and a shift of 2000 ms.
                int bucket = (int)Math.Round((second.Entries[j].Index - first.Entries[i].Index) / (double)tolerance);
                int count;
                votes.TryGetValue(bucket, out count);
                votes[bucket] = count + 1;
            }
        }
        // The bucket with the most votes wins. On ties the one the dictionary enumerates first is
        // kept, and with no votes the shift stays 0.
        int bestBucket = 0;
        int bestVotes = 0;
        foreach (KeyValuePair<int, int> vote in votes)
        {
            if (vote.Value > bestVotes)
            {
                bestVotes = vote.Value;
                bestBucket = vote.Key;
            }
        }
        int shift = bestBucket * tolerance;
        // The overlap is measured in the first file's time: the second file's range is moved back
        // by shift and intersected with the first file's range.
        long start = Math.Max(first.StartTimeMs, second.StartTimeMs - shift);
        long end = Math.Min(first.StartTimeMs + first.DurationMs, second.StartTimeMs + second.DurationMs - shift);
        // The shift holds when at least half of the key frames of the overlap have a partner.
        int inside = 0;
        // A key frame counts as matched when some key frame of the second file lies within 100 ms
        // of key + shift.
        int matched = 0;
        foreach (PositionKey key in first.Entries)
        {
            if (key.Index < start || key.Index > end)
            {
                continue;
            }
            inside++;
            foreach (PositionKey other in second.Entries)
            {
                if (Math.Abs(other.Index - key.Index - shift) <= tolerance)
                {
                    matched++;
                    break;
                }
            }
        }
        // One sample per 5 s of overlap, so at least 8 samples require an overlap of 40 s or more.
        sampleCount = Math.Min(sampleCount, (int)((end - start) / 5000L));
        // Rejects fewer than 3 matched keys, or fewer matched than half of the keys inside the
        // overlap.
        if (matched < 3 || matched * 2 < inside || sampleCount < 8)
        {
            return false;
        }
        // A single TimeMapper describes the whole overlap. CurrentIndex 0 and Step 1 make
        // TryMatchFrame use that mapper as both its previous and its current group.
        plan.ClearGroups();
        plan.Groups = new TimeMapper[1];
        plan.Groups[0] = new TimeMapper();
        plan.Groups[0].SourceOffset = (int)start;
        plan.Groups[0].TargetOffset = (int)start + shift;
        plan.Groups[0].Duration = end - start;
        plan.CurrentIndex = 0;
        plan.Step = 1;
        // Holders are created in the branch-0 pass and completed in the branch-1 pass, so the loop
        // over k must keep that order.
        DualFrameHolder[] holders = new DualFrameHolder[sampleCount];
        for (int k = 0; k < 2; k++)
        {
            VideoFileIndex file = plan.Branches[k];
            SequenceBuffer gray = plan.FindSequence(VideoComparerCore.SequenceType.GrayPairing, k);
            SequenceBuffer display = plan.FindSequence(VideoComparerCore.SequenceType.DisplayPairing, k);
            // The existing gray and display sequences of both branches are disposed and replaced,
            // discarding any positions IsSecondaryMatch wrote.
            gray.Dispose();
            display.Dispose();
            gray.Frames = new FrameSnapshot[sampleCount];
            display.Frames = new FrameSnapshot[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                // Samples are spread evenly inside the overlap, and branch 1 adds the shift. For
                // an overlap from 10000 to 70000 with 9 samples the first-file times are 16000,
                // 22000, up to 64000.
                int index = (int)(start + (i + 1) * (end - start) / (sampleCount + 1)) + ((k == 0) ? 0 : shift);
                gray.Frames[i] = new FrameSnapshot();
                gray.Frames[i].Position.Index = index;
                // Milliseconds are converted to ticks with each branch's own time base, so two
                // files with different time bases get different Position values for aligned times.
                gray.Frames[i].Position.Position = (long)file.TimeBaseDen * index / ((long)file.TimeBaseNum * 1000L);
                display.Frames[i] = new FrameSnapshot();
                display.Frames[i].Position.CopyFrom(gray.Frames[i].Position);
                if (k == 0)
                {
                    holders[i] = new DualFrameHolder();
                }
                holders[i].Frames[k] = gray.Frames[i];
            }
        }
        plan.Tracks = holders;
        return true;
    }

    /// <summary>
    /// Scores each pair of gray frames by the peak of its phase correlation, after the mean is
    /// taken out and a Hann window applied; plan.MaxDelta is the mean of the scores.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    protected override unsafe bool TryFinalizeMatch(SyncPlan plan, int sample_size, double threshold, MatchState regionForSearch, int resW, int resH)
    {
        // The correlation is computed on square size×size buffers taken from resW; LoadGray
        // rejects any frame not of exactly that size.
        int size = resW;
        float* first = this.GetWorkBuffer(VideoComparerCore.BufferPhaseCorr.Fft0, size);
        float* second = this.GetWorkBuffer(VideoComparerCore.BufferPhaseCorr.Fft1, size);
        float* correlation = this.GetWorkBuffer(VideoComparerCore.BufferPhaseCorr.PhaseCorr, size);
        double sum = 0.0;
        int scored = 0;
        // Pairs whose frames are missing or of the wrong size are skipped and left out of the
        // mean; their holders keep their previous Score and IsReady.
        for (int i = 0; i < sample_size; i++)
        {
            DualFrameHolder holder = plan.Tracks[i];
            if (!this.LoadGray(holder.Frames[0], first, size) || !this.LoadGray(holder.Frames[1], second, size))
            {
                continue;
            }
            // ComputeCorrelation writes size*size values into correlation. The peak search starts
            // from 0, so a map with no positive value scores 0.
            this.ComputeCorrelation(size, first, second, correlation);
            float peak = 0f;
            for (int n = 0; n < size * size; n++)
            {
                peak = Math.Max(peak, correlation[n]);
            }
            holder.Score = peak;
            holder.IsReady = true;
            sum += peak;
            scored++;
        }
        // The mean is taken over scored pairs only. Scores 0.5, 0.2 and 0.35 give 0.35, which
        // passes a threshold of 0.3.
        plan.MaxDelta = (scored > 0) ? sum / scored : 0.0;
        this.LastScore = plan.MaxDelta;
        // No scored pair means failure, whatever the threshold.
        return scored > 0 && plan.MaxDelta >= threshold;
    }

    /// <summary>
    /// Copies a square bitmap into a float buffer, subtracts its mean and applies a 2D Hann window;
    /// returns false when the snapshot, its frame or its size does not fit.
    /// </summary>
    private unsafe bool LoadGray(FrameSnapshot snapshot, float* image, int size)
    {
        if (snapshot == null || snapshot.Frame == null || snapshot.Frame.Width != size || snapshot.Frame.Height != size)
        {
            return false;
        }
        // The bits are locked read-only in the bitmap's own pixel format. Rows are stepped by
        // Stride, and one byte per pixel, row[x], is read.
        System.Drawing.Imaging.BitmapData bits = snapshot.Frame.LockBits(new Rectangle(0, 0, size, size), System.Drawing.Imaging.ImageLockMode.ReadOnly, snapshot.Frame.PixelFormat);
        float mean = 0f;
        for (int y = 0; y < size; y++)
        {
            byte* row = (byte*)bits.Scan0 + (long)y * bits.Stride;
            for (int x = 0; x < size; x++)
            {
                image[y * size + x] = row[x];
                mean += row[x];
            }
        }
        // The bitmap is unlocked right after the copy; the mean removal and the window work only
        // on the float buffer.
        snapshot.Frame.UnlockBits(bits);
        // The windowing below then multiplies the mean-free values.
        mean /= size * size;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Separable Hann window, the product of (1-cos(2πx/(N-1)))/2 and the same term in
                // y. Edge pixels get weight 0 and the centre close to 1, which damps border
                // effects in the correlation.
                double window = (1.0 - Math.Cos(2.0 * Math.PI * x / (size - 1))) * (1.0 - Math.Cos(2.0 * Math.PI * y / (size - 1))) / 4.0;
                image[y * size + x] = (float)((image[y * size + x] - mean) * window);
            }
        }
        return true;
    }

    /// <summary>
    /// Fills one display sequence with key-frame positions taken from a window just before or just
    /// after the aligned group, with the window as long as the group. Returns true with no frames
    /// when the window is empty, and false on bad input or an unknown kind.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    protected override bool TryMatchFrame(SyncPlan plan, SequenceBuffer sequence, int density)
    {
        if (density >= 1 && sequence != null)
        {
            // Step is the 1-based index of the previous group. IsCandidateFrame sets it to 1 with
            // CurrentIndex 0, so both mappers are groups[0].
            int step = plan.Step;
            if (step >= 1)
            {
                // sequence.Branch is the branch index, 0 for source and 1 for target,
                // selecting the offsets below.
                int branch = sequence.Branch;
                TimeMapper[] groups = plan.Groups;
                TimeMapper previous = groups[step - 1];
                int duration = (int)previous.Duration;
                TimeMapper current = groups[plan.CurrentIndex];
                int range;
                // With previous and current the same group, range equals the group's duration.
                if (branch == 0)
                {
                    range = duration - current.SourceOffset + previous.SourceOffset;
                }
                else
                {
                    range = duration - current.TargetOffset + previous.TargetOffset;
                }
                if (range <= 0)
                {
                    return false;
                }
                int start;
                int end;
                VideoComparerCore.SequenceType kind = sequence.Kind;
                // DisplayBefore ends where the current group starts on this branch; DisplayAfter
                // starts where the previous group ends.
                if (kind == VideoComparerCore.SequenceType.DisplayBefore)
                {
                    if (branch == 0)
                    {
                        end = current.SourceOffset;
                    }
                    else
                    {
                        end = current.TargetOffset;
                    }
                    start = end - range;
                }
                else
                {
                    // Any other sequence kind is refused.
                    if (kind != VideoComparerCore.SequenceType.DisplayAfter)
                    {
                        return false;
                    }
                    if (branch == 0)
                    {
                        start = previous.SourceOffset + duration;
                    }
                    else
                    {
                        start = previous.TargetOffset + duration;
                    }
                    end = start + range;
                }
                // The window is clamped to the file's time range. For a group at 10000 of 60000
                // ms, the before-window from -50000 to 10000 shrinks to 0 to 10000.
                start = Math.Max((int)plan.Branches[branch].StartTimeMs, start);
                VideoFileIndex file = plan.Branches[sequence.Branch];
                end = Math.Min((int)(file.DurationMs + file.StartTimeMs), end);
                // Density is scaled by the share of the window left after clamping, capped at 32.
                // In the example above, density 4 gives 10000*4/60000, which is 0 frames, so true
                // is returned with no frames.
                int count = Math.Min((end - start) * density / range, 32);
                if (count <= 0)
                {
                    return true;
                }
                TimedPositionKey[] timedKeys = null;
                TimestampKey[] timestampKeys = null;
                ExtendedPositionKey[] extendedKeys = null;
                // The typed views decide below how much of each chosen key is copied into the
                // snapshot.
                file.CastEntries(file.Entries, ref timedKeys, ref timestampKeys, ref extendedKeys);
                int first = 0;
                PositionKey[] entries = file.Entries;
                int entryCount = entries.Length;
                // Moves first to the first entry with Index at or after start, or to the entry
                // count if there is none.
                for (int l = 0; l < entryCount; l++)
                {
                    if (entries[first].Index >= start)
                    {
                        break;
                    }
                    first++;
                    if (first >= entryCount)
                    {
                        break;
                    }
                }
                // Moves last past every entry up to end, so last - first counts the entries from
                // start to end inclusive when the entries are in time order.
                int last = first;
                for (int l = last; l < entryCount; l++)
                {
                    if (entries[last].Index > end)
                    {
                        break;
                    }
                    last++;
                    if (last >= entryCount)
                    {
                        break;
                    }
                }
                // No key frame inside the window is not an error; the sequence's Frames are left
                // unchanged.
                int available = last - first;
                if (available <= 0)
                {
                    return true;
                }
                count = Math.Min(count, available);
                sequence.Frames = new FrameSnapshot[count];
                // Same slicing as in IsSecondaryMatch. With 10 entries and 4 frames, halfStep is 1
                // and the slices start at offsets 0, 2, 5 and 7.
                int halfStep = available / count / 2;
                for (int l = 0; l < count; l++)
                {
                    int rangeStart = l * available / count + first;
                    int rangeEnd = (l + 1) * available / count + first;
                    int best = 0;
                    long bestGap = -1L;
                    long gap;
                    if (timedKeys != null)
                    {
                        TimedPositionKey key = timedKeys[rangeStart + halfStep];
                        gap = key.Position - key.Offset;
                    }
                    else
                    {
                        gap = 0L;
                    }
                    // A midpoint without a gap is taken directly; otherwise the entry in the slice
                    // with the smallest Position - Offset is chosen.
                    if (gap == 0L)
                    {
                        best = rangeStart + halfStep;
                    }
                    else
                    {
                        int n = rangeStart;
                        while (n < rangeEnd)
                        {
                            TimedPositionKey key = timedKeys[n];
                            long candidateGap = key.Position - key.Offset;
                            if (bestGap == -1L || candidateGap < bestGap)
                            {
                                bestGap = candidateGap;
                                best = n;
                            }
                            n++;
                        }
                    }
                    // The richest available key type is copied whole; with no typed view only
                    // Index and Position are set.
                    sequence.Frames[l] = new FrameSnapshot();
                    if (extendedKeys != null)
                    {
                        sequence.Frames[l].Position.CopyFrom(extendedKeys[best]);
                    }
                    else if (timestampKeys != null)
                    {
                        sequence.Frames[l].Position.CopyFrom(timestampKeys[best]);
                    }
                    else if (timedKeys != null)
                    {
                        ((TimedPositionKey)sequence.Frames[l].Position).CopyFrom(timedKeys[best]);
                    }
                    else
                    {
                        PositionKey entry = file.Entries[best];
                        PositionKey target = sequence.Frames[l].Position;
                        target.Index = entry.Index;
                        target.Position = entry.Position;
                    }
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// On disposal Release runs first, and the base cleanup runs in finally even if Release throws.
    /// </summary>
    protected override void DisposeManaged([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            try
            {
                this.Release();
            }
            finally
            {
                base.DisposeManaged(true);
            }
        }
        else
        {
            base.DisposeManaged(false);
        }
    }
}

internal partial class ProcessingContext : IDisposable
{
    /// <summary>
    /// Volatile so that IsDeleted reads see writes made by other threads.
    /// </summary>
    protected volatile bool Deleted;

    protected SizeF ScaleFactor;

    protected Size BlockSize;

    /// <summary>
    /// Native handle created in the constructor and freed by Dispose(true); it is null when
    /// allocation returned null.
    /// </summary>
    protected unsafe NativeHandle* NativeBuffer;

    /// <summary>
    /// Starts at 10 and is exposed through MaxRetries.
    /// </summary>
    protected int RetryCount;

    /// <summary>
    /// Null until a caller assigns ReadySignal.
    /// </summary>
    protected System.Threading.AutoResetEvent ReadyEvent;

    /// <summary>
    /// Sets the defaults, a 2.9 scale factor and 32×32 blocks, and builds the native handle in a
    /// 56-byte block from Module1.
    /// </summary>
    public unsafe ProcessingContext()
    {
        this.Deleted = false;
        this.RetryCount = 10;
        SizeF scaleFactor = new SizeF(2.9f, 2.9f);
        this.ScaleFactor = scaleFactor;
        Size blockSize = new Size(32, 32);
        this.BlockSize = blockSize;
        // If CreateHandle throws, the raw block is freed before the exception propagates, so no
        // allocation leaks; a null allocation simply leaves NativeBuffer null.
        NativeHandle* ptr = (NativeHandle*)Module1.Allocate(56UL);
        NativeHandle* value;
        try
        {
            if (ptr != null)
            {
                value = Module1.CreateHandle(ptr);
            }
            else
            {
                value = null;
            }
        }
        catch
        {
            Module1.Free(ptr);
            throw;
        }
        this.NativeBuffer = value;
        this.ReadyEvent = null;
    }

    public bool IsDeleted
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return this.Deleted;
        }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            this.Deleted = value;
        }
    }

    public int MaxRetries
    {
        get
        {
            return this.RetryCount;
        }
        set
        {
            this.RetryCount = value;
        }
    }

    public System.Threading.AutoResetEvent ReadySignal
    {
        get
        {
            return this.ReadyEvent;
        }
        set
        {
            this.ReadyEvent = value;
        }
    }

    /// <summary>
    /// The native buffer is freed only on the disposing path. It is set to null afterwards, so a
    /// second Dispose passes null to Module1.Free.
    /// </summary>
    protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            Module1.Free(this.NativeBuffer);
            this.NativeBuffer = null;
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
}

internal partial class CompareThread : VideoComparerCore.VcClassThread
{
    /// <summary>
    /// Session shared by all workers; every read and write of it here happens inside lock(State) or
    /// Monitor.TryEnter on it.
    /// </summary>
    protected ComparisonSession State;

    /// <summary>
    /// Slot of this worker in State.ProcessStates.
    /// </summary>
    protected int WorkerIndex;

    protected int Offset;

    protected double Speed;

    protected double Elapsed;

    protected FrameMatcherBase Comparer;

    protected ProcessingContext Buffer;

    protected bool Silent;

    /// <summary>
    /// Slot marked as Error when CompareFiles fails; the constructor sets it to the worker index.
    /// </summary>
    protected int ErrorIndex;

    /// <summary>
    /// Makes TrimCache write its size warning only once per worker.
    /// </summary>
    protected bool CacheTrimmed;

    /// <summary>
    /// Passed with Silent to VideoFileIndex.Save for every file saved after a match.
    /// </summary>
    protected string Tag;

    /// <summary>
    /// Disposes the owned comparer and context and clears the fields, so repeated calls do nothing.
    /// </summary>
    private void ReleaseResources()
    {
        FrameMatcherBase comparer = this.Comparer;
        if (comparer != null)
        {
            comparer.Dispose();
        }
        this.Comparer = null;
        ProcessingContext buffer = this.Buffer;
        if (buffer != null)
        {
            buffer.Dispose();
        }
        this.Buffer = null;
    }

    /// <summary>
    /// Runs the comparison, then reports this worker's final state to the session. m_bIsCompleted
    /// becomes true only after the status update.
    /// </summary>
    public override void DoWork()
    {
        this.m_bIsCompleted = false;
        this.m_bIsException = false;
        this.CompareFiles();
        ComparisonSession session = this.State;
        if (session != null)
        {
            bool isMonitor = false;
            try
            {
                // Waits at most 30 s for the session lock. If the wait times out, the error mark
                // and UpdateStatus still run, only without the lock.
                isMonitor = System.Threading.Monitor.TryEnter(session, 30000);
                if (this.m_bIsException)
                {
                    int index = this.ErrorIndex;
                    session.ProcessStates[index] = VideoComparerCore.ProcessStatus.Error;
                }
                // Folds this worker's state into the session-wide ProcessState.
                this.UpdateStatus();
                if (isMonitor)
                {
                    isMonitor = false;
                    System.Threading.Monitor.Exit(session);
                }
            }
            catch (Exception)
            {
                if (isMonitor)
                {
                    isMonitor = false;
                    System.Threading.Monitor.Exit(session);
                }
            }
        }
        // Exceptions from the status update are swallowed after the lock is released, so
        // completion is always flagged.
        this.m_bIsCompleted = true;
    }

    /// <summary>
    /// Each worker owns its FramePairer, configured with the given time-ratio limit and the range 0
    /// to int.MaxValue.
    /// </summary>
    public CompareThread(int workerIndex, double timeRatioMax)
    {
        this.WorkerIndex = workerIndex;
        this.ErrorIndex = workerIndex;
        this.Comparer = new FramePairer();
        this.Comparer.Configure(timeRatioMax, 0, int.MaxValue);
        this.CacheTrimmed = false;
    }

    /// <summary>
    /// The comparing loop: once every file is read, TryAdvance hands out the pairs, and each one
    /// is compared and counted in ComparisonDoneCount.
    /// </summary>
    private unsafe void CompareFiles()
    {
        try
        {
            // A null State makes this lock throw; the catch below then marks the worker as failed.
            lock (this.State)
            {
                this.State.ProcessStates[this.WorkerIndex] = VideoComparerCore.ProcessStatus.Started;
            }
            bool ready = false;
            // Polls every 10 ms until the session's read state reaches ReadKeyFrameCompleted,
            // pinging EventPing on each turn, or until a stop is requested.
            while (!ready && !this.m_bStopThread)
            {
                this.EventPing.Set();
                lock (this.State)
                {
                    ready = this.State.ReadState >= VideoComparerCore.ReadStatus.ReadKeyFrameCompleted;
                    // IsInitialized ensures only the first worker that sees the ready state resets
                    // the pair counters.
                    if (ready && !this.State.IsInitialized)
                    {
                        this.ResetCounters();
                        this.State.IsInitialized = true;
                    }
                }
                if (!ready)
                {
                    System.Threading.Thread.Sleep(10);
                }
            }
            // Each turn takes one pair under the lock and compares it outside, so several workers
            // compare different pairs at the same time.
            while (!this.m_bStopThread)
            {
                this.EventPing.Set();
                int frameIndex;
                int decodedIndex;
                VideoFileIndex first = null;
                VideoFileIndex second = null;
                lock (this.State)
                {
                    // TryAdvance moves the shared pair cursor, so it must run inside the lock.
                    if (this.TryAdvance(&frameIndex, &decodedIndex))
                    {
                        // In sequential mode the first file comes from SourceItems; otherwise both
                        // files come from SearchItems.
                        first = this.State.UsesSequentialIndex ? this.State.SourceItems[frameIndex] : this.State.SearchItems[frameIndex];
                        second = this.State.SearchItems[decodedIndex];
                    }
                }
                // No pair left means this worker is done: it records ReportPairCompleted and
                // leaves the loop.
                if (first == null)
                {
                    lock (this.State)
                    {
                        this.State.ProcessStates[this.WorkerIndex] = VideoComparerCore.ProcessStatus.ReportPairCompleted;
                    }
                    break;
                }
                this.ComparePair(first, second);
                // The count is incremented whether or not the pair matched.
                lock (this.State)
                {
                    this.State.ComparisonDoneCount++;
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception ends this worker and sets m_bIsException, which DoWork turns into an
            // Error state.
            System.Diagnostics.Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 1150, ex.Message, ex.StackTrace);
            this.m_bIsException = true;
        }
    }

    /// <summary>
    /// Compares two files: the duration ratio, then frames at the same times, and in Thorough and
    /// Full modes frames aligned by the key-frame pattern; a similar pair is built with its
    /// display frames and grouped.
    /// </summary>
    private unsafe void ComparePair(VideoFileIndex first, VideoFileIndex second)
    {
        // The plan is disposed in finally on every path, including early returns and exceptions.
        SyncPlan plan = new SyncPlan();
        plan.Branches[0] = first;
        plan.Branches[1] = second;
        try
        {
            // The cheap checks run first; a rejected pair is not loaded at all.
            if (!this.Comparer.IsRatioAcceptable(plan) || !this.Comparer.IsAligned(plan))
            {
                return;
            }
            // First attempt: positions at the same times in both files, frames loaded through the
            // ReadVideoPair queue, then IsSimilar.
            bool similar = this.Comparer.IsSecondaryMatch(plan) && this.ReadFrames(plan, VideoComparerCore.QueueCompareContainer.ReadVideoPair)
                && this.Comparer.IsSimilar(plan, FramePairer.SimilarityThreshold);
            // Only in Thorough or higher scan modes, the pattern-aligned positions from
            // IsPrimaryMatch replace the first attempt's and are loaded and tested again.
            if (!similar && this.State.ScanMode >= VideoComparerCore.ScanType.Thorough && this.Comparer.IsPrimaryMatch(plan))
            {
                similar = this.ReadFrames(plan, VideoComparerCore.QueueCompareContainer.ReadVideoPair) && this.Comparer.IsSimilar(plan, FramePairer.SimilarityThreshold);
            }
            // A similar pair also needs its border frames loaded through ReadVideoBorder before
            // the pair data is built.
            if (!similar || !this.ReadFrames(plan, VideoComparerCore.QueueCompareContainer.ReadVideoBorder))
            {
                return;
            }
            VideoComparerCore.VcDataPair pair = new VideoComparerCore.VcDataPair();
            // The processor is disposed when this block ends; the pair is disposed here only when
            // ComparePair fails.
            using (VideoPairProcessor processor = new VideoPairProcessor())
            {
                if (!processor.ComparePair(plan, pair))
                {
                    pair.Dispose();
                    return;
                }
            }
            // Adding the pair, grouping it and saving both files happen under one lock, so other
            // workers see them together.
            lock (this.State)
            {
                this.State.DataPairs.Add(pair);
                bool isNewGroup;
                this.TryRegisterPair(plan, pair, &isNewGroup);
                this.SaveStream(first);
                this.SaveStream(second);
            }
        }
        finally
        {
            plan.Dispose();
        }
    }

    /// <summary>
    /// Asks the reading worker for the plan's frames through the queue and waits for them.
    /// </summary>
    private bool ReadFrames(SyncPlan plan, VideoComparerCore.QueueCompareContainer queue)
    {
        // IsBusy is set before the plan is queued, so the reading worker cannot clear it before
        // this method starts waiting.
        plan.IsBusy = true;
        lock (this.State)
        {
            this.State.ProcessQueues[(int)queue].Enqueue(plan);
        }
        // Polls every 5 ms until the reading worker clears IsBusy or a stop is requested.
        while (plan.IsBusy && !this.m_bStopThread)
        {
            this.EventPing.Set();
            System.Threading.Thread.Sleep(5);
        }
        // A stop while the plan was still busy returns false.
        return !plan.IsBusy;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool ResetCounters()
    {
        this.State.DecodedFrames = 0;
        this.State.MaxFrames = 0;
        this.State.ScanStep = 0;
        ComparisonSession session = this.State;
        int frameIndex;
        if (session.UsesSequentialIndex)
        {
            frameIndex = session.SourceItems.Count;
        }
        else
        {
            frameIndex = session.SearchItems.Count;
        }
        this.State.FrameIndex = frameIndex;
        this.State.ExpectedFrames = 0;
        // The second index ranges over all search items known at this moment; later items are
        // picked up by TryAdvance.
        this.State.ScannedFrames = this.State.SearchItems.Count;
        return true;
    }

    /// <summary>
    /// Raises every worker state to at least the session state, then sets the session state to the
    /// lowest worker state, never lowering it; this relies on the numeric order of ProcessStatus.
    /// </summary>
    public void UpdateStatus()
    {
        ComparisonSession session = this.State;
        VideoComparerCore.ProcessStatus[] states = session.ProcessStates;
        // The minimum starts from the first slot as read before the loop, before any raising is
        // applied to it.
        int lowest = (int)states[0];
        int i = 0;
        if (i < states.Length)
        {
            do
            {
                VideoComparerCore.ProcessStatus current = session.ProcessState;
                if ((int)states[i] < (int)current)
                {
                    states[i] = current;
                }
                lowest = Math.Min(lowest, (int)this.State.ProcessStates[i]);
                i++;
                session = this.State;
                states = session.ProcessStates;
            }
            while (i < states.Length);
        }
        // For example, with workers at Started and ReportPairCompleted and the session at Started,
        // the session state stays Started.
        lowest = Math.Max(lowest, (int)this.State.ProcessState);
        this.State.ProcessState = (VideoComparerCore.ProcessStatus)lowest;
    }

    public ComparisonSession Session
    {
        get
        {
            return this.State;
        }
        set
        {
            this.State = value;
        }
    }

    public int WorkerId
    {
        get
        {
            return this.WorkerIndex;
        }
        set
        {
            this.WorkerIndex = value;
        }
    }

    public double ElapsedTime
    {
        get
        {
            return this.Elapsed;
        }
        set
        {
            this.Elapsed = value;
        }
    }

    public bool IsSilent
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return this.Silent;
        }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            this.Silent = value;
        }
    }

    public string TagName
    {
        get
        {
            return this.Tag;
        }
        set
        {
            this.Tag = value;
        }
    }

    /// <summary>
    /// Adds the pair to a color group. The files' ReferenceIndex values are used as indexes into
    /// ColorGroups: with none set a new group is created, with one set the pair joins that group,
    /// and with two different ones the higher group is merged into the lower.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    protected unsafe bool TryRegisterPair(SyncPlan plan, VideoComparerCore.VcDataPair pair, bool* isNewGroup)
    {
        *isNewGroup = false;
        int target = -1;
        int merged = -1;
        // target ends as the smaller index that is set and merged as the larger one when the two
        // differ. For example, indexes 5 and 2 give target 2 and merged 5.
        for (int i = 0; i < 2; i++)
        {
            int reference = plan.Branches[i].ReferenceIndex;
            if (reference >= 0)
            {
                if (target >= 0)
                {
                    if (target != reference)
                    {
                        merged = Math.Max(target, reference);
                    }
                    target = Math.Min(target, plan.Branches[i].ReferenceIndex);
                }
                else
                {
                    target = reference;
                }
            }
        }
        // A temporary group holding this pair, both reports and both files; it is either appended
        // as a new group or merged into the target and disposed.
        CompareGroupSet group = new CompareGroupSet();
        group.DataPairs.Add(pair);
        for (int j = 0; j < 2; j++)
        {
            group.Reports.Add(plan.Branches[j].FileReport);
            group.GroupItems.Add(plan.Branches[j]);
        }
        if (target == -1)
        {
            *isNewGroup = true;
            target = this.State.ColorGroups.Count;
            this.State.ColorGroups.Add(group);
        }
        else
        {
            if (merged >= 0)
            {
                // An index outside ColorGroups returns false before anything is changed.
                if (!(merged < this.State.ColorGroups.Count && target < this.State.ColorGroups.Count))
                {
                    return false;
                }
                // insertAt becomes the number of pairs in groups 0 to target. With group sizes 3,
                // 1 and 2 and target 2 that is 6, the place just after the target group's pairs in
                // State.DataPairs.
                int insertAt = 0;
                int groupIndex = 0;
                int limit = target + 1;
                if (0 < Math.Min(limit, this.State.ColorGroups.Count))
                {
                    do
                    {
                        insertAt += this.State.ColorGroups[groupIndex].DataPairs.Count;
                        groupIndex++;
                    }
                    while (groupIndex < Math.Min(limit, this.State.ColorGroups.Count));
                }
                insertAt = Math.Max(0, Math.Min(this.State.DataPairs.Count, insertAt));
                int pairIndex = 0;
                if (0 < this.State.ColorGroups[merged].DataPairs.Count)
                {
                    do
                    {
                        int found = this.State.DataPairs.IndexOf(this.State.ColorGroups[merged].DataPairs[pairIndex]);
                        // Each pair of the merged group is moved to insertAt, so State.DataPairs
                        // keeps one group's pairs next to each other.
                        if (found >= 0 && found != insertAt)
                        {
                            this.State.DataPairs.RemoveAt(found);
                            int index = Math.Min(this.State.DataPairs.Count, insertAt);
                            this.State.DataPairs.Insert(index, this.State.ColorGroups[merged].DataPairs[pairIndex]);
                            insertAt++;
                        }
                        pairIndex++;
                    }
                    while (pairIndex < this.State.ColorGroups[merged].DataPairs.Count);
                }
                this.State.ColorGroups[target].MergeFrom(this.State.ColorGroups[merged]);
                IDisposable mergedGroup = this.State.ColorGroups[merged];
                if (mergedGroup != null)
                {
                    mergedGroup.Dispose();
                }
                // Because merged is larger than target, removing it does not shift the target's
                // index; only the groups after it are renumbered by SetGroup.
                this.State.ColorGroups.RemoveAt(merged);
                int k = merged;
                if (k < this.State.ColorGroups.Count)
                {
                    do
                    {
                        this.State.ColorGroups[k].SetGroup(k);
                        k++;
                    }
                    while (k < this.State.ColorGroups.Count);
                }
            }
            this.State.ColorGroups[target].MergeFrom(group);
            if (group != null)
            {
                group.Dispose();
            }
            group = this.State.ColorGroups[target];
        }
        // The duplicate-group count follows the number of groups after any merge.
        this.State.GroupDuplicatedCount = this.State.ColorGroups.Count;
        for (int l = 0; l < 2; l++)
        {
            VideoFileIndex file = plan.Branches[l];
            // Each file increases VideoDuplicatedCount only once, on its first match.
            if (!file.IsModified)
            {
                file.IsModified = true;
                ComparisonSession session = this.State;
                session.VideoDuplicatedCount++;
            }
            plan.Branches[l].FileReport.Duplicate = true;
        }
        // The pair's group, whether new or merged, is numbered with its final index before the
        // colors are assigned.
        group.SetGroup(target);
        this.State.AssignColorGroups();
        return true;
    }

    /// <summary>
    /// True only when one file's Next is the other file; two files without Next are never paired.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    protected bool ArePaired(VideoFileIndex first, VideoFileIndex second)
    {
        VideoFileIndex next = first.Next;
        if (next == null && second.Next == null)
        {
            return false;
        }
        if (next != second && second.Next != first)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the next pair of indexes, first from MaxFrames and second from DecodedFrames, and
    /// advances the cursor. Without sequential mode only pairs with first &lt; second are produced:
    /// three search items give (0,1), (0,2) and (1,2), then false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    protected unsafe bool TryAdvance(int* frameIndex, int* decodedIndex)
    {
        *decodedIndex = 0;
        *frameIndex = 0;
        ComparisonSession session = this.State;
        int maxFrames = session.MaxFrames;
        // When the first index reaches its limit, or in non-sequential mode reaches the second
        // index, it restarts at ScanStep and the second index moves on.
        if (maxFrames >= session.FrameIndex || (!session.UsesSequentialIndex && maxFrames >= session.DecodedFrames))
        {
            session.MaxFrames = session.ScanStep;
            session = this.State;
            int decoded = session.DecodedFrames;
            if (decoded <= session.ScannedFrames)
            {
                session.DecodedFrames = decoded + 1;
            }
        }
        session = this.State;
        // Once the second index passes all known search items, the limits are extended to items
        // added since the reset, so pairs with new files are still produced.
        if (session.DecodedFrames >= session.ScannedFrames)
        {
            if (session.UsesSequentialIndex)
            {
                session = this.State;
                if (session.SourceItems.Count > session.FrameIndex)
                {
                    session.ScanStep = 0;
                    this.State.FrameIndex = this.State.SourceItems.Count;
                }
            }
            session = this.State;
            int scanned = session.ScannedFrames;
            // ExpectedFrames keeps the previous limit before ScannedFrames grows to the current
            // search item count.
            if (this.State.SearchItems.Count > scanned)
            {
                session.ExpectedFrames = scanned;
                this.State.ScannedFrames = this.State.SearchItems.Count;
            }
            session = this.State;
            if (!session.UsesSequentialIndex)
            {
                session.ScanStep = 0;
                session = this.State;
                session.FrameIndex = session.ScannedFrames;
            }
        }
        *frameIndex = this.State.MaxFrames;
        int current = this.State.DecodedFrames;
        *decodedIndex = current;
        session = this.State;
        // False leaves the cursor as it is, so later calls keep returning false until new items
        // extend the limits.
        bool result = *frameIndex < session.FrameIndex && current < session.ScannedFrames;
        if (result)
        {
            session.MaxFrames = session.MaxFrames + 1;
        }
        return result;
    }

    /// <summary>
    /// Removes queued items whose Revision is 0, except the search item at the current second
    /// index, after disposing their sub-items. It also traces once when the queue exceeds twice the
    /// worker count plus 4; with 4 workers that is more than 16 items.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    protected bool TrimCache()
    {
        bool result;
        try
        {
            if (!this.CacheTrimmed)
            {
                ComparisonSession session = this.State;
                if (this.State.QueuedItems.Count > (session.ProcessStates.Length + 4) * 2)
                {
                    object[] args = new object[]
                    {
                        session.QueuedItems.Count
                    };
                    System.Diagnostics.Trace.TraceInformation("\tCleanListKfsFftCache too many listKfsFftCache\t{0}", args);
                    this.CacheTrimmed = true;
                }
            }
            // The loop walks backwards so removing an item does not skip the one after it.
            for (int i = this.State.QueuedItems.Count - 1; i >= 0; i--)
            {
                if (this.State.QueuedItems[i].Revision == 0)
                {
                    ComparisonSession current = this.State;
                    int decoded = current.DecodedFrames;
                    // A second index past the search items means no item is in use, so every item
                    // with Revision 0 is removed.
                    if (decoded >= this.State.SearchItems.Count || (decoded >= 0 && current.SearchItems[decoded] != this.State.QueuedItems[i]))
                    {
                        FrameMatcherBase.DisposeAll(this.State.QueuedItems[i].SubItems);
                        this.State.QueuedItems.Remove(this.State.QueuedItems[i]);
                    }
                }
            }
            result = true;
        }
        catch (Exception ex)
        {
            object[] args = new object[]
            {
                1202,
                ex.Message,
                ex.StackTrace
            };
            System.Diagnostics.Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", args);
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Saves the file only when it has a report, passing this worker's Silent and Tag; otherwise
    /// returns false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    protected bool SaveStream(VideoFileIndex file)
    {
        if (file != null && file.FileReport != null)
        {
            return file.Save(this.Silent, this.Tag);
        }
        return false;
    }

    /// <summary>
    /// The owned comparer and context are released first, and the base disposal runs in finally
    /// even if that throws.
    /// </summary>
    protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            try
            {
                this.ReleaseResources();
            }
            finally
            {
                base.Dispose(true);
            }
        }
        else
        {
            base.Dispose(false);
        }
    }
}
