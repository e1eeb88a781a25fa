/*
 * A background worker that keeps an on-disk snapshot of the session's finished cache files and
 * duplicate data, refreshed after each five-minute wait. DoWork first reads the trace flag under
 * the State lock and then loops until stopped: it idles while suspended, waits five minutes, may
 * check free memory, and logs queue lengths under the State lock. It then copies qualifying
 * ReadyItems and fetches duplicate data under the State.Cache lock, renumbers the copies after
 * releasing it, and writes them through a temp file that is reloaded before it replaces the
 * target. Session must be set before the thread runs. Each lock is tried for 30 seconds, and a
 * timeout ends the thread with m_bIsCompleted set.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using VideoComparerCore;

/// <summary>
/// The m_b* status flags and EventPing used in DoWork come from the VcClassThread base.
/// </summary>
internal class BackupThread : VcClassThread
{// threaded local class

    /// <summary>
    /// Null until assigned through Session; DoWork exits at once if it is still null.
    /// </summary>
    protected ComparisonSession State;// reference to parent

    /// <summary>Default constructor </summary>
    public BackupThread()
    {
        // bDispose becomes true only after the assignment has run, so if the try block threw, the
        // finally would dispose the half-built object.
        bool bDispose = false;
        try
        {
            State = null;
            bDispose = true;
        }
        finally
        {
            if (bDispose == false) Dispose(true);
        }

    }// end of constructor

    public override void DoWork()
    {
        string sSrcFileName = null;
        string sTempFileName = null;

        string sString, sString1;

        VcCacheContainer VcCacheContainerTmp = null;

        int [] intArrayTmp = null;

        VcCacheFile VcCacheFileTmp = null;
        VcCacheCompare vcCacheCompareTmp = null;

        CacheStorage partCache = null;
        CacheStorage savedCache = null;

        PerformanceCounter performanceCounterTmp = null;
        Stopwatch stopWatch = null;

        bool bTrace;
        int nCnt;
        // Both status flags are reset at entry, so anyone polling them sees the state of this run
        // only.
        m_bIsCompleted = false;

        m_bIsException = false;

        // Session must be assigned before the thread starts; without it the thread marks itself
        // completed and exits at once.
        if (State == null)
        {
            m_bIsCompleted = true;
            Trace.TraceError("\tVcThreadBackup error line {0}", 22);
            return;
        }

        try
        {
            if (State.SupportLog) Trace.TraceInformation("\tVcThreadBackup start\tname={0}\tid={1}", Thread.CurrentThread.Name, Thread.CurrentThread.GetHashCode());

            // get session fields under lock
            if (Monitor.TryEnter(State, 30 * 1000) == false)
            {
                m_bIsCompleted = true;
                Trace.TraceError("\tVcThreadBackup error line {0}", 34);
                return;
            }
            // The trace flag is read once, under the lock, so later changes to SupportLog do not
            // change logging for this run.
            bTrace = State.SupportLog;

            Monitor.Exit(State);

            // The new snapshot goes to a sibling .temp file first, so the existing file is
            // replaced only after the new one has been saved and reloaded.
            sSrcFileName = ComparisonSession.PartCachePath();
            sTempFileName = sSrcFileName + ".temp";

            while (m_bStopThread==false)
            {
                // wait while suspended
                while (m_bSuspendThread == true && m_bStopThread == false)
                {
                    // EventPing is set on every 10 ms tick, so anything waiting on it keeps seeing
                    // the thread alive while it is suspended.
                    EventPing.Set();
                    Thread.Sleep(10);
                }

                // wait before
                stopWatch = new Stopwatch();
                stopWatch.Start();
                // The five-minute wait is taken in 500 ms steps, so a stop request ends it within
                // about half a second instead of after the full 300000 ms.
                while (m_bStopThread == false && stopWatch.ElapsedMilliseconds < 5 * 60 * 1000)
                {
                    EventPing.Set();
                    Thread.Sleep(500);
                }
                if (m_bStopThread == true) break;

                if (bTrace == true)
                {
                    try
                    {
                        // Runs only when tracing. NextValue is read a second time just for the
                        // message, and a counter error is logged without stopping the loop.
                        performanceCounterTmp = new PerformanceCounter("Memory", "Available MBytes");
                        if (performanceCounterTmp.NextValue() < 100) Trace.TraceInformation("\tWarning low memory available ({0} MB)", performanceCounterTmp.NextValue().ToString());
                        performanceCounterTmp.Dispose();
                    }
                    catch (Exception exception)
                    {
                        Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 80, exception.Message, exception.StackTrace);
                    }
                }

                // log pending queues
                if (Monitor.TryEnter(State, 30 * 1000) == false)
                {
                    m_bIsCompleted = true;
                    Trace.TraceError("\tVcThreadBackup error line {0}", 88);
                    return;
                }
                // Builds one tab-separated line per queue array; for example, three compare queues
                // holding 4, 0 and 2 items give "\tQueueComparePending\t4\t0\t2".
                sString = "\tQueueComparePending";
                for (nCnt = 0; nCnt < State.ProcessQueues.Length; nCnt++) sString += String.Format("\t{0}", State.ProcessQueues[nCnt].Count);

                sString1 = "\tQueueKfsPending";
                for (nCnt = 0; nCnt < State.ReadQueues.Length; nCnt++)
                {
                    sString1 += String.Format("\t{0}", State.ReadQueues[nCnt].Count);
                }

                Monitor.Exit(State);

                // Tracing happens after the lock is released, so the lines show counts as they
                // were when the lock was held.
                Trace.TraceInformation(sString);
                Trace.TraceInformation(sString1);

                // get cache list under lock
                if (Monitor.TryEnter(State.Cache, 30 * 1000) == false)
                {
                    m_bIsCompleted = true;
                    Trace.TraceError("\tVcThreadBackup error line {0}", 109);
                    return;
                }
                // With no ready items, the else branch only releases the lock and nothing is
                // written this round.
                if (State.ReadyItems.Count >= 1)
                {
                    VcCacheContainerTmp = new VcCacheContainer();

                    // Sized for the worst case and trimmed by Array.Resize; slot k holds the old
                    // nFileIndex of the k-th copied file.
                    intArrayTmp = new int[State.ReadyItems.Count];
                    nCnt = 0;
                    for (int nCnt2 = 0; nCnt2 < State.ReadyItems.Count; nCnt2++)
                    {
                        if
                        (
                            State.ReadyItems[nCnt2] != null
                            && State.ReadyItems[nCnt2].CacheFile.reportStatus == ReportStatus.Valid
                            && State.ReadyItems[nCnt2].CacheFile.ArnDiffKfTimeStamp.Length > 0
                            && State.ReadyItems[nCnt2].IsComplete == true
                        )
                        {
                            // An item is skipped when its Next item holds an equal cache file, so
                            // along a chain of equal neighbours only the last one is copied.
                            if (State.ReadyItems[nCnt2].Next == null || State.ReadyItems[nCnt2].CacheFile.IsEqual(State.ReadyItems[nCnt2].Next.CacheFile) == false)
                            {
                                // Clones go into the container, and their nFileIndex is
                                // overwritten below.
                                VcCacheFileTmp = State.ReadyItems[nCnt2].CacheFile.Clone();
                                intArrayTmp[nCnt] = VcCacheFileTmp.nFileIndex;
                                nCnt++;
                                VcCacheContainerTmp.ListVcCacheFile.Add(VcCacheFileTmp);
                            }
                        }
                    }
                    Array.Resize(ref intArrayTmp, nCnt);
                    // The duplicate data is taken while Cache is still locked, so it
                    // matches the file list just collected.
                    vcCacheCompareTmp = State.GetDuplicateFinal(false);
                    Monitor.Exit(State.Cache);
                    if (vcCacheCompareTmp != null)
                    {
                        // RemapFileIndex gets the old indices in list order. On success, each
                        // copied file is renumbered to its list position, so old indices {7, 12,
                        // 15} become 0, 1, 2. On failure, the files keep their old indices and no
                        // compare data is stored.
                        if (vcCacheCompareTmp.RemapFileIndex(intArrayTmp) == true)
                        {
                            for (nCnt = 0; nCnt < intArrayTmp.Length; nCnt++)
                            {
                                VcCacheContainerTmp.ListVcCacheFile[nCnt].nFileIndex = nCnt;
                            }
                            VcCacheContainerTmp.ListVcCacheCompareSession.Add(vcCacheCompareTmp);
                        }
                    }
                    else
                    {
                        if (bTrace == true) Trace.TraceInformation("\tSaveCache no ArrayDuplicateFound created");
                    }
                    partCache = new CacheStorage();
                    partCache.Container = VcCacheContainerTmp;
                    VcCacheContainerTmp.RemoveUnreportedNewFiles();

                    try
                    {
                        bool bSaveCache = false;
                        // The file is saved to temp, reloaded as a check, and only then used to
                        // replace the target. If the save or load fails, the old file is left as
                        // it was.
                        if (partCache.Save(sTempFileName) == true)
                        {
                            savedCache = new CacheStorage();
                            if (savedCache.Load(sTempFileName) == true)
                            {
                                // The loaded copy serves only as a check and is disposed on both
                                // branches.
                                savedCache.Dispose();
                                if (File.Exists(sSrcFileName)) File.Delete(sSrcFileName);
                                File.Move(sTempFileName, sSrcFileName);
                                bSaveCache = true;
                                if (bTrace == true) Trace.TraceInformation("\tBackup SaveCache done");
                            }
                            else
                            {
                                savedCache.Dispose();
                            }
                        }
                        // Also reached after a successful move, when the temp file no longer
                        // exists.
                        if (File.Exists(sTempFileName))
                        {
                            File.Delete(sTempFileName);
                        }

                    }
                    catch (Exception exception)
                    {
                        Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 198, exception.Message, exception.StackTrace);
                    }
                    partCache.Dispose();
                }
                else Monitor.Exit(State.Cache);
            }
        }
        catch (Exception exception)
        {
            Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 213, exception.Message, exception.StackTrace);
            // Monitor.Exit throws SynchronizationLockException when the lock is not held by this
            // thread; that exception is swallowed here, for each of the two locks.
            try
            {
                Monitor.Exit(State);
            }
            catch (Exception)
            {

            }
            try
            {
                Monitor.Exit(State.Cache);
            }
            catch (Exception)
            {

            }
            // Only this path sets m_bIsException; the lock timeouts return earlier with only
            // m_bIsCompleted set.
            m_bIsException = true;
        }

        // SupportLog is read again here without the lock, unlike the copy taken at start.
        if (State.SupportLog == true) Trace.TraceInformation("\tVcThreadBackup stop");
        m_bIsCompleted = true;
        return;
    }// end of DoWork


    /// <summary>
    /// Must be set before the thread starts, because DoWork checks State for null only once, at
    /// entry.
    /// </summary>
    public ComparisonSession Session
    {
        get
        {
            return State;
        }
        set
        {
            State = value;
        }
    }

    /// <summary>
    /// This class has nothing of its own to release, so both branches pass straight to the base
    /// Dispose.
    /// </summary>
    protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
    {
        if (bDisposing == true)
        {
            try
            {
            }
            finally { base.Dispose(true); }
        }
        else
        {
            base.Dispose(false);
        }
    }// end of Dispose

}// end of class BackupThread
