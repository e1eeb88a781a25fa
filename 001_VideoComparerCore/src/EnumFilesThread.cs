/*
 * Walks folder trees on a worker thread and fills the path lists of a ComparisonSession with files
 * whose extension is in Extensions. DoWork is the entry point. It holds the session's monitor only
 * briefly, to advance ReadState and to choose which folder list feeds which path list, and
 * releases it while ScanDirectory recurses. ScanDirectory takes the same monitor around each batch
 * of additions, so threads that lock the session see the lists grow one directory at a time.
 * Session and Extensions must be set before DoWork runs, and StopThread and SuspendThread are
 * polled during the walk.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using VideoComparerCore;

internal class EnumFilesThread : VcClassThread {
    /// <summary>
    /// Session whose lists are filled; it is also the object locked around every read or write of
    /// its state.
    /// </summary>
    protected ComparisonSession ScanState;
    protected List<string> SourceFolders;
    protected List<string> AllowedExtensions;
    /// <summary>
    /// Points at the session list being filled; DoWork re-targets it on each pass and clears it
    /// first.
    /// </summary>
    protected List<string> FoundFiles;
    protected bool IncludeHidden;
    /// <summary>
    /// ScanDirectory enters no further directory once FoundFiles holds Capacity * 2 paths, so with
    /// the default of 1 the cap is 2.
    /// </summary>
    protected int Capacity;

    public EnumFilesThread() {
        IncludeHidden = false;
        ScanState = null;
        FoundFiles = null;
        SourceFolders = null;
        AllowedExtensions = null;
        Capacity = 1;
    }

    public override void DoWork() {
        m_bIsCompleted = false;
        m_bIsException = false;
        ComparisonSession session = ScanState;
        // Without a session or an extension list there is nothing to match, so the thread reports
        // completed at once and IsException stays false.
        if (session == null || AllowedExtensions == null) {
            m_bIsCompleted = true;
            Trace.TraceError("\tVcThreadEnumFile error line {0}", 47);
            return;
        }
        if (session.SupportLog) {
            Trace.TraceInformation("\tVcThreadEnumFile start\tname={0}\tid={1}", Thread.CurrentThread.Name, Thread.CurrentThread.GetHashCode());
        }
        try {
            // Every lock attempt waits at most 30 seconds; a timeout ends the run as completed,
            // not as an exception.
            if (!Monitor.TryEnter(ScanState, 30000)) {
                m_bIsCompleted = true;
                Trace.TraceError("\tVcThreadEnumFile error line {0}", 59);
                return;
            }
            // ReadState only moves forward here, so a later stage already recorded by another
            // thread is kept.
            if (ScanState.ReadState < ReadStatus.EnumFilesStarted) {
                ScanState.ReadState = ReadStatus.EnumFilesStarted;
            }
            session = ScanState;
            // Two passes are made only when the session uses a sequential index; the loop counts
            // down so pass 1 (SourceFolders into ScannedPaths) runs before pass 0 (SearchFolders
            // into PendingPaths).
            int passCount = session.UsesSequentialIndex ? 2 : 1;
            Monitor.Exit(session);
            // Lower-cases the entries in place, which changes the caller's list, so they match the
            // lower-cased file extensions in ScanDirectory.
            for (int index = 0; index < AllowedExtensions.Count; index++) {
                AllowedExtensions[index] = AllowedExtensions[index].ToLower();
            }
            for (int pass = passCount - 1; pass >= 0; pass--) {
                // Signals liveness before each pass, because the lock that follows may block.
                EventPing.Set();
                if (!Monitor.TryEnter(ScanState, 30000)) {
                    m_bIsCompleted = true;
                    Trace.TraceError("\tVcThreadEnumFile error line {0}", 80);
                    return;
                }
                session = ScanState;
                if (pass == 0) {
                    FoundFiles = session.PendingPaths;
                    SourceFolders = session.SearchFolders;
                    // Marks source enumeration done when the search pass begins; with a single
                    // pass this happens before any folder is read.
                    if (session.ReadState < ReadStatus.EnumFilesSrcCompleted) {
                        session.ReadState = ReadStatus.EnumFilesSrcCompleted;
                    }
                } else {
                    FoundFiles = session.ScannedPaths;
                    SourceFolders = session.SourceFolders;
                }
                Monitor.Exit(ScanState);
                if (FoundFiles == null || SourceFolders == null) {
                    m_bIsCompleted = true;
                    Trace.TraceError("\tVcThreadEnumFile error line {0}", 102);
                    return;
                }
                // Each pass rebuilds its list from empty, so paths from an earlier run are
                // dropped.
                FoundFiles.Clear();
                // An unreadable folder is logged and skipped, and the remaining folders are still
                // walked.
                for (int folder = 0; folder < SourceFolders.Count && !m_bStopThread; folder++) {
                    try {
                        ScanDirectory(SourceFolders[folder]);
                    } catch (Exception ex) {
                        Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 337, ex.Message, ex.StackTrace);
                    }
                }
            }
            if (!Monitor.TryEnter(ScanState, 30000)) {
                m_bIsCompleted = true;
                return;
            }
            if (ScanState.ReadState < ReadStatus.EnumFilesCompleted) {
                ScanState.ReadState = ReadStatus.EnumFilesCompleted;
            }
            Monitor.Exit(ScanState);
        } catch (Exception ex) {
            Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 353, ex.Message, ex.StackTrace);
            try {
                // The lock may not be held when the exception arose, so the exit is attempted and
                // any failure from it is ignored.
                Monitor.Exit(ScanState);
            } catch (Exception) {
            }
            m_bIsException = true;
        }
        if (ScanState.SupportLog) {
            Trace.TraceInformation("\tVcThreadEnumFile stop");
        }
        m_bIsCompleted = true;
    }

    public ComparisonSession Session {
        get {
            return ScanState;
        }
        set {
            ScanState = value;
        }
    }

    public List<string> Extensions {
        get {
            return AllowedExtensions;
        }
        set {
            AllowedExtensions = value;
        }
    }

    public bool IncludeHiddenFolders {
        get {
            return IncludeHidden;
        }
        set {
            IncludeHidden = value;
        }
    }

    public int MaxFileCount {
        get {
            return Capacity;
        }
        set {
            Capacity = value;
        }
    }

    /// <summary>
    /// Adds matching files in directory to FoundFiles, then recurses into eligible subdirectories,
    /// depth first. Returns false without reading anything when state is missing, the lock times
    /// out or the cap is reached; otherwise returns true, even when listing failed.
    /// </summary>
    protected bool ScanDirectory(string directory) {
        if (ScanState == null || SourceFolders == null || FoundFiles == null) {
            return false;
        }
        EventPing.Set();
        if (!Monitor.TryEnter(ScanState, 30000)) {
            Trace.TraceError("\tVcThreadEnumFile error line {0}", 385);
            return false;
        }
        // The cap is checked per directory, so one directory can push the count past Capacity * 2:
        // with Capacity 100 and 199 paths found, a folder of 50 videos is still added whole.
        if (FoundFiles.Count >= Capacity * 2) {
            Monitor.Exit(ScanState);
            Trace.TraceError("\tVcThreadEnumFile error line {0}", 392);
            return false;
        }
        Monitor.Exit(ScanState);
        // While suspended, the thread keeps setting EventPing every 10 ms, so it shows as alive
        // without doing work.
        while (m_bSuspendThread && !m_bStopThread) {
            EventPing.Set();
            Thread.Sleep(10);
        }
        try {
            string[] files = Directory.GetFiles(directory);
            if (files.Length > 0) {
                if (!Monitor.TryEnter(ScanState, 30000)) {
                    Trace.TraceError("\tVcThreadEnumFile error line {0}", 414);
                    return false;
                }
                foreach (string file in files) {
                    if (m_bStopThread) {
                        break;
                    }
                    // When the session has CacheKeys, only files whose bare name appears in that
                    // list are considered.
                    if (ScanState.CacheKeys != null && ScanState.CacheKeys.IndexOf(Path.GetFileName(file)) < 0) {
                        continue;
                    }
                    string extension = Path.GetExtension(file).ToLower();
                    // The extension is matched without its dot, so "Movie.MP4" gives "mp4"; a file
                    // without an extension is skipped.
                    if (extension.Length > 1 && AllowedExtensions.IndexOf(extension.Substring(1)) >= 0) {
                        FoundFiles.Add(file);
                    }
                }
                Monitor.Exit(ScanState);
            }
        } catch (Exception ex) {
            Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 454, ex.Message, ex.StackTrace);
        }
        try {
            foreach (string subdirectory in Directory.GetDirectories(directory)) {
                if (m_bStopThread) {
                    break;
                }
                FileAttributes attributes = File.GetAttributes(subdirectory);
                // Subdirectories marked System, named $Recycle.Bin in any case, or hidden while
                // IncludeHidden is false are not entered.
                bool scan = (attributes & FileAttributes.System) != FileAttributes.System;
                if (Path.GetFileName(subdirectory).ToLower() == "$recycle.bin") {
                    scan = false;
                }
                if (!IncludeHidden && (attributes & FileAttributes.Hidden) == FileAttributes.Hidden) {
                    scan = false;
                }
                if (scan) {
                    ScanDirectory(subdirectory);
                }
            }
        } catch (Exception ex) {
            Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 484, ex.Message, ex.StackTrace);
        }
        return true;
    }
}
