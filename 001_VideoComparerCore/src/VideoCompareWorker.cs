using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using VideoComparerCore;
using Path = System.IO.Path;

internal partial class VideoCompareWorker : VcClassThread
{
    /// <summary>
    /// Shared comparison state; code that touches its lists, counters and status arrays holds the
    /// monitor on this object.
    /// </summary>
    protected ComparisonSession ScanContext;

    protected FrameReaderBase Reader;

    protected bool UseStrictMode;

    protected double Threshold;

    protected ScanType ScanLevel;

    protected int MinDurationSec;

    protected int MaxDurationSec;

    /// <summary>
    /// Volatile because the flag can be set from another thread while this worker runs.
    /// </summary>
    protected volatile bool Cancelled;

    protected int ItemIndex;

    protected int FrameTotal;

    protected List<string> StatusTexts;

    protected string SourceName;

    public bool IsCancelled
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return Cancelled;
        }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            Cancelled = value;
        }
    }

    public ComparisonSession Session
    {
        get
        {
            return ScanContext;
        }
        set
        {
            ScanContext = value;
        }
    }

    public int TotalFrames
    {
        get
        {
            return FrameTotal;
        }
        set
        {
            FrameTotal = value;
        }
    }

    public List<string> ReportStatusTexts
    {
        get
        {
            return StatusTexts;
        }
        set
        {
            StatusTexts = value;
        }
    }

    public string Names
    {
        get
        {
            return SourceName;
        }
        set
        {
            SourceName = value;
        }
    }

    public double ThresholdValue
    {
        get
        {
            return Threshold;
        }
        set
        {
            Threshold = value;
        }
    }

    [DllImport("kernel32.dll", EntryPoint = "GetFileAttributesExW", CharSet = CharSet.Auto)]
    public static extern unsafe bool GetFileAttributesExW(string lpFileName, int fInfoLevelId, NativeRecord36* lpFileInformation);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Auto)]
    public static extern unsafe void* CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    /// <summary>
    /// Disposes the reader if there is one and always clears the field, so a second call does
    /// nothing.
    /// </summary>
    private void ReleaseReader()
    {
        FrameReaderBase reader = Reader;
        if (reader != null)
        {
            ((IDisposable)reader).Dispose();
        }
        Reader = null;
    }

    /// <summary>
    /// Runs the work step, then merges statuses under the session lock; m_bIsCompleted is set only
    /// once all of that has finished.
    /// </summary>
    public override void DoWork()
    {
        m_bIsCompleted = false;
        m_bIsException = false;
        e();
        // With no session there is nothing to merge, but the worker is still marked completed.
        if (ScanContext != null)
        {
            bool lockTaken = false;
            try
            {
                // The lock wait is capped at 30 seconds, and the status update below runs even if
                // the lock was not taken.
                lockTaken = Monitor.TryEnter(ScanContext, 30000);
                // A failed work step marks only this worker's slot as Error before the slots are
                // merged.
                if (m_bIsException)
                {
                    ScanContext.ReadStates[ItemIndex] = VideoComparerCore.ReadStatus.Error;
                }
                MergeStatuses();
                if (lockTaken)
                {
                    lockTaken = false;
                    Monitor.Exit(ScanContext);
                }
            }
            catch (Exception)
            {
                if (lockTaken)
                {
                    lockTaken = false;
                    Monitor.Exit(ScanContext);
                }
            }
        }
        m_bIsCompleted = true;
    }

    /// <summary>
    /// Raises every slot to at least the session status, then sets the session status to the lowest
    /// slot, but never below its previous value.
    /// </summary>
    public void MergeStatuses()
    {
        ComparisonSession session = ScanContext;
        ReadStatus[] states = session.ReadStates;
        // Reads slot 0 before the length check, so an empty ReadStates array throws here.
        int combined = (int)states[0];
        int i = 0;
        if (0 < states.Length)
        {
            do
            {
                ReadStatus sessionStatus = session.ReadState;
                if ((int)states[i] < (int)sessionStatus)
                {
                    states[i] = sessionStatus;
                }
                combined = Math.Min(combined, (int)ScanContext.ReadStates[i]);
                i++;
                // The session and its array are read again on each pass rather than cached once.
                session = ScanContext;
                states = session.ReadStates;
            }
            while (i < states.Length);
        }
        combined = Math.Max(combined, (int)ScanContext.ReadState);
        ScanContext.ReadState = (ReadStatus)combined;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected bool YieldAndReacquire(VideoFileIndex input_file)
    {
        if (m_bStopThread)
        {
            return true;
        }
        while (input_file.IsPending)
        {
            // Signals before releasing the lock so the thread that clears IsPending can run.
            EventPing.Set();
            Monitor.Exit(ScanContext);
            Thread.Sleep(10);
            // Returns false when the lock cannot be retaken in 30 seconds; the caller then no
            // longer holds it and must not Exit.
            if (!Monitor.TryEnter(ScanContext, 30000))
            {
                return false;
            }
            if (m_bStopThread)
            {
                break;
            }
        }
        return true;
    }

    /// <summary>
    /// Recomputes the worker count and the progress total; the total is capped at what FrameTotal
    /// items could yield.
    /// </summary>
    protected void UpdateCounts()
    {
        ScanContext.WorkerCount = ScanContext.ThoroughItems.Count + ScanContext.StandardItems.Count;
        int scannedRemaining = ScanContext.ScannedPaths.Count - ScanContext.ReadCount;
        ComparisonSession session = ScanContext;
        int pendingRemaining = ScanContext.PendingPaths.Count - ScanContext.ErrorCount;
        long limit;
        // Sequential mode compares every pending item with every scanned one: for example 10 × 4 =
        // 40 ticks.
        if (session.UsesSequentialIndex)
        {
            session.TotalTicks = (long)pendingRemaining * (long)scannedRemaining;
            long total = FrameTotal;
            limit = total * total;
        }
        else
        {
            // Otherwise each unordered pair is counted once: n(n-1)/2, so 10 pending items give 45
            // ticks.
            session.TotalTicks = (long)(pendingRemaining - 1) * (long)pendingRemaining / 2L;
            int total = FrameTotal;
            limit = (long)(total - 1) * (long)total / 2L;
        }
        ScanContext.TotalTicks = Math.Min(ScanContext.TotalTicks, limit);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected bool IsMatchCandidate(VideoFileIndex input_file)
    {
        if (input_file != null && input_file.FileReport != null)
        {
            return input_file.Save(UseStrictMode, SourceName);
        }
        return false;
    }

    /// <summary>
    /// Chooses the status text by using reportStatus as an index; a negative or out-of-range value
    /// leaves the text empty.
    /// </summary>
    protected void SetStatusText(VideoFileIndex input_file)
    {
        List<string> list = StatusTexts;
        string text = "";
        if (list != null && (int)input_file.FileReport.reportStatus >= 0)
        {
            ReportStatus reportStatus = input_file.FileReport.reportStatus;
            if ((int)reportStatus < list.Count)
            {
                text = StatusTexts[(int)reportStatus];
            }
        }
        input_file.FileReport.Status = text;
    }

    /// <summary>
    /// Queues the pair on the first process queue and marks the second file as loading, so it waits
    /// for the first file's result.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    protected bool QueuePossibleBinCopy(VideoFileIndex first_file, VideoFileIndex second_file)
    {
        SyncPlan filePair = new SyncPlan();
        filePair.Branches[0] = first_file;
        filePair.Branches[1] = second_file;
        filePair.IsLocked = true;
        second_file.IsLoading = true;
        ScanContext.CompletedItems.Add(second_file);
        ScanContext.ProcessQueues[0].Enqueue(filePair);
        Trace.TraceInformation("\tPossibleInfoBinCopy\t{0}\t{1}", Path.GetFileName(filePair.Branches[0].FilePath), Path.GetFileName(filePair.Branches[1].FilePath));
        return true;
    }

    /// <summary>
    /// Decides how much of a cached scan to redo: NoUpdate, Continue, or FromBeginning.
    /// </summary>
    protected void ResolveCacheLevel(VideoFileIndex input_file, VcCacheFile cache, ref ScanFileCacheLevel scanFileCacheLevel)
    {
        // A valid cache that already holds key-frame timestamps is reused as it is.
        if (cache.reportStatus == ReportStatus.Valid && cache.ArnDiffKfTimeStamp.Length > 0)
        {
            scanFileCacheLevel = ScanFileCacheLevel.NoUpdate;
        }
        else
        {
            // A cache older than this version, or one that failed at most once with a file, codec
            // or data error, is scanned again from the start.
            bool restartScan = 1052684u > cache.VcCacheFileVersion
                || ((cache.reportStatus == ReportStatus.ErrorUnknow || cache.reportStatus == ReportStatus.ErrorFile || cache.reportStatus == ReportStatus.ErrorCodec || cache.reportStatus == ReportStatus.ErrorDataCorrupted)
                    && cache.ReportStatusErrorCount <= 1);
            if (restartScan)
            {
                scanFileCacheLevel = ScanFileCacheLevel.FromBeginning;
                // Resets the cache only once; bRescanFile keeps a later pass from clearing it
                // again.
                if (!cache.bRescanFile)
                {
                    cache.bRescanFile = true;
                    cache.bResetCache = true;
                    cache.VcCacheFileVersion = 0u;
                    cache.reportStatus = ReportStatus.Pending;
                    cache.readKfsStatus = ReadKfsStatus.Unknown;
                    cache.HCrcVersion = 0u;
                    cache.HeaderCrc = 0u;
                    cache.UseAccurateTimeStamp = false;
                    cache.MustUsePos = false;
                    cache.KfPeriodLowDetectedMs = 0;
                    cache.KfPeriodHighDetectedMs = 0;
                    cache.ArnDiffKfTimeStamp = new int[0];
                    cache.ArnDiffAccurateTimeStamp = new int[0];
                }
                // Returns before SetParamsForEqual, so a full restart does not copy parameters
                // from the cache.
                return;
            }
            if (cache.reportStatus == ReportStatus.Pending || cache.reportStatus == ReportStatus.MaxFileReached)
            {
                scanFileCacheLevel = ScanFileCacheLevel.Continue;
            }
            else if (cache.reportStatus == ReportStatus.ErrorDurationLessMin && MinDurationSec <= cache.DurationMs / 1000)
            {
                scanFileCacheLevel = ScanFileCacheLevel.Continue;
            }
            else if (cache.reportStatus == ReportStatus.ErrorDurationGreaterMax && MaxDurationSec >= cache.DurationMs / 1000)
            {
                scanFileCacheLevel = ScanFileCacheLevel.Continue;
            }
            else if (cache.reportStatus == ReportStatus.RequiredScanStandard && ScanLevel >= ScanType.Standard)
            {
                scanFileCacheLevel = ScanFileCacheLevel.Continue;
            }
            else if (cache.reportStatus == ReportStatus.RequiredScanThorough && ScanLevel >= ScanType.Thorough)
            {
                scanFileCacheLevel = ScanFileCacheLevel.Continue;
            }
            else
            {
                scanFileCacheLevel = ScanFileCacheLevel.NoUpdate;
            }
        }
        input_file.CacheFile.SetParamsForEqual(cache);
        // Marks the cache for rescanning and sets it Pending, but only the first time.
        if (scanFileCacheLevel == ScanFileCacheLevel.Continue && !cache.bRescanFile)
        {
            cache.bRescanFile = true;
            cache.reportStatus = ReportStatus.Pending;
        }
    }

    /// <summary>
    /// Decides whether this file must wait for its sibling's cache or can read at the same time;
    /// the result is written to *mustWaitSync.
    /// </summary>
    protected unsafe void CheckBranchSync(VideoFileIndex input_file, bool* mustWaitSync)
    {
        VideoFileIndex sibling = input_file.Sibling;
        if (sibling != null)
        {
            if (sibling.IsSaveNeeded)
            {
                ReportStatus siblingStatus = sibling.CurrentReportStatus;
                // Status values of 3 and above count as finished; C# evaluates && before ||, so
                // the second test stands on its own.
                if ((int)siblingStatus >= 3 && input_file.BranchStatus == BranchReadStatus.DelaySameCache || (int)input_file.CurrentReportStatus >= 3)
                {
                    input_file.Next = sibling;
                    input_file.BranchStatus = BranchReadStatus.Synchronous;
                    *mustWaitSync = false;
                    return;
                }
                if ((int)siblingStatus < 3)
                {
                    *mustWaitSync = true;
                    // The sibling is not finished, so the pair is queued as a possible binary copy
                    // and this file waits for it.
                    QueuePossibleBinCopy(input_file.Sibling, input_file);
                    return;
                }
                input_file.BranchStatus = BranchReadStatus.Synchronous;
                *mustWaitSync = false;
            }
            else
            {
                *mustWaitSync = true;
                // The sibling does not need saving, so this file is added to its children and
                // waits.
                input_file.Sibling.Children.Add(input_file);
            }
        }
    }

    /// <summary>
    /// The reader is released only on explicit disposal; base.Dispose runs even if that release
    /// throws.
    /// </summary>
    protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (!disposing)
        {
            base.Dispose(false);
            return;
        }
        try
        {
            ReleaseReader();
        }
        finally
        {
            base.Dispose(true);
        }
    }

    /// <summary>
    /// The reading worker's loop (issue 4).
    /// </summary>
    private void e()
    {
        throw new NotImplementedException("VideoCompareWorker.e: issue 4, reading the videos");
    }
}
