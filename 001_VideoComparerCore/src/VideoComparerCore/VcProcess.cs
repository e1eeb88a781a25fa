/*
 * Runs a duplicate-video scan and holds its results for later marking and removal. The constructor
 * allocates a native block through Module1, creates one ComparisonSession and fills in default
 * settings, the extension lists and the status texts. Run checks the install date, the
 * environment, the license, the folder lists and the duration range. It then stops any earlier
 * scan, resets the session, publishes a GCHandle to this object in Module1.ProcessHandle and
 * starts DoWork on a low-priority thread. DoWork loads the on-disk caches, starts four worker
 * threads sharing the session and polls counters under the session's monitor, which Lock and
 * Unlock also use. When the scan ends it stops the workers, adds the final duplicates to the cache
 * and saves it. Dispose(true) stops the scan and frees the session, the cache and the native
 * block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System.Security;
using VideoComparerCore;
namespace VideoComparerCore
{
    public unsafe partial class VcProcess : VcClassThread
    {
        public const string VcVersion = "1.04.012";
        /// <summary>
        /// Native block returned by Module1.CreateHandle in the constructor; freeRessources
        /// releases it with Module1.Free and sets the field to null.
        /// </summary>
        private NativeHandle2* _systemProgramData;
        /// <summary>
        /// The one session shared by this object and every worker thread of a scan. Its monitor
        /// guards it: DoWork's poll loop and Lock both take it. It is created once and reused by
        /// each Run through ResetState.
        /// </summary>
        private ComparisonSession m_vcStatistics;
        /// <summary>
        /// Only the constructor's main branch sets this, and IsMasterValid returns it.
        /// </summary>
        private bool m_bFlagsOK;
        /// <summary>
        /// Volatile because Run sets it on the caller's thread while DoWork's finally block and
        /// Release clear it on other threads; IsProcessing and DeleteCacheFile read it.
        /// </summary>
        private volatile bool m_bIsProcessing;
        /// <summary>
        /// The thread running DoWork for the current scan; Release and StopOnException join it and
        /// then drop the reference.
        /// </summary>
        private Thread m_threadProcessProcessor;
        /// <summary>
        /// Created lazily by DoWork when null, then kept across later runs; DeleteCacheFile
        /// disposes it and sets it to null so the next DoWork reads the files again.
        /// </summary>
        private CacheStorage m_vcCompareCache;
        /// <summary>
        /// Taken from the session's lists; Run takes them again after ResetState so that
        /// ListVcDataPair and ListVcFileReport return what the session currently holds.
        /// </summary>
        private List<VcDataPair> m_listVcDataPair;
        private List<VcFileReport> m_listVcFileReport;
        /// <summary>
        /// Source folders given to Run; may be null, and DoWork then gives the session an empty
        /// list.
        /// </summary>
        private List<string> m_listFolderSrc;
        private List<string> m_listFolderSearch;
        /// <summary>
        /// Comparisons per second, kept at -1.0 from Run until the poll loop first sees a finished
        /// comparison.
        /// </summary>
        private double m_dProgressCompareRate;
        /// <summary>
        /// Every known extension, sorted; m_listVideoExtensionUsed is this list minus the ignored
        /// entries.
        /// </summary>
        private List<string> m_listVideoExtensionDefault;
        private List<string> m_listVideoExtensionUsed;
        private string m_activationKey;
        /// <summary>
        /// Boxed install date; Run refuses to start while it is null and passes it to
        /// GetRemainingTime.
        /// </summary>
        private ValueType m_dateInstall;
        /// <summary>
        /// Starts as Unvalid and is set by Run. Free turns on strict mode in DoWork, and only
        /// ProEdition may pass source folders.
        /// </summary>
        private LicenseType licenseType;
        private ScanType m_scanMode;
        /// <summary>
        /// Cap on files, 1,000,000 by default; DoWork passes it as the enumerator's MaxFileCount
        /// and the worker's TotalFrames.
        /// </summary>
        private int limitFileCount;
        private GroupKeepSel m_groupKeepSel;
        /// <summary>
        /// Largest allowed duration ratio, 4.0 by default, copied into the session and the
        /// CompareThread at the start of each scan.
        /// </summary>
        private double m_dTimeRatioMax;
        /// <summary>
        /// Duration bounds in seconds, 120 and 86399 by default (86399 is one second short of 24
        /// hours); Run requires the minimum to be below the maximum.
        /// </summary>
        private int m_nVideoDurationMin;
        private int m_nVideoDurationMax;
        private bool m_bScanHiddenFolder;
        private int nColor1Detection;
        private TimeSpan spanTrial;
        private bool m_bSupportLog;
        /// <summary>
        /// True when any ready item of the session has the MaxFileReached status; the poll loop
        /// updates it and Run clears it.
        /// </summary>
        private bool m_bMaxFileLimitReached;
        /// <summary>
        /// Status texts that DoWork gives to the worker; InitString fills in 14 entries.
        /// </summary>
        private List<string> m_listStrReportStatus;
        /// <summary>
        /// Text given to the worker as Names and to the comparer as TagName; set to the Free
        /// Edition label in the constructor.
        /// </summary>
        private string m_strNoNameForFree;
        /// <summary>
        /// Boxed GCHandle to this object, held from Run until Release frees it.
        /// </summary>
        private ValueType m_gcHandle;
        public VcProcess()
        {
            // Every branch that finishes sets this to true. Only an exception thrown before that
            // leaves it false, and the finally block then disposes the base class.
            bool garbage = false;
            try
            {
                // When Module1.o() returns nonzero, or a debugger is attached, setup stops here.
                // The session, the lists and the settings keep their default values, and
                // IsMasterValid returns false.
                if (Module1.o() != 0)
                {
                    garbage = true;
                }
                else if (Debugger.IsAttached)
                {
                    garbage = true;
                }
                else
                {
                    // This is set before the native handle check below, so it stays true even if
                    // that check stops the setup.
                    this.m_bFlagsOK = true;
                    this.m_gcHandle = null;
                    this.m_listFolderSearch = null;
                    this.m_listFolderSrc = null;
                    this.m_threadProcessProcessor = null;
                    this.m_bIsProcessing = false;
                    // -1.0 is the value ComparisonRate returns before any rate has been measured.
                    this.m_dProgressCompareRate = -1.0;
                    ComparisonSession statistics;
                    NativeHandle2* programData;
                    // Raw native block of 216 bytes. If the call below throws, flag is still false
                    // and the finally block frees the block, so it never leaks. Once flag is set,
                    // the block belongs to the result of Module1.CreateHandle.
                    NativeHandle2* memory = (NativeHandle2*)Module1.Allocate(216uL);
                    bool flag = false;
                    try
                    {
                        // With a null allocation there is nothing to free, so flag is set and the
                        // handle is null; IsValidHandle then decides the outcome.
                        if (memory != null)
                        {
                            programData = Module1.CreateHandle(memory);
                            flag = true;
                        }
                        else
                        {
                            programData = null;
                            flag = true;
                        }
                    }
                    finally
                    {
                        if (!flag)
                        {
                            Module1.Free(memory);
                        }
                    }
                    // The field is stored before the validity check, so freeRessources frees the
                    // block whatever the check returns.
                    this._systemProgramData = programData;
                    // An invalid handle leaves the session and every list unset, just like the two
                    // early branches.
                    if (!Module1.IsValidHandle(programData))
                    {
                        garbage = true;
                    }
                    else
                    {
                        // The session is created once here; its DataPairs and FileReports lists
                        // are exposed through the two fields below.
                        statistics = new ComparisonSession();
                        this.m_vcStatistics = statistics;
                        this.m_listVcDataPair = statistics.DataPairs;
                        this.m_listVcFileReport = statistics.FileReports;
                        this.m_activationKey = "";
                        this.m_dateInstall = null;
                        // Default file cap of 1,000,000, passed to the enumerator and the worker
                        // at each scan.
                        this.limitFileCount = 1000000;
                        // Stays Unvalid until Run asks the license manager.
                        this.licenseType = LicenseType.Unvalid;
                        this.m_scanMode = ScanType.Standard;
                        this.m_groupKeepSel = GroupKeepSel.HighestQualityAndLongestDuration;
                        this.m_listVideoExtensionDefault = null;
                        this.m_listVideoExtensionUsed = null;
                        // Default filters: a duration ratio of 4.0 and durations from 120 to 86399
                        // seconds.
                        this.m_dTimeRatioMax = 4.0;
                        this.m_nVideoDurationMin = 120;
                        this.m_nVideoDurationMax = 86399;
                        this.m_bScanHiddenFolder = false;
                        this.m_vcCompareCache = null;
                        this.nColor1Detection = 1000000;
                        // A span of 730 days with no hours, minutes, seconds or milliseconds.
                        TimeSpan timeSpan = new TimeSpan(730, 0, 0, 0, 0);
                        this.spanTrial = timeSpan;
                        this.m_bSupportLog = false;
                        this.m_bMaxFileLimitReached = false;
                        this.m_listStrReportStatus = new List<string>();
                        this.m_strNoNameForFree = "No name for Free Edition";
                        // prepareExtensionList fills the default list and the used list; DoWork
                        // copies the used list, so this step must come before any Run.
                        this.prepareExtensionList();
                        // InitString clears and fills the list created a few lines above, so that
                        // line has to run first.
                        this.InitString();
                        Module1.Initialize();
                        // Marks that setup finished, so the finally block does not dispose the
                        // base.
                        garbage = true;
                    }
                }
            }
            finally
            {
                // base.Dispose is a non-virtual call, so this class's Dispose override and
                // freeRessources do not run on this path.
                if (!garbage)
                {
                    base.Dispose(true);
                }
            }
        }
        private void freeRessources()
        {
            // Release runs first so the scan thread has stopped before the session, the cache and
            // the native block are disposed under it. Each field is set to null afterwards, so a
            // second call skips those steps.
            this.Release();
            ComparisonSession statistics = this.m_vcStatistics;
            if (statistics != null)
            {
                statistics.Dispose();
            }
            this.m_vcStatistics = null;
            this.m_listVideoExtensionDefault = null;
            this.m_listVideoExtensionUsed = null;
            CacheStorage cache = this.m_vcCompareCache;
            if (cache != null)
            {
                cache.Dispose();
            }
            this.m_vcCompareCache = null;
            NativeHandle2* systemProgramData = this._systemProgramData;
            if (systemProgramData != null)
            {
                Module1.Free(systemProgramData);
            }
            this._systemProgramData = null;
        }
        /// <summary>
        /// Stops a previous scan and frees what it holds: the scan thread, the GC handle and the
        /// native slot that points at it.
        /// </summary>
        private void Release()
        {
            // m_bStopThread ends DoWork's poll loop. DoWork then waits up to 14,500 ms for its own
            // workers, so a join of 15,000 ms leaves a short margin. If the join still times out,
            // the reference is dropped while the thread may still be running.
            if (this.m_threadProcessProcessor != null)
            {
                this.m_bStopThread = true;
                if (!this.m_threadProcessProcessor.Join(15000))
                {
                    Trace.TraceWarning("StopProcess timeout !");
                }
                this.m_threadProcessProcessor = null;
            }
            // The cast unboxes a copy of the GCHandle struct, and freeing that copy releases the
            // handle it wraps; the field is set to null so a second Release does not free it
            // again.
            if (this.m_gcHandle != null)
            {
                ((GCHandle)this.m_gcHandle).Free();
                this.m_gcHandle = null;
            }
            // The native slot is cleared together with the handle, and m_bIsProcessing is cleared,
            // so IsProcessing reports false even when the join above timed out.
            Module1.ProcessHandle = null;
            this.m_bIsProcessing = false;
        }
        /// <summary>
        /// The scan thread's body: loads the cache, sets up the session, runs the enumerating,
        /// reading, comparing and backup threads until the comparing ends or a stop is asked,
        /// then stops them and saves the cache.
        /// </summary>
        public override void DoWork()
        {
            // Both flags are reset here; the finally block sets m_bIsCompleted to true again on
            // every path.
            this.m_bIsCompleted = false;
            this.m_bIsException = false;
            ComparisonSession session = this.m_vcStatistics;
            // Empty arrays let the catch and finally blocks loop over them when an exception comes
            // before any thread exists.
            VcClassThread[] threads = new VcClassThread[0];
            Thread[] processors = new Thread[0];
            try
            {
                // The cache is read from disk only on the first scan or after DeleteCacheFile;
                // later runs reuse the cache held in memory.
                if (this.m_vcCompareCache == null)
                {
                    this.m_vcCompareCache = new CacheStorage();
                    if (File.Exists(ComparisonSession.DataCachePath()))
                    {
                        // The load result is not checked; a failed load leaves whatever
                        // CacheStorage holds after Load returns.
                        this.m_vcCompareCache.Load(ComparisonSession.DataCachePath());
                    }
                    // The part cache is the backup of a scan that did not end: its files join.
                    CacheStorage partCache = new CacheStorage();
                    // The part cache is merged only when its file exists and Load returns true; it
                    // is disposed either way.
                    if (File.Exists(ComparisonSession.PartCachePath()) && partCache.Load(ComparisonSession.PartCachePath()))
                    {
                        this.m_vcCompareCache.Container.MergeContainer(partCache.Container);
                    }
                    partCache.Dispose();
                }
                // File statuses are reset on every run, including when the cache in memory is
                // reused.
                this.m_vcCompareCache.Container.ResetFileStatuses();
                // Free licenses turn on strict mode for the worker and make the comparer silent.
                bool useStrictMode = this.licenseType == LicenseType.Free;
                // The settings are written while holding the session's monitor, the same one Lock
                // takes, so a caller holding Lock never sees them half written.
                lock (session)
                {
                    session.Cache = this.m_vcCompareCache;
                    session.SearchFolders = this.m_listFolderSearch;
                    // UsesSequentialIndex is true only when source folders are given, and Run
                    // allows those only under ProEdition.
                    session.SourceFolders = this.m_listFolderSrc ?? new List<string>();
                    session.UsesSequentialIndex = session.SourceFolders.Count > 0;
                    session.ScanMode = this.m_scanMode;
                    session.SupportLog = this.m_bSupportLog;
                    session.TimeRatioMax = this.m_dTimeRatioMax;
                    // One read slot and one process slot, matching the index 0 given to the worker
                    // and to the comparer below.
                    session.ReadStates = new ReadStatus[1];
                    session.ProcessStates = new ProcessStatus[1];
                }
                EnumFilesThread enumFiles = new EnumFilesThread();
                enumFiles.Session = session;
                // The enumerator gets its own copy of the extension list made at scan start.
                enumFiles.Extensions = new List<string>(this.m_listVideoExtensionUsed);
                enumFiles.IncludeHiddenFolders = this.m_bScanHiddenFolder;
                enumFiles.MaxFileCount = this.limitFileCount;
                // Arguments: slot 0, scan mode, minimum and maximum duration in seconds, and
                // strict mode.
                VideoCompareWorker worker = new VideoCompareWorker(0, this.m_scanMode, this.m_nVideoDurationMin, this.m_nVideoDurationMax, useStrictMode);
                worker.Session = session;
                worker.TotalFrames = this.limitFileCount;
                worker.ReportStatusTexts = this.m_listStrReportStatus;
                worker.Names = this.m_strNoNameForFree;
                CompareThread comparer = new CompareThread(0, this.m_dTimeRatioMax);
                comparer.Session = session;
                comparer.IsSilent = useStrictMode;
                comparer.TagName = this.m_strNoNameForFree;
                BackupThread backup = new BackupThread();
                backup.Session = session;
                // The order is enumerator, worker, comparer, backup; each object's DoWork runs on
                // its own Thread, and the same index in processors tracks it.
                threads = new VcClassThread[] { enumFiles, worker, comparer, backup };
                processors = new Thread[threads.Length];
                for (int i = 0; i < threads.Length; i++)
                {
                    processors[i] = new Thread(new ThreadStart(threads[i].DoWork));
                    processors[i].Start();
                }
                // The rate is comparisons done divided by the seconds since the threads started,
                // with a floor of 0.001 s against division by zero. For example, 600 comparisons
                // after 12 s give 50 per second.
                Stopwatch stopwatch = Stopwatch.StartNew();
                // The counters are kept current until the comparing has ended or a stop is asked.
                do
                {
                    Thread.Sleep(50);
                    // If the monitor is not taken within 30 s, this round's counters are skipped,
                    // but the loop condition is still checked.
                    if (Monitor.TryEnter(session, 30000))
                    {
                        if (session.ComparisonDoneCount > 0)
                        {
                            this.m_dProgressCompareRate = session.ComparisonDoneCount / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001);
                        }
                        session.GroupDuplicatedCount = session.ColorGroups.Count;
                        session.CountRequiredScans();
                        // Any ready item with the MaxFileReached status sets the flag that
                        // MaxFileLimitReached returns.
                        this.m_bMaxFileLimitReached = session.ReadyItems.Exists(item => item.CurrentReportStatus == ReportStatus.MaxFileReached);
                        Monitor.Exit(session);
                    }
                }
                while (!this.m_bStopThread && !worker.IsCompleted && !(comparer.IsCompleted && enumFiles.IsCompleted));
                // The loop ends when a stop is asked, when the worker is done, or when both the
                // comparer and the enumerator are done. requestStopThreads then sets StopThread on
                // all four workers and waits for them.
                this.requestStopThreads(threads, processors);
                if (Monitor.TryEnter(session, 30000))
                {
                    // The final duplicate set is added to the cache's session list only when it is
                    // not null. If the monitor is not taken within 30 s, it is not added.
                    VcCacheCompare duplicates = session.GetDuplicateFinal(false);
                    if (duplicates != null)
                    {
                        this.m_vcCompareCache.Container.ListVcCacheCompareSession.Add(duplicates);
                    }
                    Monitor.Exit(session);
                }
                // Saves the cache to disk from this scan thread; that step can take up to three
                // attempts.
                this.insertCacheDataFromNonLockedFile();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", new object[]
                {
                    1090,
                    ex.Message,
                    ex.StackTrace
                });
                // On an exception the workers are still asked to stop, with a shorter wait if
                // StopOnException set m_bIsException.
                this.requestStopThreads(threads, processors);
            }
            finally
            {
                // Every worker object is disposed on every path; the loop does nothing when the
                // exception came before the array was filled.
                for (int i = 0; i < threads.Length; i++)
                {
                    threads[i].Dispose();
                }
                // Both flags are cleared even after an exception, so IsProcessing turns false when
                // this thread ends.
                this.m_bIsCompleted = true;
                this.m_bIsProcessing = false;
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Lock(int millisecondsTimeout)
        {
            ComparisonSession statistics = this.m_vcStatistics;
            return statistics != null && Monitor.TryEnter(statistics, millisecondsTimeout);
        }
        public void Unlock()
        {
            ComparisonSession statistics = this.m_vcStatistics;
            if (statistics != null)
            {
                Monitor.Exit(statistics);
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Run(List<string> arstrFolderSrc, List<string> arstrFolderSearch)
        {
            VcLicenseManager vcLicenseManager = null;
            if (this.m_dateInstall == null)
            {
                return false;
            }
            if (Module1.o() != 0)
            {
                return false;
            }
            if (Debugger.IsAttached)
            {
                return false;
            }
            try
            {
                vcLicenseManager = new VcLicenseManager();
                string computerKey = null;
                if (!vcLicenseManager.GetComputerKey(ref computerKey))
                {
                    return false;
                }
                // val is a random number passed to GetLicenseType; the type it returns is combined
                // with val by XOR.
                uint val = (uint)new Random().Next();
                uint nExpirationDateOrTrial = 0u;
                if (!vcLicenseManager.GetLicenseType(val, computerKey, this.m_activationKey, ref this.licenseType, ref nExpirationDateOrTrial))
                {
                    // A failed license lookup leaves the type as Free before returning false.
                    this.licenseType = LicenseType.Free;
                    return false;
                }
                // XOR with the same val gives back the type. For example, with val 5 and a
                // returned value of 7, the stored type is 7 ^ 5 = 2.
                int num = (int)this.licenseType ^ (int)val;
                this.licenseType = (LicenseType)num;
                int num2 = 0;
                if (!vcLicenseManager.GetRemainingTime(this.m_dateInstall, (LicenseType)num, nExpirationDateOrTrial, ref num2))
                {
                    return false;
                }
                // Source folders are accepted only with ProEdition; a null or empty source list
                // passes under any license.
                if (arstrFolderSrc != null && arstrFolderSrc.Count > 0 && this.licenseType != LicenseType.ProEdition)
                {
                    return false;
                }
                if (arstrFolderSearch == null || arstrFolderSearch.Count <= 0)
                {
                    return false;
                }
                // For example, 120 and 86399 pass, while equal bounds such as 300 and 300 are
                // refused.
                if (this.m_nVideoDurationMin >= this.m_nVideoDurationMax)
                {
                    return false;
                }
                bool result;
                try
                {
                    // Release stops the earlier scan's thread before ResetState clears the
                    // session, so that thread is no longer writing to it.
                    this.Release();
                    this.m_vcStatistics.ResetState();
                    ComparisonSession statistics = this.m_vcStatistics;
                    this.m_listVcDataPair = statistics.DataPairs;
                    this.m_listVcFileReport = statistics.FileReports;
                    this.m_bIsCompleted = false;
                    // Release set m_bStopThread to true, so it must be cleared again or the new
                    // DoWork loop would stop at once.
                    this.m_bStopThread = false;
                    this.m_listFolderSearch = arstrFolderSearch;
                    this.m_listFolderSrc = arstrFolderSrc;
                    this.m_dProgressCompareRate = -1.0;
                    this.m_bMaxFileLimitReached = false;
                    // This handle keeps the object rooted while its address sits in a static
                    // native slot for the worker thread. It has to be allocated before the thread
                    // starts, because the worker can read Module1.ProcessHandle right away.
                    ValueType valueType = GCHandle.Alloc(this);
                    this.m_gcHandle = valueType;
                    IntPtr value = GCHandle.ToIntPtr((GCHandle)valueType);
                    Module1.ProcessHandle = value.ToPointer();
                    Thread threadProcessProcessor = new Thread(new ThreadStart(this.DoWork));
                    this.m_threadProcessProcessor = threadProcessProcessor;
                    // Lowest priority keeps the scan thread behind the caller's threads; the
                    // workers it starts use default priority.
                    threadProcessProcessor.Priority = ThreadPriority.Lowest;
                    // Set before Start so IsProcessing is already true when Run returns; DoWork's
                    // finally block clears it.
                    this.m_bIsProcessing = true;
                    this.m_threadProcessProcessor.Start();
                    result = true;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", new object[]
                    {
                        369,
                        ex.Message,
                        ex.StackTrace
                    });
                    result = false;
                }
                return result;
            }
            finally
            {
                // The license manager is disposed on every return path once it exists, including
                // the early returns inside the try.
                if (vcLicenseManager != null)
                {
                    vcLicenseManager.Dispose();
                }
            }
        }
        public void StopOnException()
        {
            try
            {
                Trace.TraceInformation("\tStopOnException");
                // While DoWork is still running, this flag makes requestStopThreads wait 1,500 ms
                // instead of 14,500 ms; a new DoWork resets it.
                this.m_bIsException = true;
                // Logging has its own try block, so a failure while reading the paths does not
                // stop the thread from being stopped.
                try
                {
                    if (this.m_vcStatistics.SearchPaths != null)
                    {
                        for (int i = 0; i < this.m_vcStatistics.SearchPaths.Length; i++)
                        {
                            if (this.m_vcStatistics.SearchPaths[i] != null)
                            {
                                Trace.TraceInformation("\tCurrent video file openned:\t{0}", new object[]
                                {
                                    this.m_vcStatistics.SearchPaths[i]
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", new object[]
                    {
                        249,
                        ex.Message,
                        ex.StackTrace
                    });
                }
                if (this.m_threadProcessProcessor != null)
                {
                    if (!this.m_bIsCompleted)
                    {
                        this.m_bStopThread = true;
                        // The Join result is not checked; the reference is dropped after at most 2
                        // s either way, so the Release below finds no thread to join.
                        this.m_threadProcessProcessor.Join(2000);
                    }
                    this.m_threadProcessProcessor = null;
                }
                this.Release();
            }
            catch (Exception ex2)
            {
                Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", new object[]
                {
                    267,
                    ex2.Message,
                    ex2.StackTrace
                });
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool MarkFile(VcFileReport vcFileReport, [MarshalAs(UnmanagedType.U1)] bool bMark)
        {
            try
            {
                if (this.m_vcStatistics != null)
                {
                    if (this.m_vcStatistics.ColorGroups != null)
                    {
                        if (vcFileReport != null)
                        {
                            if (vcFileReport.nGroupId >= 0)
                            {
                                CompareGroupSet groups = null;
                                for (int i = 0; i < this.m_vcStatistics.ColorGroups.Count; i++)
                                {
                                    if (this.m_vcStatistics.ColorGroups[i] != null)
                                    {
                                        if (this.m_vcStatistics.ColorGroups[i].GroupId == vcFileReport.nGroupId)
                                        {
                                            groups = this.m_vcStatistics.ColorGroups[i];
                                            break;
                                        }
                                    }
                                }
                                if (groups == null)
                                {
                                    return false;
                                }
                                for (int j = 0; j < groups.DataPairs.Count; j++)
                                {
                                    for (int k = 0; k < 2; k++)
                                    {
                                        VcDataBase vcDataBase = groups.DataPairs[j].arVcDataBase[k];
                                        if (ReferenceEquals(vcDataBase.vcFileReport, vcFileReport))
                                        {
                                            // Marked is written only when it differs from bMark.
                                            if (vcDataBase.Marked != bMark)
                                            {
                                                vcDataBase.Marked = bMark;
                                            }
                                            if (vcFileReport.Marked != bMark)
                                            {
                                                vcFileReport.Marked = bMark;
                                            }
                                        }
                                    }
                                }
                                return true;
                            }
                        }
                        return false;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", new object[]
                {
                    1289,
                    ex.Message,
                    ex.StackTrace
                });
            }
            return false;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AutoMarkGroups()
        {
            try
            {
                if (this.m_vcStatistics != null)
                {
                    if (this.m_vcStatistics.ColorGroups != null)
                    {
                        // With None, no group is touched and the call still returns true.
                        if (this.m_groupKeepSel != GroupKeepSel.None)
                        {
                            VcVideoGroupSelector vcVideoGroupSelector = new VcVideoGroupSelector();
                            for (int i = 0; i < this.m_vcStatistics.ColorGroups.Count; i++)
                            {
                                int keep = vcVideoGroupSelector.Select(this.m_groupKeepSel, this.m_vcStatistics.ColorGroups[i].Reports);
                                if (keep >= 0)
                                {
                                    VcFileReport vcFileReport = this.m_vcStatistics.ColorGroups[i].Reports[keep];
                                    for (int j = 0; j < this.m_vcStatistics.ColorGroups[i].Reports.Count; j++)
                                    {
                                        // Comparison is by reference, so another report object
                                        // with the same file name is still marked.
                                        if (!ReferenceEquals(this.m_vcStatistics.ColorGroups[i].Reports[j], vcFileReport))
                                        {
                                            this.m_vcStatistics.ColorGroups[i].Reports[j].Marked = true;
                                        }
                                        else
                                        {
                                            this.m_vcStatistics.ColorGroups[i].Reports[j].Marked = false;
                                        }
                                    }
                                    for (int k = 0; k < this.m_vcStatistics.ColorGroups[i].DataPairs.Count; k++)
                                    {
                                        for (int l = 0; l < 2; l++)
                                        {
                                            VcDataBase vcDataBase = this.m_vcStatistics.ColorGroups[i].DataPairs[k].arVcDataBase[l];
                                            if (!ReferenceEquals(vcDataBase.vcFileReport, vcFileReport))
                                            {
                                                vcDataBase.Marked = true;
                                            }
                                            else
                                            {
                                                vcDataBase.Marked = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", new object[]
                {
                    1340,
                    ex.Message,
                    ex.StackTrace
                });
            }
            return false;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool UnselectGroups()
        {
            try
            {
                if (this.m_vcStatistics != null)
                {
                    if (this.m_vcStatistics.ColorGroups != null)
                    {
                        for (int i = 0; i < this.m_vcStatistics.ColorGroups.Count; i++)
                        {
                            for (int j = 0; j < this.m_vcStatistics.ColorGroups[i].Reports.Count; j++)
                            {
                                this.m_vcStatistics.ColorGroups[i].Reports[j].Marked = false;
                            }
                            for (int k = 0; k < this.m_vcStatistics.ColorGroups[i].DataPairs.Count; k++)
                            {
                                for (int l = 0; l < 2; l++)
                                {
                                    this.m_vcStatistics.ColorGroups[i].DataPairs[k].arVcDataBase[l].Marked = false;
                                }
                            }
                        }
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", new object[]
                {
                    1376,
                    ex.Message,
                    ex.StackTrace
                });
            }
            return false;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetMarkedFiles(ref List<string> listFile, ref List<int> listGroupFull)
        {
            try
            {
                if (this.m_vcStatistics != null)
                {
                    if (this.m_vcStatistics.ColorGroups != null)
                    {
                        listFile = new List<string>();
                        listGroupFull = new List<int>();
                        for (int i = 0; i < this.m_vcStatistics.ColorGroups.Count; i++)
                        {
                            CompareGroupSet vcDataGroup = this.m_vcStatistics.ColorGroups[i];
                            bool flag = true;
                            for (int j = 0; j < vcDataGroup.DataPairs.Count; j++)
                            {
                                if (!vcDataGroup.DataPairs[j].arVcDataBase[0].Marked || !vcDataGroup.DataPairs[j].arVcDataBase[1].Marked)
                                {
                                    flag = false;
                                    break;
                                }
                            }
                            // A group with no pairs is never counted as full. For example, a group
                            // with two pairs and three of its four sides marked is not added.
                            if (flag && vcDataGroup.DataPairs.Count > 0)
                            {
                                listGroupFull.Add(vcDataGroup.GroupId);
                            }
                            for (int k = 0; k < vcDataGroup.Reports.Count; k++)
                            {
                                if (vcDataGroup.Reports[k].Marked)
                                {
                                    listFile.Add(vcDataGroup.Reports[k].strFullFileName);
                                }
                            }
                        }
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", new object[]
                {
                    1423,
                    ex.Message,
                    ex.StackTrace
                });
            }
            return false;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool RemoveFiles(List<string> listFile)
        {
            try
            {
                if (this.m_vcStatistics != null)
                {
                    if (this.m_vcStatistics.ColorGroups != null)
                    {
                        if (listFile != null)
                        {
                            List<VcFileReport> list = new List<VcFileReport>();
                            // Groups, pairs and reports are walked from the end, so RemoveAt never
                            // shifts an index that is still to be visited.
                            for (int i = this.m_vcStatistics.ColorGroups.Count - 1; i >= 0; i--)
                            {
                                CompareGroupSet vcVideoGroup = this.m_vcStatistics.ColorGroups[i];
                                for (int k = vcVideoGroup.DataPairs.Count - 1; k >= 0; k--)
                                {
                                    bool flag = false;
                                    for (int l = 0; l < listFile.Count; l++)
                                    {
                                        // Pairs with neither side in the list are kept; a pair
                                        // with either side listed is removed from the group after
                                        // its listed sides' reports are collected.
                                        if (!(vcVideoGroup.DataPairs[k].arVcDataBase[0].strFullFileName == listFile[l]) && !(vcVideoGroup.DataPairs[k].arVcDataBase[1].strFullFileName == listFile[l]))
                                        {
                                            continue;
                                        }
                                        for (int side = 0; side < 2; side++)
                                        {
                                            // Only the sides whose name matches are collected, and
                                            // each report object is added once, checked with
                                            // IndexOf.
                                            if (vcVideoGroup.DataPairs[k].arVcDataBase[side].strFullFileName == listFile[l] && list.IndexOf(vcVideoGroup.DataPairs[k].arVcDataBase[side].vcFileReport) == -1)
                                            {
                                                list.Add(vcVideoGroup.DataPairs[k].arVcDataBase[side].vcFileReport);
                                            }
                                        }
                                        flag = true;
                                    }
                                    if (flag)
                                    {
                                        vcVideoGroup.DataPairs.RemoveAt(k);
                                    }
                                }
                                // Reports of the group whose names are listed are also collected,
                                // which covers reports that no removed pair referred to.
                                for (int n = 0; n < vcVideoGroup.Reports.Count; n++)
                                {
                                    for (int fileIndex = 0; fileIndex < listFile.Count; fileIndex++)
                                    {
                                        if (vcVideoGroup.Reports[n].strFullFileName == listFile[fileIndex] && list.IndexOf(vcVideoGroup.Reports[n]) == -1)
                                        {
                                            list.Add(vcVideoGroup.Reports[n]);
                                        }
                                    }
                                }
                                // The collected list spans every group visited so far, and
                                // matching is by reference, so a report collected in one group is
                                // also removed from any group visited after it.
                                for (int m = vcVideoGroup.Reports.Count - 1; m >= 0; m--)
                                {
                                    for (int j = 0; j < list.Count; j++)
                                    {
                                        if (ReferenceEquals(vcVideoGroup.Reports[m], list[j]))
                                        {
                                            vcVideoGroup.Reports.RemoveAt(m);
                                            break;
                                        }
                                    }
                                }
                                // A group is dropped once it has no pairs, even if some of its
                                // reports remain.
                                if (vcVideoGroup.DataPairs.Count <= 0)
                                {
                                    this.m_vcStatistics.ColorGroups.RemoveAt(i);
                                }
                            }
                            // Any session-wide pair that refers to a collected report is removed.
                            // Before that, each of its sides that has an image sequence gets
                            // bDestroy set on that sequence.
                            for (int pairIndex = this.m_vcStatistics.DataPairs.Count - 1; pairIndex >= 0; pairIndex--)
                            {
                                bool found = false;
                                for (int removedIndex = 0; removedIndex < list.Count; removedIndex++)
                                {
                                    if (ReferenceEquals(this.m_vcStatistics.DataPairs[pairIndex].arVcDataBase[0].vcFileReport, list[removedIndex]) || ReferenceEquals(this.m_vcStatistics.DataPairs[pairIndex].arVcDataBase[1].vcFileReport, list[removedIndex]))
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                if (found)
                                {
                                    for (int side = 0; side < this.m_vcStatistics.DataPairs[pairIndex].arVcDataBase.Length; side++)
                                    {
                                        if (this.m_vcStatistics.DataPairs[pairIndex].arVcDataBase[side].ImageSequence != null)
                                        {
                                            this.m_vcStatistics.DataPairs[pairIndex].arVcDataBase[side].ImageSequence.bDestroy = true;
                                        }
                                    }
                                    this.m_vcStatistics.DataPairs.RemoveAt(pairIndex);
                                }
                            }
                            // Collected reports are also removed from the session's FileReports
                            // list, matched by reference.
                            for (int reportIndex = this.m_vcStatistics.FileReports.Count - 1; reportIndex >= 0; reportIndex--)
                            {
                                for (int removedIndex = 0; removedIndex < list.Count; removedIndex++)
                                {
                                    if (ReferenceEquals(this.m_vcStatistics.FileReports[reportIndex], list[removedIndex]))
                                    {
                                        this.m_vcStatistics.FileReports.RemoveAt(reportIndex);
                                        break;
                                    }
                                }
                            }
                            // The group count is refreshed and the colour groups are reassigned
                            // after removal.
                            this.m_vcStatistics.GroupDuplicatedCount = this.m_vcStatistics.ColorGroups.Count;
                            this.m_vcStatistics.AssignColorGroups();
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", new object[]
                {
                    1557,
                    ex.Message,
                    ex.StackTrace
                });
            }
            return false;
        }
        public void SetIgnoreVideoExtension(List<string> listIgnoreVideoExtension)
        {
            this.m_listVideoExtensionUsed = new List<string>();
            int index = 0;
            // The count check before the do-while makes an empty default list produce an empty
            // used list.
            if (0 < this.m_listVideoExtensionDefault.Count)
            {
                do
                {
                    if (listIgnoreVideoExtension == null || listIgnoreVideoExtension.IndexOf(this.m_listVideoExtensionDefault[index]) < 0)
                    {
                        this.m_listVideoExtensionUsed.Add(this.m_listVideoExtensionDefault[index]);
                    }
                    index++;
                }
                while (index < this.m_listVideoExtensionDefault.Count);
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeleteCacheFile()
        {
            if (this.m_bIsProcessing)
            {
                Trace.Assert(false);
                return false;
            }
            string[] paths = new string[4];
            paths[0] = ComparisonSession.DataCachePath();
            paths[1] = ComparisonSession.DataCachePath() + ".temp";
            paths[2] = ComparisonSession.PartCachePath();
            paths[3] = ComparisonSession.PartCachePath() + ".temp";
            try
            {
                for (int i = 0; i < paths.Length; i++)
                {
                    if (System.IO.File.Exists(paths[i]))
                    {
                        System.IO.File.Delete(paths[i]);
                    }
                }
                paths = null;
                CacheStorage vcCompareCache = this.m_vcCompareCache;
                if (vcCompareCache != null)
                {
                    vcCompareCache.Dispose();
                }
                this.m_vcCompareCache = null;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", new object[]
                {
                    1605,
                    ex.Message,
                    ex.StackTrace
                });
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns m_bFlagsOK, which only the constructor's main branch sets.
        /// </summary>
        public bool IsMasterValid
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_bFlagsOK;
            }
        }
        public string ActivationKey
        {
            // Read by Run when it asks for the license type.
            get
            {
                return this.m_activationKey;
            }
            set
            {
                this.m_activationKey = value;
            }
        }
        /// <summary>
        /// Must be set before Run, which returns false while it is null.
        /// </summary>
        public ValueType DateInstall
        {
            get
            {
                return this.m_dateInstall;
            }
            set
            {
                this.m_dateInstall = value;
            }
        }
        /// <summary>
        /// True from the moment Run starts the scan thread until DoWork's finally block or Release
        /// clears it.
        /// </summary>
        public bool IsProcessing
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_bIsProcessing;
            }
        }
        public List<VcDataPair> ListVcDataPair
        {
            get
            {
                return this.m_listVcDataPair;
            }
        }
        public List<VcFileReport> ListVcFileReport
        {
            get
            {
                return this.m_listVcFileReport;
            }
        }
        /// <summary>
        /// Reads through m_vcStatistics without a null check, so it needs the session that only the
        /// constructor's full setup creates; the counters below need it too.
        /// </summary>
        public ReadStatus readStatus
        {
            get
            {
                return this.m_vcStatistics.ReadState;
            }
        }
        public ProcessStatus processStatus
        {
            get
            {
                return this.m_vcStatistics.ProcessState;
            }
        }
        public int FileCount
        {
            get
            {
                return this.m_vcStatistics.FileCount;
            }
        }
        public long ComparisonDoneCount
        {
            get
            {
                // This returns ComparisonDoneCount from the session, which is the count shown as
                // comparisons done.
                return this.m_vcStatistics.ComparisonDoneCount;
            }
        }
        public long ComparisonTotalCount
        {
            get
            {
                return this.m_vcStatistics.ComparisonTotalCount;
            }
        }
        public int VideoDuplicatedCount
        {
            get
            {
                return this.m_vcStatistics.VideoDuplicatedCount;
            }
        }
        public int GroupDuplicatedCount
        {
            get
            {
                // This returns GroupDuplicatedCount, which RemoveFiles sets to the number of groups
                // left.
                return this.m_vcStatistics.GroupDuplicatedCount;
            }
        }
        /// <summary>
        /// Returns -1.0 from Run until the poll loop first sees a finished comparison; after that
        /// it is updated about every 50 ms while the scan runs.
        /// </summary>
        public double ComparisonRate
        {
            get
            {
                return this.m_dProgressCompareRate;
            }
        }
        public int RequiredScanStandardCount
        {
            get
            {
                return this.m_vcStatistics.RequiredStandardCount;
            }
        }
        public int RequiredScanThoroughCount
        {
            get
            {
                return this.m_vcStatistics.RequiredThoroughCount;
            }
        }
        public ScanType ScanMode
        {
            get
            {
                return this.m_scanMode;
            }
            set
            {
                this.m_scanMode = value;
            }
        }
        /// <summary>
        /// Read by AutoMarkGroups; None makes that call change no mark.
        /// </summary>
        public GroupKeepSel groupKeepSel
        {
            get
            {
                return this.m_groupKeepSel;
            }
            set
            {
                this.m_groupKeepSel = value;
            }
        }
        /// <summary>
        /// Copied into the session and the comparer only when DoWork starts, so a change during a
        /// scan applies to the next run.
        /// </summary>
        public double TimeRatioMax
        {
            get
            {
                return this.m_dTimeRatioMax;
            }
            set
            {
                this.m_dTimeRatioMax = value;
            }
        }
        /// <summary>
        /// Checked against the maximum by Run and handed to the worker when DoWork starts.
        /// </summary>
        public int VideoDurationMinSecond
        {
            get
            {
                return this.m_nVideoDurationMin;
            }
            set
            {
                this.m_nVideoDurationMin = value;
            }
        }
        public int VideoDurationMaxSecond
        {
            get
            {
                return this.m_nVideoDurationMax;
            }
            set
            {
                this.m_nVideoDurationMax = value;
            }
        }
        /// <summary>
        /// Given to the enumerator when a scan starts.
        /// </summary>
        public bool ScanHiddenFolder
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_bScanHiddenFolder;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.m_bScanHiddenFolder = value;
            }
        }
        public bool SupportLog
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_bSupportLog;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.m_bSupportLog = value;
            }
        }
        /// <summary>
        /// Updated by the poll loop during a scan and set to false by Run.
        /// </summary>
        public bool MaxFileLimitReached
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_bMaxFileLimitReached;
            }
        }
        /// <summary>
        /// Returns the list object itself; SetIgnoreVideoExtension filters from it, so changes made
        /// through this reference affect the next filtering.
        /// </summary>
        public List<string> ListDefaultVideoExtension
        {
            get
            {
                return this.m_listVideoExtensionDefault;
            }
        }
        /// <summary>
        /// The worker receives the list held here when DoWork starts; replacing it does not run
        /// InitString again.
        /// </summary>
        public List<string> listStrReportStatus
        {
            get
            {
                return this.m_listStrReportStatus;
            }
            set
            {
                this.m_listStrReportStatus = value;
            }
        }
        /// <summary>
        /// Given to the worker as Names and to the comparer as TagName when a scan starts.
        /// </summary>
        public string NoNameForFree
        {
            get
            {
                return this.m_strNoNameForFree;
            }
            set
            {
                this.m_strNoNameForFree = value;
            }
        }
        private void requestStopThreads(VcClassThread[] th_objects, Thread[] th_processor)
        {
            try
            {
                for (int i = 0; i < th_objects.Length; i++)
                {
                    if (th_objects[i] != null)
                    {
                        th_objects[i].StopThread = true;
                    }
                }
                int timeoutMs;
                // After StopOnException the budget is 1,500 ms; otherwise it is 14,500 ms, which
                // fits inside Release's 15,000 ms join.
                if (this.m_bIsException)
                {
                    timeoutMs = 1500;
                }
                else
                {
                    timeoutMs = 14500;
                }
                bool stopped = false;
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                while (!stopped)
                {
                    if (stopwatch.ElapsedMilliseconds > timeoutMs)
                    {
                        break;
                    }
                    stopped = true;
                    for (int j = 0; j < th_processor.Length; j++)
                    {
                        if (th_processor[j] != null && th_processor[j].IsAlive)
                        {
                            // Join(0) is evaluated before stopped, so every thread is checked on
                            // each pass even after one is found still alive.
                            stopped = (th_processor[j].Join(0) && stopped);
                        }
                    }
                    Thread.Sleep(10);
                }
                if (!stopped && th_processor.Length > 0)
                {
                    Trace.TraceWarning("StopProcess timeout !");
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", new object[]
                {
                    1228,
                    ex.Message,
                    ex.StackTrace
                });
            }
        }
        private void prepareExtensionList()
        {
            this.m_listVideoExtensionDefault = new List<string>();
            this.m_listVideoExtensionDefault.Add("3g2");
            this.m_listVideoExtensionDefault.Add("3gp");
            this.m_listVideoExtensionDefault.Add("asf");
            this.m_listVideoExtensionDefault.Add("asx");
            this.m_listVideoExtensionDefault.Add("avi");
            this.m_listVideoExtensionDefault.Add("bsf");
            this.m_listVideoExtensionDefault.Add("divx");
            this.m_listVideoExtensionDefault.Add("f4v");
            this.m_listVideoExtensionDefault.Add("flv");
            this.m_listVideoExtensionDefault.Add("m2p");
            this.m_listVideoExtensionDefault.Add("m2ts");
            this.m_listVideoExtensionDefault.Add("m2v");
            this.m_listVideoExtensionDefault.Add("m4v");
            this.m_listVideoExtensionDefault.Add("mkv");
            this.m_listVideoExtensionDefault.Add("mmv");
            this.m_listVideoExtensionDefault.Add("mov");
            this.m_listVideoExtensionDefault.Add("mp4");
            this.m_listVideoExtensionDefault.Add("mpeg");
            this.m_listVideoExtensionDefault.Add("mpg");
            this.m_listVideoExtensionDefault.Add("ogm");
            this.m_listVideoExtensionDefault.Add("ogv");
            this.m_listVideoExtensionDefault.Add("rm");
            this.m_listVideoExtensionDefault.Add("ts");
            this.m_listVideoExtensionDefault.Add("vob");
            this.m_listVideoExtensionDefault.Add("webm");
            this.m_listVideoExtensionDefault.Add("wtv");
            this.m_listVideoExtensionDefault.Add("wmv");
            this.m_listVideoExtensionDefault.Add("xvid");
            this.m_listVideoExtensionDefault.Sort();
            this.SetIgnoreVideoExtension(null);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        private bool insertCacheDataFromNonLockedFile()
        {
            string dataCache = ComparisonSession.DataCachePath();
            string dataCacheTemp = ComparisonSession.DataCachePath() + ".temp";
            string partCache = ComparisonSession.PartCachePath();
            string partCacheTemp = ComparisonSession.PartCachePath() + ".temp";
            bool result = false;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (this.m_vcStatistics.Cache.Save(dataCacheTemp))
                    {
                        CacheStorage vcCompareCache = new CacheStorage();
                        if (vcCompareCache.Load(dataCacheTemp))
                        {
                            vcCompareCache.Dispose();
                            // The old file is deleted first because File.Move throws when the
                            // destination already exists.
                            if (System.IO.File.Exists(dataCache))
                            {
                                System.IO.File.Delete(dataCache);
                            }
                            System.IO.File.Move(dataCacheTemp, dataCache);
                            if (System.IO.File.Exists(partCache))
                            {
                                System.IO.File.Delete(partCache);
                            }
                            if (System.IO.File.Exists(partCacheTemp))
                            {
                                System.IO.File.Delete(partCacheTemp);
                            }
                            result = true;
                            break;
                        }
                        vcCompareCache.Dispose();
                    }
                    // A temp file that was saved but could not be loaded back, or that was left by
                    // an earlier try, is removed before the next attempt.
                    if (!result && System.IO.File.Exists(dataCacheTemp))
                    {
                        System.IO.File.Delete(dataCacheTemp);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", new object[]
                    {
                        1186,
                        ex.Message,
                        ex.StackTrace
                    });
                    result = false;
                }
                Thread.Sleep(2000);
            }
            return result;
        }
        private void InitString()
        {
            this.m_listStrReportStatus.Clear();
            string[] array = new string[]
            {
                "",
                "OK",
                "",
                "Error",
                "File error",
                "Video Codec error",
                "Video parameters out of range",
                "Video without enough content",
                "Duration less than the minimum (see advanced options)",
                "Duration greater than the maximum (see advanced options)",
                "Video data error",
                "Required scan mode Standard (see options)",
                "Required scan mode Thorough (see options)",
                "The maximum number of files is reached"
            };
            for (int i = 0; i <= 13; i++)
            {
                this.m_listStrReportStatus.Add(array[i]);
            }
        }
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (!disposing)
            {
                base.Dispose(false);
            }
            else
            {
                try
                {
                    this.freeRessources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
        }
    }
}
