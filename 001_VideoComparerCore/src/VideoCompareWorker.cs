/*
 * Runs one reading worker of a comparison session. It takes enumerated paths from the shared
 * ComparisonSession, source paths before search paths, and has its frame reader read each file.
 * Each file is checked against the cache and the duration and key-frame rules, stored in the
 * cache, and filed into the session's lists and counts. When no path waits, the worker serves
 * frame requests that comparing threads queued. The session object is also the lock for this
 * state; waits on the reader let it go and take it back with 30-second timeouts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using VideoComparerCore;
using Path = System.IO.Path;

internal partial class VideoCompareWorker : VcClassThread
{
    /// <summary>
    /// The shared session, also used as the lock for its lists, queues and counters.
    /// </summary>
    protected ComparisonSession ScanContext;

    /// <summary>
    /// Created as a FrameCacheCleaner in the constructor and told to stop when ReadLoop ends;
    /// ReleaseReader disposes it.
    /// </summary>
    protected FrameReaderBase Reader;

    /// <summary>
    /// Passed to the file's Save in IsMatchCandidate.
    /// </summary>
    protected bool UseStrictMode;

    protected double Threshold;

    /// <summary>
    /// Sets how deep key-frame reading may go in ReadFile, and whether ResolveCacheLevel retries
    /// files cached as needing a deeper scan.
    /// </summary>
    protected ScanType ScanLevel;

    /// <summary>
    /// Given to the rules object and also compared with cached durations, so a file rejected by a
    /// limit is read again once the limit allows it.
    /// </summary>
    protected int MinDurationSec;

    protected int MaxDurationSec;

    protected volatile bool Cancelled;

    /// <summary>
    /// This worker's slot in ScanContext.ReadStates.
    /// </summary>
    protected int ItemIndex;

    /// <summary>
    /// Cap on the number of valid files; UpdateCounts also uses it to cap the comparison count.
    /// </summary>
    protected int FrameTotal;

    /// <summary>
    /// Texts indexed by ReportStatus value.
    /// </summary>
    protected List<string> StatusTexts;

    protected string SourceName;

    public VideoCompareWorker(int itemIndex, ScanType scanLevel, int minDurationSec, int maxDurationSec, bool useStrictMode)
    {
        ItemIndex = itemIndex;
        ScanLevel = scanLevel;
        MinDurationSec = minDurationSec;
        MaxDurationSec = maxDurationSec;
        UseStrictMode = useStrictMode;
        Cancelled = false;
        Reader = new FrameCacheCleaner();
    }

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

    private void ReleaseReader()
    {
        FrameReaderBase reader = Reader;
        if (reader != null)
        {
            reader.Dispose();
        }
        Reader = null;
    }

    public override void DoWork()
    {
        m_bIsCompleted = false;
        m_bIsException = false;
        ReadLoop();
        if (ScanContext != null)
        {
            bool lockTaken = false;
            try
            {
                // Waits up to 30 s for the session lock. An exception in the merge sets the
                // exception flag and releases the lock if it is held.
                lockTaken = Monitor.TryEnter(ScanContext, 30000);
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
                m_bIsException = true;
                if (lockTaken)
                {
                    lockTaken = false;
                    Monitor.Exit(ScanContext);
                }
            }
        }
        m_bIsCompleted = true;
    }

    public void MergeStatuses()
    {
        // Caller holds the session lock. Each slot is raised to at least the session's state. The
        // session then takes the lowest slot, never below its current value, so it moves on only
        // when every worker has. Example: slots 3 and 5 with session 3 leave the session at 3;
        // once both slots reach 5, it becomes 5.
        ComparisonSession session = ScanContext;
        ReadStatus[] states = session.ReadStates;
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
        // Caller holds the session lock. While the reader still has the file pending, this pings,
        // releases the lock for 10 ms and takes it back. True means the lock is held again, also
        // when a stop cut the wait short. False means retaking it timed out after 30 s, and the
        // lock is not held.
        if (m_bStopThread)
        {
            return true;
        }
        while (input_file.IsPending)
        {
            EventPing.Set();
            Monitor.Exit(ScanContext);
            Thread.Sleep(10);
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

    protected void UpdateCounts()
    {
        // Caller holds the session lock. ReadCount and ErrorCount, the invalid source and search
        // files, are taken off the scanned and pending path counts. With a sequential index each
        // pending file meets each scanned one; otherwise every pending file meets every other
        // once. Example: 10 pending paths, no errors and no sequential index give 45, and
        // FrameTotal 8 caps this at 28.
        ScanContext.FileCount = ScanContext.SearchItems.Count + ScanContext.SourceItems.Count;
        int scannedRemaining = ScanContext.ScannedPaths.Count - ScanContext.ReadCount;
        ComparisonSession session = ScanContext;
        int pendingRemaining = ScanContext.PendingPaths.Count - ScanContext.ErrorCount;
        long limit;
        if (session.UsesSequentialIndex)
        {
            session.ComparisonTotalCount = (long)pendingRemaining * (long)scannedRemaining;
            long total = FrameTotal;
            limit = total * total;
        }
        else
        {
            session.ComparisonTotalCount = (long)(pendingRemaining - 1) * (long)pendingRemaining / 2L;
            int total = FrameTotal;
            limit = (long)(total - 1) * (long)total / 2L;
        }
        ScanContext.ComparisonTotalCount = Math.Min(ScanContext.ComparisonTotalCount, limit);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    protected bool IsMatchCandidate(VideoFileIndex input_file)
    {
        // A file without a report is not saved and gives false.
        if (input_file != null && input_file.FileReport != null)
        {
            return input_file.Save(UseStrictMode, SourceName);
        }
        return false;
    }

    protected void SetStatusText(VideoFileIndex input_file)
    {
        // With no list, or a negative or out-of-range status, the status text is left empty.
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

    [return: MarshalAs(UnmanagedType.U1)]
    protected bool QueuePossibleBinCopy(VideoFileIndex first_file, VideoFileIndex second_file)
    {
        // Builds a locked plan with the sibling first and this file second, marks the second as
        // loading, queues the plan on ProcessQueues[0] and traces it as PossibleInfoBinCopy.
        // Always true.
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

    protected void ResolveCacheLevel(VideoFileIndex input_file, VcCacheFile cache, ref ScanFileCacheLevel scanFileCacheLevel)
    {
        // A Valid record with key-frame time data needs no update. An older VcCacheFileVersion, or
        // a file error seen at most once, means reading from the start. In that case the record is
        // cleared to a pending blank once, guarded by bRescanFile, and the method returns before
        // the file copies the record's parameters.
        if (cache.reportStatus == ReportStatus.Valid && cache.ArnDiffKfTimeStamp.Length > 0)
        {
            scanFileCacheLevel = ScanFileCacheLevel.NoUpdate;
        }
        else
        {
            bool restartScan = 1052684u > cache.VcCacheFileVersion
                || ((cache.reportStatus == ReportStatus.ErrorUnknow || cache.reportStatus == ReportStatus.ErrorFile || cache.reportStatus == ReportStatus.ErrorCodec || cache.reportStatus == ReportStatus.ErrorDataCorrupted)
                    && cache.ReportStatusErrorCount <= 1);
            if (restartScan)
            {
                scanFileCacheLevel = ScanFileCacheLevel.FromBeginning;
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
                return;
            }
            // Otherwise reading continues when the record was left pending or stopped by the file
            // cap, or when the limit or scan level that stopped it no longer does. Example: a
            // record that failed as ErrorDurationLessMin at 300000 ms continues once
            // MinDurationSec is 300 or less.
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
        // A record already marked for rescan keeps its current status.
        if (scanFileCacheLevel == ScanFileCacheLevel.Continue && !cache.bRescanFile)
        {
            cache.bRescanFile = true;
            cache.reportStatus = ReportStatus.Pending;
        }
    }

    protected unsafe void CheckBranchSync(VideoFileIndex input_file, bool* mustWaitSync)
    {
        // Failed here means a status at or above ErrorUnknow. A sibling not yet IsSaveNeeded takes
        // the file as a child, and the file waits. Otherwise, since && binds before ||, the file
        // takes the sibling as Next and reads synchronously when it has failed itself, or when the
        // sibling failed while the file is DelaySameCache. A sibling that has not failed makes the
        // file wait and queues the pair. Without a sibling, mustWaitSync is left unchanged.
        VideoFileIndex sibling = input_file.Sibling;
        if (sibling != null)
        {
            if (sibling.IsSaveNeeded)
            {
                ReportStatus siblingStatus = sibling.CurrentReportStatus;
                if (siblingStatus >= ReportStatus.ErrorUnknow && input_file.BranchStatus == BranchReadStatus.DelaySameCache || input_file.CurrentReportStatus >= ReportStatus.ErrorUnknow)
                {
                    input_file.Next = sibling;
                    input_file.BranchStatus = BranchReadStatus.Synchronous;
                    *mustWaitSync = false;
                    return;
                }
                if (siblingStatus < ReportStatus.ErrorUnknow)
                {
                    *mustWaitSync = true;
                    QueuePossibleBinCopy(input_file.Sibling, input_file);
                    return;
                }
                input_file.BranchStatus = BranchReadStatus.Synchronous;
                *mustWaitSync = false;
            }
            else
            {
                *mustWaitSync = true;
                input_file.Sibling.Children.Add(input_file);
            }
        }
    }

    protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // Without disposing, only the base runs. With it, the reader is released first, and the
        // base still runs if that throws.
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
    /// The reading loop: each enumerated file, the source files first, is read or taken from the
    /// cache, checked, stored in the cache and reported; meanwhile and afterwards the frame
    /// requests of the comparing threads are served, until the worker is stopped.
    /// </summary>
    private unsafe void ReadLoop()
    {
        FramePairer rules = new FramePairer();
        // In this loop the rules object only checks durations and key frames, so its ratio limit
        // stays at 0.
        rules.Configure(0.0, MinDurationSec, MaxDurationSec);
        try
        {
            while (!m_bStopThread)
            {
                EventPing.Set();
                // Failing to get the session lock within 30 s ends the loop as an exception.
                if (!Monitor.TryEnter(ScanContext, 30000))
                {
                    m_bIsException = true;
                    return;
                }
                ComparisonSession session = ScanContext;
                string path = null;
                bool isSource = false;
                // The source paths are all known once the search folders are being enumerated.
                if (session.ScannedPaths.Count > session.ProcessedCount)
                {
                    path = session.ScannedPaths[session.ProcessedCount++];
                    isSource = true;
                }
                else if (session.ReadState >= ReadStatus.EnumFilesSrcCompleted && session.PendingPaths.Count > session.TotalCount)
                {
                    // Search paths wait until source enumeration is complete, so sources are
                    // always taken first.
                    path = session.PendingPaths[session.TotalCount++];
                }
                else if (session.ReadState >= ReadStatus.EnumFilesCompleted && session.ReadStates[ItemIndex] < ReadStatus.ReadKeyFrameCompleted)
                {
                    // Every enumerated file is read; the session status follows only once the
                    // enumeration has ended, so it can't hide that end.
                    session.ReadStates[ItemIndex] = ReadStatus.ReadKeyFrameCompleted;
                    MergeStatuses();
                }
                // Released before the file work, since Read and ReadFile take the session lock
                // themselves.
                Monitor.Exit(session);

                if (path != null)
                {
                    ReadFile(path, isSource, rules);
                }
                else if (!ServeQueues())
                {
                    // Nothing to read or serve, so the loop pauses 10 ms before polling again.
                    Thread.Sleep(10);
                }
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 1702, ex.Message, ex.StackTrace);
            m_bIsException = true;
        }
        finally
        {
            // The reader is told to stop on every exit, including the lock timeout.
            Reader.IsStopRequested = true;
            rules.Dispose();
        }
    }

    /// <summary>
    /// Reads one file into a new index, or takes its index from the cache, and reports it.
    /// </summary>
    private unsafe void ReadFile(string path, bool isSource, FramePairer rules)
    {
        VideoFileIndex file = new VideoFileIndex();
        file.FilePath = path;
        file.FileReport = new VcFileReport();
        file.CacheFile = new VcCacheFile();
        FileInfo info = new FileInfo(path);
        file.FileLength = info.Length;
        file.LastWriteTime = info.LastWriteTime;
        CacheStorage cache = ScanContext.Cache;

        // Once the valid files reach FrameTotal, further files are reported as MaxFileReached
        // without being read; ResolveCacheLevel later continues such records.
        if (ScanContext.SourceItems.Count + ScanContext.SearchItems.Count >= FrameTotal)
        {
            file.SetReportStatus(ReportStatus.MaxFileReached);
        }
        else if (Read(file, false))
        {
            // The stream information identifies the file in the cache.
            file.SaveToCacheFile();
            VcCacheFile cached;
            lock (cache)
            {
                cached = cache.Container.FindFile(file.CacheFile);
            }
            // A file not found in the cache is read from the beginning.
            ScanFileCacheLevel level = ScanFileCacheLevel.FromBeginning;
            if (cached != null)
            {
                ResolveCacheLevel(file, cached, ref level);
                // The found record replaces the new one, which is disposed.
                file.CacheFile.Dispose();
                file.CacheFile = cached;
            }
            if (level == ScanFileCacheLevel.NoUpdate)
            {
                file.LoadFromCacheFile();
                file.IsCached = true;
            }
            // Key frames are read only for files inside the duration limits that the cache does
            // not fully cover; a failed duration check leaves its error status for the report.
            if (rules.IsDurationInRange(file) && level != ScanFileCacheLevel.NoUpdate && Read(file, true))
            {
                file.CacheFile.bKfsUpdated = true;
                file.CacheFileVersion = 1052684u;
                // Thorough may analyse fully, Standard may go up to header sizes, and any lower
                // level only reads tag headers.
                ReadKfsStatus allowed = (ScanLevel >= ScanType.Thorough) ? ReadKfsStatus.DetectKfFromFullAnalyze
                    : ((ScanLevel == ScanType.Standard) ? ReadKfsStatus.DetectKfFromHeaderSize : ReadKfsStatus.ReadKfFromTagHeader);
                // When the index shows a fixed period, IsKeyFrameIndexUsable has raised
                // ReadStatus. The file is read again at that level if the scan level allows it.
                // Otherwise it is reported as needing a Standard or Thorough scan, so a later
                // deeper scan continues it from the cache.
                if (!rules.IsKeyFrameIndexUsable(file))
                {
                    if (file.ReadStatus <= allowed)
                    {
                        Read(file, true);
                    }
                    else
                    {
                        file.SetReportStatus((file.ReadStatus <= ReadKfsStatus.DetectKfFromHeaderSize) ? ReportStatus.RequiredScanStandard : ReportStatus.RequiredScanThorough);
                    }
                }
            }
        }
        // A file still pending with an entry array counts as valid; every other status stays as it
        // was set.
        if (file.CurrentReportStatus == ReportStatus.Pending && file.Entries != null)
        {
            file.SetReportStatus(ReportStatus.Valid);
        }
        file.IsValid = file.CurrentReportStatus == ReportStatus.Valid;
        file.IsComplete = file.IsValid;

        file.SaveToCacheFile();
        lock (cache)
        {
            bool added;
            VcCacheFile record = file.CacheFile;
            // The merge may hand back a different record, which the file then keeps.
            cache.Container.AddOrMergeFile(ref record, &added);
            file.CacheFile = record;
        }
        IsMatchCandidate(file);
        SetStatusText(file);

        lock (ScanContext)
        {
            ScanContext.ReadyItems.Add(file);
            ScanContext.FileReports.Add(file.FileReport);
            // Invalid files still go into ReadyItems and FileReports. They add to ReadCount for
            // sources or to ErrorCount for search files, and UpdateCounts subtracts these counts.
            if (file.IsValid)
            {
                (isSource ? ScanContext.SourceItems : ScanContext.SearchItems).Add(file);
            }
            else if (isSource)
            {
                ScanContext.ReadCount++;
            }
            else
            {
                ScanContext.ErrorCount++;
            }
            UpdateCounts();
        }
    }

    /// <summary>
    /// Has the reader's thread read the file (readKeyFrames: its key frames) and waits for it;
    /// false when that failed or the worker was stopped.
    /// </summary>
    private bool Read(VideoFileIndex file, bool readKeyFrames)
    {
        Reader.TryQueueItem(file, readKeyFrames);
        if (!Monitor.TryEnter(ScanContext, 30000))
        {
            return false;
        }
        // YieldAndReacquire returns true only while holding the lock, so the lock is released only
        // on true.
        if (YieldAndReacquire(file))
        {
            Monitor.Exit(ScanContext);
        }
        // A file still pending after a stop or timeout counts as a failure, as does any status
        // from ErrorUnknow up.
        return !file.IsPending && file.CurrentReportStatus < ReportStatus.ErrorUnknow;
    }

    /// <summary>
    /// Serves one frame request of the comparing threads: gray frames for ReadVideoPair, display
    /// frames for ReadVideoBorder. False when none waits.
    /// </summary>
    private unsafe bool ServeQueues()
    {
        SyncPlan plan = null;
        SequenceType[] kinds = null;
        lock (ScanContext)
        {
            // Pair requests are served before border requests, one plan per call.
            if (ScanContext.ProcessQueues[(int)QueueCompareContainer.ReadVideoPair].Count > 0)
            {
                plan = ScanContext.ProcessQueues[(int)QueueCompareContainer.ReadVideoPair].Dequeue();
                kinds = new SequenceType[] { SequenceType.GrayPairing };
            }
            else if (ScanContext.ProcessQueues[(int)QueueCompareContainer.ReadVideoBorder].Count > 0)
            {
                plan = ScanContext.ProcessQueues[(int)QueueCompareContainer.ReadVideoBorder].Dequeue();
                kinds = new SequenceType[] { SequenceType.DisplayBefore, SequenceType.DisplayPairing, SequenceType.DisplayAfter };
            }
        }
        if (plan == null)
        {
            return false;
        }
        // Frames are read outside the lock, both sides in turn and the kinds in array order;
        // IsBusy is cleared only after all of them.
        for (int side = 0; side < 2; side++)
        {
            for (int k = 0; k < kinds.Length; k++)
            {
                SequenceType kind = kinds[k];
                Reader.ReadFrame(plan, side, &kind);
            }
        }
        plan.IsBusy = false;
        return true;
    }
}
