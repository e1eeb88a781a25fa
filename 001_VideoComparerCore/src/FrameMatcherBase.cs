/*
 * Holds the limits of a scan and the checks that decide whether a video file or a pair of files
 * takes part in comparing: a duration range, a ratio of longer to shorter duration, and a
 * key-frame test that finds a fixed key-frame period and moves the file to a deeper reading level.
 * It also orders a pair and derives an edge length, spreads sample positions, searches position
 * data and picks a window of groups. It owns unmanaged phase-correlation buffers, which Dispose
 * frees. Configure sets the limits before the checks run. WaitForAccess and ReleaseWaiters hand a
 * ReportSlot between threads through SyncRoot and per-thread wake events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using VideoComparerCore;
using Path = System.IO.Path;

internal partial class FrameMatcherBase : IDisposable
{
    /// <summary>
    /// Volatile, so a value written through IsStopping on one thread is read fresh on another.
    /// </summary>
    protected volatile bool StopRequested;

    /// <summary>
    /// The lock that WaitForAccess releases while it waits and then takes again; callers of
    /// WaitForAccess must hold it.
    /// </summary>
    protected object SyncRoot;

    /// <summary>
    /// This instance's wake event: WaitForAccess adds it to a slot's Signals, and ReleaseWaiters
    /// sets it.
    /// </summary>
    protected AutoResetEvent WakeSignal;

    protected int ActiveWorkerCount;

    protected int MaxThreads;

    /// <summary>
    /// Largest accepted ratio of the longer duration to the shorter one; IsRatioAcceptable allows
    /// up to 0.5 above it.
    /// </summary>
    protected double MaxRatio;

    /// <summary>
    /// Freed together with the spectrum buffers in FreeWorkBuffers.
    /// </summary>
    protected unsafe double* ScoreBuffer;

    protected unsafe double* ResultBuffer;

    /// <summary>
    /// Side length of the square images the spectrum buffers were allocated for; it is 0 once they
    /// are freed.
    /// </summary>
    protected int BufferSize;

    protected double LastScore;

    protected int MinDurationSec;

    protected int MaxDurationSec;

    protected double[] ScoreHistory;

    /// <summary>
    /// One block per BufferPhaseCorr value, indexed by that value; GetWorkBuffer allocates each
    /// block on first use.
    /// </summary>
    protected unsafe float*[] SpectrumBuffers;

    protected int[] ShiftOffsets;

    protected int PendingCount;

    protected List<IndexPair> PrimaryPairs;

    protected List<IndexPair> SecondaryPairs;

    public FrameMatcherBase()
    {
        // These defaults hold until Configure runs: a ratio of at most 4.0 and durations from 120
        // to 86399 seconds.
        ActiveWorkerCount = 4;
        MaxThreads = 8;
        MaxRatio = 4.0;
        MinDurationSec = 120;
        MaxDurationSec = 86399;
    }

    /// <summary>
    /// Sets the rules of a scan: the duration-ratio limit and the duration limits in seconds.
    /// </summary>
    public void Configure(double maxRatio, int minDurationSec, int maxDurationSec)
    {
        MaxRatio = maxRatio;
        MinDurationSec = minDurationSec;
        MaxDurationSec = maxDurationSec;
    }

    public bool IsStopping
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return StopRequested;
        }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            StopRequested = value;
        }
    }

    public int WorkerCount
    {
        get
        {
            return ActiveWorkerCount;
        }
        set
        {
            ActiveWorkerCount = value;
        }
    }

    public double Score
    {
        get
        {
            return LastScore;
        }
        set
        {
            LastScore = value;
        }
    }

    public object Lock
    {
        get
        {
            return SyncRoot;
        }
        set
        {
            SyncRoot = value;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDurationInRange(VideoFileIndex file)
    {
        long durationMs = file.DurationMs;
        // Files under 120000 ms fail whatever MinDurationSec is. A failure status is written only
        // when it is higher than the current one, so an earlier, higher status stays. Example:
        // with limits of 120 to 3600 s, a 5000000 ms file gives 5000 s and takes
        // ErrorDurationGreaterMax, unless its status is already at or above that.
        if (durationMs >= 120000L)
        {
            long durationSec = durationMs / 1000;
            if (durationSec >= MinDurationSec)
            {
                if (durationSec <= MaxDurationSec)
                {
                    return true;
                }
                if (ReportStatus.ErrorDurationGreaterMax > file.CurrentReportStatus)
                {
                    file.CurrentReportStatus = ReportStatus.ErrorDurationGreaterMax;
                }
                return false;
            }
        }
        // Files under the fixed floor and files below MinDurationSec both end here.
        if (ReportStatus.ErrorDurationLessMin <= file.CurrentReportStatus)
        {
            return false;
        }
        file.CurrentReportStatus = ReportStatus.ErrorDurationLessMin;
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsRatioAcceptable(SyncPlan plan)
    {
        // A ratio of 0 is rejected. ComputeRatio returns 0 for a missing plan, for fewer than two
        // branches or for a shorter duration that is not positive. With the default 4.0, a
        // 40-minute file against a 9-minute one (about 4.44) passes, and against an 8-minute one
        // (5.0) it fails.
        double ratio = ComputeRatio(plan);
        if (ratio != 0.0 && !(ratio > MaxRatio + 0.5))
        {
            return true;
        }
        return false;
    }

    public double ComputeRatio(SyncPlan plan)
    {
        if (plan != null)
        {
            VideoFileIndex[] branches = plan.Branches;
            // Only the first two branches count, and any non-zero result is at least 1.0. Example:
            // 3600000 and 1800000 ms give 2.0.
            if (branches.Length >= 2)
            {
                long shortest = Math.Min(branches[0].DurationMs, branches[1].DurationMs);
                if (shortest <= 0)
                {
                    return 0.0;
                }
                VideoFileIndex[] current = plan.Branches;
                return (double)Math.Max(current[0].DurationMs, current[1].DurationMs) / (double)shortest;
            }
        }
        return 0.0;
    }

    /// <summary>
    /// The key-frame check of reading: key frames set at a fixed period carry no scene
    /// information, so the file moves up to a level that analyses its frames; false when it needs
    /// that level.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsKeyFrameIndexUsable(VideoFileIndex file)
    {
        int period;
        int skipped;
        // EstimateStepSize reports 0 when it finds no regular spacing; both detected fields get
        // the same period.
        EstimateStepSize(file.Entries, &period, &skipped);
        file.KfPeriodLowDetectedMs = period;
        file.KfPeriodHighDetectedMs = period;
        // A regular period found while the file is still below DetectKfFromHeaderSize raises its
        // read level through ResetKfStatus. At or above that level the index is kept, even when it
        // is regular.
        if (period > 0 && file.KfsReadStatus < ReadKfsStatus.DetectKfFromHeaderSize)
        {
            ResetKfStatus(file);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Orders the pair for comparing (FindBestAlignment).
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsAligned(SyncPlan plan)
    {
        int edgeMs;
        // Only the ordering and the true or false result are used; the edge length is dropped.
        return FindBestAlignment(plan, &edgeMs);
    }

    /// <summary>
    /// Scores the plan's gray frames into plan.MaxDelta; true when it reaches threshold.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsSimilar(SyncPlan plan, double threshold)
    {
        // A plan without Tracks scores with a count of 0. Both sides use FrameCacheCleaner's gray
        // image size, and no search region is passed.
        int count = (plan.Tracks != null) ? plan.Tracks.Length : 0;
        return TryFinalizeMatch(plan, count, threshold, null, FrameCacheCleaner.GraySize, FrameCacheCleaner.GraySize);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool IsPrimaryMatch(SyncPlan plan)
    {
        // This class reports no primary or secondary match.
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool IsSecondaryMatch(SyncPlan plan)
    {
        return false;
    }

    /// <summary>
    /// Calls FreeBuffers and then disposes each slot, and clears the list at the end; a null list
    /// is ignored.
    /// </summary>
    public static void DisposeAll(List<ReportSlot> slots)
    {
        if (slots != null)
        {
            int i = 0;
            if (0 < slots.Count)
            {
                do
                {
                    slots[i].FreeBuffers();
                    IDisposable disposable = slots[i];
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                    i++;
                }
                while (i < slots.Count);
            }
            slots.Clear();
        }
    }

    /// <summary>
    /// Moves ReadStatus to the enum value one above both KfsReadStatus and the current ReadStatus,
    /// or to forceDetection when that is higher. It then clamps the result. It is never below
    /// DetectKfFromHeaderSize and never above DetectKfFromFullAnalyze. DetectKfFromNearKf goes
    /// straight to DetectKfFromFullAnalyze, and the header-size level becomes full analysis for
    /// files under 480000 ms. Example: a 300000 ms file whose next level is DetectKfFromHeaderSize
    /// ends at DetectKfFromFullAnalyze.
    /// </summary>
    protected void UpdateKfStatus(VideoFileIndex file, ReadKfsStatus forceDetection)
    {
        if (file != null)
        {
            int nextStatus = Math.Max((int)file.KfsReadStatus, (int)file.ReadStatus) + 1;
            file.ReadStatus = (ReadKfsStatus)nextStatus;
            if (forceDetection > ReadKfsStatus.Unknown)
            {
                file.ReadStatus = (ReadKfsStatus)Math.Max(nextStatus, (int)forceDetection);
            }
            if (file.ReadStatus < ReadKfsStatus.DetectKfFromHeaderSize)
            {
                file.ReadStatus = ReadKfsStatus.DetectKfFromHeaderSize;
            }
            if (file.ReadStatus == ReadKfsStatus.DetectKfFromNearKf)
            {
                file.ReadStatus = ReadKfsStatus.DetectKfFromFullAnalyze;
            }
            if (file.ReadStatus > ReadKfsStatus.DetectKfFromFullAnalyze)
            {
                file.ReadStatus = ReadKfsStatus.DetectKfFromFullAnalyze;
            }
            if (file.ReadStatus == ReadKfsStatus.DetectKfFromHeaderSize && file.DurationMs < 4 * 120 * 1000)
            {
                file.ReadStatus = ReadKfsStatus.DetectKfFromFullAnalyze;
            }
        }
    }

    protected void ResetKfStatus(VideoFileIndex file)
    {
        // Unknown forces nothing, so only the one-step rise and the clamps apply.
        UpdateKfStatus(file, ReadKfsStatus.Unknown);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected virtual unsafe bool ComparePair(ReportSlot mp_values_src, ReportSlot mp_values_ref, double* multiplies_throughput)
    {
        // This class does no pair comparing and returns false.
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected virtual bool TryMatchFrame(SyncPlan plan, SequenceBuffer sequence, int density)
    {
        return false;
    }

    /// <summary>
    /// Spreads sample start positions evenly over the duration; each sample is
    /// sampleMs long, so the last start leaves room for it.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    protected bool BuildSampleOffsets(VideoFileIndex file, int sampleMs, double ratio, ref int[] positions)
    {
        // Zero or negative inputs, and a ratio above sampleMs, fail without touching positions.
        if (sampleMs <= 0 || ratio <= 0.0)
        {
            return false;
        }
        double sampleLength = (double)sampleMs;
        if (ratio > sampleLength)
        {
            return false;
        }
        long durationMs = file.DurationMs;
        if (durationMs <= 0)
        {
            return false;
        }
        long lengthMs = sampleMs;
        // From this formula, ratio is the number of samples that start within one sample length:
        // the free span times ratio over sampleMs, plus one. Example: 600000 ms, sampleMs 10000
        // and ratio 2 give 590000 * 2 / 10000 + 1 = 119 starts, 5000 ms apart, with the last at
        // StartTimeMs + 590000.
        double estimate = (double)(durationMs - lengthMs) * ratio / sampleLength + 1.0;
        int sampleCount = (int)Math.Round(estimate);
        // An estimate just over 1.25 rounds to 1 but still gets two samples, the first and the
        // last. A file shorter than sampleMs gives a negative estimate and still yields one
        // sample.
        if (estimate > 1.25 && sampleCount < 2)
        {
            sampleCount = 2;
        }
        else
        {
            sampleCount = Math.Max(sampleCount, 1);
        }
        int[] offsets = new int[sampleCount];
        positions = offsets;
        if (sampleCount <= 1)
        {
            // A single sample is centred: it starts half the free span after StartTimeMs.
            offsets[0] = (int)((file.DurationMs - lengthMs) / 2 + file.StartTimeMs);
        }
        else
        {
            int i = 0;
            if (0 < sampleCount)
            {
                long divisor = sampleCount - 1;
                long step = 0L;
                do
                {
                    // Multiplying before dividing, in long arithmetic, puts the last start exactly
                    // at the end of the free span without overflowing the product.
                    positions[i] = (int)((file.DurationMs - lengthMs) * step / divisor + file.StartTimeMs);
                    i++;
                    step++;
                }
                while (i < sampleCount);
            }
        }
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected unsafe bool FindBestAlignment(SyncPlan plan, int* edgeMs)
    {
        // Needs two non-null branches with at least one entry each, else false. The branches are
        // ordered by shorter duration, then fewer frames, then smaller file, then lower file name,
        // so two files end in the same order whichever way round they arrive unless every key is
        // equal. The plan's groups are cleared first.
        if (plan != null)
        {
            VideoFileIndex[] candidates = plan.Branches;
            if (candidates != null && candidates.Length >= 2 && candidates[0] != null && candidates[1] != null && candidates[0].Entries.Length >= 1 && candidates[1].Entries.Length >= 1)
            {
                plan.ClearGroups();
                VideoFileIndex[] branches = plan.Branches;
                VideoFileIndex second = branches[1];
                VideoFileIndex first = branches[0];
                bool swap = false;
                if (first.DurationMs > second.DurationMs)
                {
                    swap = true;
                }
                else if (first.DurationMs == second.DurationMs)
                {
                    if (first.FrameCount > second.FrameCount)
                    {
                        swap = true;
                    }
                    else if (first.FrameCount == second.FrameCount)
                    {
                        if (first.FileLength > second.FileLength)
                        {
                            swap = true;
                        }
                        else if (first.FileLength == second.FileLength && Path.GetFileName(plan.Branches[0].FilePath).CompareTo(Path.GetFileName(second.FilePath)) > 0)
                        {
                            swap = true;
                        }
                    }
                }
                if (swap)
                {
                    branches = plan.Branches;
                    VideoFileIndex held = branches[0];
                    branches[0] = branches[1];
                    plan.Branches[1] = held;
                }
                VideoFileIndex[] ordered = plan.Branches;
                int shorterIndex;
                if (ordered[0].DurationMs <= ordered[1].DurationMs)
                {
                    shorterIndex = 0;
                }
                else
                {
                    shorterIndex = 1;
                }
                // Counter records which side is shorter; FindDurationWindow reads the other side
                // through 1 - Counter.
                plan.Counter = shorterIndex;
                long duration = ordered[shorterIndex].DurationMs;
                if (duration <= 10)
                {
                    return false;
                }
                // The edge is 0.12 ms per second of the shorter file plus 100 ms. It is held
                // between a minimum and 1000 ms, where the minimum is 500 ms when either side's
                // key frames come from header sizes and 300 ms otherwise, then rounded to the
                // nearest 100. Example: 3600000 ms gives 532, rounded to 500; 600000 ms gives 172,
                // raised to 300.
                int minimumMs = 300;
                if (ordered[0].KfsReadStatus == ReadKfsStatus.DetectKfFromHeaderSize || ordered[1].KfsReadStatus == ReadKfsStatus.DetectKfFromHeaderSize)
                {
                    minimumMs = 500;
                }
                double estimate = duration * 0.00012 + 100.0;
                int roundedMs = (int)Math.Round(estimate);
                *edgeMs = roundedMs;
                *edgeMs = (Math.Max(minimumMs, Math.Min(1000, roundedMs)) + 50) / 100 * 100;
                return true;
            }
        }
        return false;
    }

    protected unsafe void ComputeCorrelation(int size, float* img1, float* img2, float* i1_i2)
    {
        // The Temp0 buffer is reused while the size stays the same; a different size reallocates
        // every work buffer first.
        Module1.PhaseCorrelation(GetWorkBuffer(BufferPhaseCorr.Temp0, size), size, img1, img2, i1_i2);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected unsafe bool BinarySearchIndex(PositionKey[] entries, int target, int min, int max, int* result)
    {
        // Expects entries sorted by Index, and min < max, both inside the array. Returns the exact
        // match if there is one, otherwise the last position whose Index is below target. A target
        // at or before entries[min] gives min, and a target above entries[max] fails. Example:
        // Index values 0, 100, 200, 300 and target 150 narrow to min 1, max 2 and give 1.
        if (min >= 0 && max < entries.Length && min < max)
        {
            if (target <= entries[min].Index)
            {
                *result = min;
                return true;
            }
            int maxValue = entries[max].Index;
            if (target > maxValue)
            {
                return false;
            }
            if (target == maxValue)
            {
                *result = max;
                return true;
            }
            int iterations = 0;
            while (true)
            {
                int middle = (min + max) / 2;
                int middleValue = entries[middle].Index;
                if (middleValue == target)
                {
                    *result = middle;
                    return true;
                }
                if (middleValue < target)
                {
                    min = middle;
                }
                else
                {
                    max = middle;
                }
                if (max - min <= 1)
                {
                    *result = min;
                    return true;
                }
                if (++iterations >= 256)
                {
                    return false;
                }
            }
        }
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected bool IsOutsideBounds(SyncPlan plan, TimeMapper group)
    {
        // True unless both spans fit and start at 0 or later: the group's source span within the
        // first branch and its target span, of the same Duration, within the second. Example:
        // SourceOffset 1000 and Duration 5000 against a 5500 ms first branch is outside.
        int sourceOffset = group.SourceOffset;
        if (sourceOffset >= 0)
        {
            VideoFileIndex[] branches = plan.Branches;
            long duration = group.Duration;
            if (sourceOffset + duration <= branches[0].DurationMs)
            {
                int targetOffset = group.TargetOffset;
                if (targetOffset >= 0 && targetOffset + duration <= branches[1].DurationMs)
                {
                    return false;
                }
                return true;
            }
        }
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected virtual bool TryFinalizeMatch(SyncPlan plan, int sample_size, double threshold, MatchState regionForSearch, int resW, int resH)
    {
        // IsSimilar calls this; here it returns false and leaves the plan untouched.
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected bool ReleaseWaiters(ReportSlot slot)
    {
        // Sets the state that WaitForAccess waits for, then sets every registered wake event. The
        // events stay in the list, and each waiter removes its own. Always true.
        slot.Kind = WaitState.eThreadIleTasksNumber;
        List<AutoResetEvent> signals = slot.Signals;
        if (signals != null)
        {
            int i = 0;
            if (0 < signals.Count)
            {
                do
                {
                    slot.Signals[i].Set();
                    i++;
                }
                while (i < slot.Signals.Count);
            }
        }
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected bool WaitForAccess(ReportSlot slot)
    {
        // Caller must hold SyncRoot. While the slot is in eThreadTasksAllCompleted, the caller's
        // WakeSignal is registered and the lock released. The thread waits up to 30 s for
        // ReleaseWaiters, then takes the lock again, also within 30 s. At most two rounds are
        // tried. A timeout returns false without SyncRoot held. A final state other than
        // eThreadIleTasksNumber returns false with the lock held.
        int attempt = 0;
        do
        {
            if (slot.Kind == WaitState.eThreadTasksAllCompleted)
            {
                if (slot.Signals == null)
                {
                    slot.Signals = new List<AutoResetEvent>();
                }
                slot.Signals.Add(WakeSignal);
                // Reset happens before the lock is released, so a Set left over from an earlier
                // handoff does not end this wait at once.
                WakeSignal.Reset();
                Monitor.Exit(SyncRoot);
                if (!WakeSignal.WaitOne(30000))
                {
                    Trace.Assert(false);
                    return false;
                }
                if (!Monitor.TryEnter(SyncRoot, 30000))
                {
                    return false;
                }
                slot.Signals.Remove(WakeSignal);
            }
            if (slot.Kind == WaitState.eThreadIleTasksNumber)
            {
                break;
            }
            attempt++;
        }
        while (attempt < 2);
        if (slot.Kind != WaitState.eThreadIleTasksNumber)
        {
            Trace.Assert(false);
            return false;
        }
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected virtual bool IsCandidateFrame(SyncPlan plan, int sampleCount)
    {
        // This class finds no candidate frame.
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected unsafe bool FindDurationWindow(SyncPlan plan, int offsetMs, int* start, int* end)
    {
        // Picks the run of groups between CurrentIndex and Step whose last matched entries have
        // the largest mean squared Time. It returns the first matched group and one past the last
        // matched group in that run. The result is always true; when no window qualifies,
        // CurrentIndex and Step are returned.
        double bestScore = -1.0;
        int currentIndex = plan.CurrentIndex;
        int bestStart = currentIndex;
        int step = plan.Step;
        int bestEnd = step;
        int windowSize = step - currentIndex;
        int groupCount = plan.Groups.Length;
        if (groupCount >= 2)
        {
            // Groups are taken as evenly spread over the other branch after offsetMs, so the
            // window holds as many groups as fit into 2400000 ms. Example: an other branch of
            // 3600000 ms, offset 0 and 61 groups give a spacing of 60000 ms and a window of 41.
            int groupSpacing = (int)((plan.Branches[1 - plan.Counter].DurationMs - offsetMs) / (groupCount - 1));
            if (groupSpacing > 0)
            {
                windowSize = (int)Math.Round((double)(2400000 - offsetMs) / (double)groupSpacing) + 1;
            }
        }
        int lastStart = plan.Step - windowSize;
        int firstStart = plan.CurrentIndex;
        // When the range is not at least one group longer than the window, the whole range is
        // returned.
        if (lastStart - firstStart >= 1)
        {
            int windowStart = firstStart;
            if (windowStart <= lastStart)
            {
                int windowEnd = windowStart + windowSize;
                do
                {
                    int matchedStart = windowEnd;
                    int matchedEnd = windowStart;
                    double sumSquares = 0.0;
                    int sampled = 0;
                    int matched = 0;
                    int groupIndex = windowStart;
                    double average = -1.0;
                    if (windowStart < windowEnd)
                    {
                        do
                        {
                            TimeMapper group = plan.Groups[groupIndex];
                            int entryIndex = group.LastIndex;
                            if (entryIndex >= 0)
                            {
                                // A group with a last entry adds that entry's Time squared, and
                                // one without adds 0.01, so gaps lower the mean without ending the
                                // window.
                                sumSquares = Math.Pow(group.Entries.Entries[entryIndex].Time, 2.0) + sumSquares;
                                sampled++;
                                matched++;
                                matchedStart = Math.Min(matchedStart, groupIndex);
                                matchedEnd = Math.Max(matchedEnd, groupIndex + 1);
                            }
                            else
                            {
                                sumSquares = Math.Pow(0.1, 2.0) + sumSquares;
                                sampled++;
                            }
                            groupIndex++;
                        }
                        while (groupIndex < windowEnd);
                        if (sampled > 0)
                        {
                            average = sumSquares / (double)sampled;
                        }
                    }
                    // A window counts only when more than a third of its groups matched and the
                    // matched ones span at least three quarters of it; ties keep the earlier
                    // window. Example: a window of 41 needs 14 matches spanning 30 groups or more.
                    if (average > bestScore && matched > windowSize / 3 && matchedEnd - matchedStart >= windowSize * 3 / 4)
                    {
                        bestScore = average;
                        bestStart = matchedStart;
                        bestEnd = matchedEnd;
                    }
                    windowStart++;
                    windowEnd++;
                }
                while (windowStart <= plan.Step - windowSize);
                if (bestScore > -1.0)
                {
                    *start = bestStart;
                    *end = bestEnd;
                    return true;
                }
            }
        }
        *start = plan.CurrentIndex;
        *end = plan.Step;
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected virtual unsafe bool TryScoreCandidate(SyncPlan plan, double last_pos, double* newStart)
    {
        // This class scores no candidate.
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected unsafe bool EstimateStepSize(PositionKey[] entries, int* detectedPeriod, int* detectedSkipped)
    {
        *detectedPeriod = 0;
        *detectedSkipped = 0;
        // Both outputs start at 0 and stay 0 unless a regular period in the Index values is
        // proven. Fewer than 25 keys prove nothing, and false comes only from a null array.
        if (entries == null)
        {
            return false;
        }
        int keyCount = entries.Length;
        if (keyCount < 25)
        {
            return true;
        }
        // Each key is compared with up to four keys before it. Each positive gap is counted twice,
        // in its 100-unit bucket rounded down and rounded to nearest, so a gap near a bucket edge
        // still builds one peak. Gaps of 30000 or more fall outside the 300 buckets.
        int bucketCount = 300;
        int[] histogram = new int[bucketCount];
        if (1 < keyCount)
        {
            int current = 1;
            do
            {
                int lookBack = Math.Min(current, 4);
                if (1 <= lookBack)
                {
                    int previous = current - 1;
                    int remaining = lookBack;
                    do
                    {
                        int diff = entries[current].Index - entries[previous].Index;
                        if (diff > 0)
                        {
                            int lowBucket = diff / 100;
                            if (lowBucket < bucketCount)
                            {
                                histogram[lowBucket]++;
                            }
                            int roundedBucket = (diff + 50) / 100;
                            if (roundedBucket < bucketCount)
                            {
                                histogram[roundedBucket]++;
                            }
                        }
                        previous--;
                        remaining--;
                    }
                    while (remaining > 0);
                }
                current++;
            }
            while (current < entries.Length);
        }
        int peakCount = 0;
        int peakBucket = 0;
        // The peak is sought from bucket 30 upward, so periods under 3000 are never chosen.
        int bucket = 30;
        do
        {
            int count = histogram[bucket];
            if (count > peakCount)
            {
                peakCount = count;
                peakBucket = bucket;
            }
        }
        while (++bucket < 300);
        // After the short buckets are cleared and the counts sorted, excess is how far the three
        // largest counts rise above the tenth largest. A regular period gives a few tall buckets,
        // for the period and its multiples, over a flat rest.
        int cleared = 0;
        do
        {
            histogram[cleared] = 0;
        }
        while (++cleared < 30);
        Array.Sort(histogram);
        int length = histogram.Length;
        int floor = histogram[length - 10];
        int excess = 0;
        int top = length - 1;
        if (top >= length - 3)
        {
            do
            {
                excess += Math.Max(histogram[top] - floor, 0);
                top--;
            }
            while (top >= histogram.Length - 3);
        }
        // The evidence needed grows with the square root of the key count: 100 keys need an excess
        // of 64 and a peak of 21.
        int minEvidence = (int)Math.Sqrt(entries.Length) * 6 + 4;
        if (excess < minEvidence || peakCount < minEvidence / 3)
        {
            return true;
        }
        int peakPeriod = peakBucket * 100;
        if (peakPeriod < 3000)
        {
            return true;
        }
        // Three passes refine the period. The first averages gaps within 200 of the peak bucket's
        // centre, and the second averages gaps within 100 of that average. The third keeps the
        // period and counts gaps whose remainder modulo the period stays within 70 of the previous
        // one; separately, it counts every gap of at least period - 50.
        int period = peakPeriod + 50;
        int tolerance = 200;
        int sum = 0;
        int matches = 0;
        int lastRemainder = 0;
        int regularHits = 0;
        int skippedGops = 0;
        int pass = 0;
        do
        {
            if (pass < 2)
            {
                sum = 0;
                matches = 0;
            }
            int position = 1;
            long passIndex = pass;
            if (1 < entries.Length)
            {
                do
                {
                    int span = Math.Min(position, 4);
                    if (1 <= span)
                    {
                        int lowerBound = period - tolerance;
                        int earlier = position - 1;
                        int left = span;
                        do
                        {
                            int delta = entries[position].Index - entries[earlier].Index;
                            if (delta >= lowerBound && delta <= tolerance + period)
                            {
                                if (passIndex < 2)
                                {
                                    sum += delta;
                                    matches++;
                                }
                                else
                                {
                                    int remainder = delta % period;
                                    if (Math.Abs(remainder - lastRemainder) <= 70)
                                    {
                                        regularHits++;
                                    }
                                    lastRemainder = remainder;
                                }
                            }
                            if (passIndex == 2L && delta >= period - 50)
                            {
                                skippedGops++;
                            }
                            earlier--;
                            left--;
                        }
                        while (left > 0);
                    }
                    position++;
                }
                while (position < entries.Length);
            }
            if (pass < 2)
            {
                // When no gap lies near the period, the search ends without a result.
                if (matches <= 0)
                {
                    break;
                }
                sum /= matches;
                period = sum;
                if (pass < 1)
                {
                    tolerance /= 2;
                }
                // Too few matches in the second pass end the search without a period; 100 keys
                // need 25.
                if (pass == 1 && matches < minEvidence / 2 * 80 / 100)
                {
                    break;
                }
            }
        }
        while (++pass < 3);
        // Example: 100 keys exactly 10000 apart fill buckets 100 and 200 with 198 and 196. Both
        // passes settle on 10000 with 99 matches. All 99 adjacent gaps have remainder 0, which
        // beats the required max(79, 69, 5) = 79, so the period is 10000 and the skipped count is
        // 390, the gaps of 10000 to 40000.
        int requiredHits = Math.Max(Math.Max(peakCount / 2 * 80 / 100, matches * 70 / 100), 5);
        if (regularHits >= requiredHits)
        {
            *detectedPeriod = period;
            *detectedSkipped = skippedGops;
        }
        return true;
    }

    /// <summary>
    /// The named phase-correlation work buffer for size x size images (2 * size * size floats,
    /// room for a complex spectrum); a new size frees the buffers of the old one.
    /// </summary>
    protected unsafe float* GetWorkBuffer(BufferPhaseCorr buffer, int size)
    {
        // A new size also frees ScoreBuffer and ResultBuffer. Example: size 256 gives 2 * 256 *
        // 256 * 4 = 524288 bytes per buffer.
        if (SpectrumBuffers == null || BufferSize != size)
        {
            FreeWorkBuffers();
            SpectrumBuffers = new float*[(int)BufferPhaseCorr.Count];
            BufferSize = size;
        }
        if (SpectrumBuffers[(int)buffer] == null)
        {
            SpectrumBuffers[(int)buffer] = (float*)Module1.Allocate((ulong)(2L * size * size * sizeof(float)));
        }
        return SpectrumBuffers[(int)buffer];
    }

    /// <summary>
    /// Frees the work buffers.
    /// </summary>
    protected unsafe void FreeWorkBuffers()
    {
        // Each pointer is nulled after Module1.Free and BufferSize returns to 0, so the next
        // GetWorkBuffer call allocates anew.
        if (SpectrumBuffers != null)
        {
            for (int i = 0; i < SpectrumBuffers.Length; i++)
            {
                Module1.Free(SpectrumBuffers[i]);
                SpectrumBuffers[i] = null;
            }
            SpectrumBuffers = null;
        }
        Module1.Free(ScoreBuffer);
        ScoreBuffer = null;
        Module1.Free(ResultBuffer);
        ResultBuffer = null;
        BufferSize = 0;
    }

    protected virtual void DisposeManaged([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // Unmanaged buffers are freed only on the disposing path.
        if (disposing)
        {
            FreeWorkBuffers();
        }
    }

    public void Dispose()
    {
        DisposeManaged(true);
        GC.SuppressFinalize(this);
    }
}
