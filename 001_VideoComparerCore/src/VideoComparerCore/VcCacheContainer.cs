/*
 * Root object of the serialized cache, holding a format version, a creation time, the list of
 * VcCacheFile entries, the compare sessions and the exclusion set. Sessions and excludes refer to
 * files by integer index, and every entry's nFileIndex must equal its list position, so each
 * method that adds or removes files maintains that link. RemoveFiles deletes entries, renumbers
 * the rest and then has sessions and excludes drop the removed indices, while GetOldestFileIndices
 * and RemoveUnreportedNewFiles only choose indices to pass to it. AddOrMergeFile and
 * MergeContainer add entries deduplicated through FindFile, and MergeContainer also remaps the
 * other container's session indices. Removed, replaced and disposed entries are disposed here.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace VideoComparerCore
{
    [Serializable]
    class VcCacheContainer : IDisposable
    {
        /// <summary>
        /// Format version, compared by CacheStorage.Load to upgrade older caches.
        /// </summary>
        protected uint m_nVcCacheVersion;
        protected DateTime m_CreationTime;
        protected List<VcCacheFile> m_listVcCacheFile;              // ! = null 
        protected List<VcCacheCompare> m_listVcCacheCompareSession; // ! = null 

        protected VcCacheExclude m_VcCacheExclude;

        public VcCacheContainer()
        {
            const uint VC_VERSION = 5;

            // New containers start at version 5, the same value Load stamps on upgraded caches.
            m_nVcCacheVersion = VC_VERSION;
            m_CreationTime = DateTime.Now;
            m_listVcCacheFile = new List<VcCacheFile>();
            m_listVcCacheCompareSession = new List<VcCacheCompare>();
            m_VcCacheExclude = new VcCacheExclude();
        }

        /// <summary>
        /// Disposes every file entry and session, then the exclusion set, and nulls the fields; the
        /// null checks at the top of the methods below then make calls after disposal return early.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_listVcCacheFile != null)
                {
                    for (int i = 0; i < m_listVcCacheFile.Count; ++i)
                    {
                        if (m_listVcCacheFile[i] != null)
                        {
                            m_listVcCacheFile[i].Dispose();
                        }
                    }

                    IDisposable disposableFiles = m_listVcCacheFile as IDisposable;
                    if (disposableFiles != null)
                    {
                        disposableFiles.Dispose();
                    }

                    m_listVcCacheFile = null;
                }

                if (m_listVcCacheCompareSession != null)
                {
                    for (int i = 0; i < m_listVcCacheCompareSession.Count; ++i)
                    {
                        if (m_listVcCacheCompareSession[i] != null)
                        {
                            m_listVcCacheCompareSession[i].Dispose();
                        }
                    }

                    IDisposable disposableSessions = m_listVcCacheCompareSession as IDisposable;
                    if (disposableSessions != null)
                    {
                        disposableSessions.Dispose();
                    }

                    m_listVcCacheCompareSession = null;
                }
                if (m_VcCacheExclude != null)
                {
                    m_VcCacheExclude.Dispose();
                }
                m_VcCacheExclude = null;
            }
        }

        /// <summary>
        /// Returns, in ascending order, the indices of files whose LastVcScanTime is earlier than a
        /// threshold. The threshold starts as dtOldestVcLowerBound; when more than nMinFilesLeave
        /// files are older than it and nMinFilesLeave is above 0, it is lowered so that the
        /// nMinFilesLeave most recent of them stay.
        /// </summary>
        public int[] GetOldestFileIndices(int nMinFilesLeave, DateTime dtOldestVcLowerBound)
        {
            if (m_listVcCacheFile == null)
            {
                return new int[0];
            }
            int[] arIndexes = new int[m_listVcCacheFile.Count];
            int nIndexCnt = 0;
            long[] arLong = new long[m_listVcCacheFile.Count];
            int nScanTimeCnt = 0;
            int i = 0;

            #region count files not scanned after dtOldestVcLowerBound
            for (i = 0; i < m_listVcCacheFile.Count; ++i)
            {
                if (m_listVcCacheFile[i].LastVcScanTime.CompareTo(dtOldestVcLowerBound) < 0)
                {
                    arLong[nScanTimeCnt] = m_listVcCacheFile[i].LastVcScanTime.Ticks;

                    ++nScanTimeCnt;
                }
            }
            #endregion

            long lOldestScanTimeTickLowerBound = dtOldestVcLowerBound.Ticks;

            // When old files number nMinFilesLeave or fewer, or nMinFilesLeave is 0 or less, the
            // bound itself stays the threshold and every older file is returned.
            if (nScanTimeCnt > nMinFilesLeave && nMinFilesLeave > 0)
            {
                // Example: old scan ticks 10, 20, 30, 40, 50 with nMinFilesLeave 2 give the
                // threshold arLong[3] = 40, and the files at 10, 20 and 30 are returned. Files
                // tied with the threshold are kept, so more than nMinFilesLeave can remain.
                Array.Sort(arLong, 0, nScanTimeCnt);

                lOldestScanTimeTickLowerBound = arLong[nScanTimeCnt - nMinFilesLeave];
            }

            #region find indexes to remove
            for (i = 0; i < m_listVcCacheFile.Count; ++i)
            {
                DateTime dt = m_listVcCacheFile[i].LastVcScanTime;

                if (dt.Ticks < lOldestScanTimeTickLowerBound)
                {
                    arIndexes[nIndexCnt] = i;
                    ++nIndexCnt;
                }
            }
            #endregion

            // Trims the array, sized for the worst case, to the indices actually found.
            Array.Resize<int>(ref arIndexes, nIndexCnt);

            return arIndexes;
        }
        
        // remove all reference for most sessions and video files
        public bool RemoveFiles(int[] arRemove)
        {
            // remove files and shift indexes 
            // shift compare session indexes
            
            if (arRemove == null || m_listVcCacheFile == null)
            {
                return false;
            }

            // clone arRemove, sort ascending     -> arUp
            int[] arUp = (int[])arRemove.Clone();

            // Sorting a clone leaves the caller's array untouched; deleting from the highest index
            // down keeps each lower target at its original position while later elements shift.
            Array.Sort(arUp);

            // iterate down and delete files
            for (int i = (arUp.Length - 1); i >= 0; --i)
            {
                // Indices outside the list are skipped; a null entry is still removed from the
                // list, just not disposed.
                if (arUp[i] >= 0 && arUp[i] < this.m_listVcCacheFile.Count)
                {
                    if (m_listVcCacheFile[arUp[i]] != null)
                    {
                        // Checks the invariant that the entry's nFileIndex matches its position
                        // before the entry is removed.
                        Trace.Assert(m_listVcCacheFile[arUp[i]].nFileIndex == arUp[i]);

                        // dispose object
                        m_listVcCacheFile[arUp[i]].Dispose();
                    }
                    m_listVcCacheFile.RemoveAt(arUp[i]);
                }
            }

            // update old file index to new file index
            for (int i = 0; i < m_listVcCacheFile.Count; ++i)
            {
                // Renumbers the remaining entries to their new positions, e.g. removing index 1
                // from five files turns old indices 2, 3, 4 into 1, 2, 3.
                m_listVcCacheFile[i].nFileIndex = i;
            }
            // remove appearance of removed index in compare sessions
            for (int i = 0; i < m_listVcCacheCompareSession.Count; ++i)
            {
                VcCacheCompare comp = m_listVcCacheCompareSession[i];

                for (int k = arUp.Length - 1; k >= 0; --k)
                {
                    // Each session receives the removed indices from highest to lowest, the same
                    // order as the deletions above, with true as the second argument.
                    comp.RemoveFileIndex(arUp[k], true);
                }
            }

            // remove appearance of removed index in cache excludes
            for (int k = arUp.Length - 1; k >= 0; --k)
            {
                // The exclusion set is updated the same way, index by index from highest to
                // lowest.
                m_VcCacheExclude.RemoveDuplicateExclude(arUp[k], true);
            }

            return true;
        }

        /// <summary>
        /// Linear search returning the first entry for which the argument's IsEqual is true, or
        /// null when nothing matches or either the argument or the list is null.
        /// </summary>
        public VcCacheFile FindFile(VcCacheFile vcCacheFile)
        {
            if (vcCacheFile == null)
            {
                return null;
            }

            if (m_listVcCacheFile == null)
            {
                return null;
            }

            for (int i = 0; i < m_listVcCacheFile.Count; ++i)
            {
                 if (vcCacheFile.IsEqual(m_listVcCacheFile[i]))
                 {
                     return m_listVcCacheFile[i];
                 }

            }

            return null;
        }

        public VcCacheFile FindFileOnDisk(VcCacheFile vcCacheFile)
        {
            if (vcCacheFile == null)
            {
                return null;
            }

            if (m_listVcCacheFile == null)
            {
                return null;
            }

            for (int i = 0; i < m_listVcCacheFile.Count; ++i)
            {
                // Like FindFile but matches with IsEqualDisk, and only against entries whose
                // VcCacheFileVersion meets the threshold in this condition; older entries are
                // never returned.
                if (m_listVcCacheFile[i].VcCacheFileVersion >= 0x101004 && vcCacheFile.IsEqualDisk(m_listVcCacheFile[i]))
                {
                    return m_listVcCacheFile[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Inserts vcCacheFile or, when an equal entry exists, merges into that entry and redirects
        /// the ref argument to it. *pbAdded is cleared first, so both failure returns and the
        /// append path leave it false; only the merge path sets it to true.
        /// </summary>
        public unsafe bool AddOrMergeFile(ref VcCacheFile vcCacheFile, bool* pbAdded)
        {
            *pbAdded = false;

            if (vcCacheFile == null)
            {
                return false;
            }

            if (m_listVcCacheFile == null)
            {
                return false;
            }

            VcCacheFile vcCacheFileFind = FindFile(vcCacheFile);

            if (vcCacheFileFind != null)
            {
                // The cached entry keeps its own data and gains the incoming object's disk file
                // ids.
                vcCacheFileFind.AddDiskFileId(vcCacheFile.listDiskFileId);

                // The incoming object is disposed only when it is a different object that is not
                // itself held in the list, so a cached entry is never disposed here.
                if (object.ReferenceEquals(vcCacheFile, vcCacheFileFind) == false)
                {
                    if (m_listVcCacheFile.IndexOf(vcCacheFile) < 0)
                    {
                        if (vcCacheFile != null)
                        {
                            vcCacheFile.Dispose();
                        }
                    }
                }
                
                // Redirects the caller to the cached entry and refreshes its scan time, which
                // keeps it out of GetOldestFileIndices results for any bound earlier than now.
                vcCacheFile = vcCacheFileFind;
                vcCacheFile.LastVcScanTime = DateTime.Now;      // prevent from removal 

                *pbAdded = true;            //  'not' added, but already in cache

                return true;         // readded allready cached file
            }

            // A new entry takes the next position, keeping nFileIndex equal to its index, and is
            // marked new so RemoveUnreportedNewFiles can drop it later.
            vcCacheFile.nFileIndex = m_listVcCacheFile.Count;
            vcCacheFile.bIsNewFile = true;
            m_listVcCacheFile.Add(vcCacheFile);

            return true;
        }

        /// <summary>
        /// Removes entries flagged bIsNewFile whose reportStatus is Unknow or MaxFileReached, or
        /// Pending with no ArnDiffKfTimeStamp values; any exception is traced and reported as
        /// false.
        /// </summary>
        public bool RemoveUnreportedNewFiles()
        {
            try
            {
                if (m_listVcCacheFile == null)
                {
                    return false;
                }

                int i = 0;
                int k = 0;
                int[] indexes = null;

                // find unused and remove
                for (int multfor = 0; multfor < 2; ++multfor)     // count and make, don't remove and clear list
                {
                    // The first pass only counts matches and the second fills an array of exactly
                    // that size; both see the same list, since nothing changes it in between.
                    k = 0;
                    for (i = 0; i < m_listVcCacheFile.Count; ++i)
                    {
                        if (m_listVcCacheFile[i].reportStatus == ReportStatus.Unknow ||
                            (m_listVcCacheFile[i].reportStatus == ReportStatus.Pending &&
                             m_listVcCacheFile[i].ArnDiffKfTimeStamp.Length <= 0) ||
                            m_listVcCacheFile[i].reportStatus == ReportStatus.MaxFileReached)
                        {
                            // does not have signatures or new file isn't reported
                            if (m_listVcCacheFile[i].bIsNewFile)
                            {
                                if (multfor == 1)
                                {
                                    indexes[k] = i;

                                    Trace.Assert(m_listVcCacheFile[i].nFileIndex == i);
                                }
                                ++k;
                            }
                        }
                    }

                    if (multfor == 0)       // make indexes
                    {
                        if (k == 0)
                        {
                            // Nothing matched, so RemoveFiles is not called.
                            return true;        // nothing to delete
                        }

                        indexes = new int[k];
                    }
                }

                // Indices were collected in ascending order; RemoveFiles deletes them and updates
                // sessions and excludes.
                this.RemoveFiles(indexes);

                indexes = null;

                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("Exception (traceline {0})\t{1}\n{2}",
                    new System.Diagnostics.StackFrame(true).GetFileLineNumber(), e.Message, e.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Drops file indices from every compare session but keeps the file entries, passing false
        /// where RemoveFiles passes true. Unlike RemoveFiles, it sorts the caller's array in place.
        /// </summary>
        public bool RemoveFromCompareSessions(int[] arRemove)
        {
            if (arRemove == null || m_listVcCacheCompareSession == null)
            {
                return false;
            }

            Array.Sort<int>(arRemove);

            // for each contained compare session ...
            for (int i = 0; i < m_listVcCacheCompareSession.Count; ++i)
            {
                VcCacheCompare comp = m_listVcCacheCompareSession[i];

                // ... remove candidates
                for (int k = arRemove.Length - 1; k >= 0; --k)
                {
                    // Each session receives the indices from highest to lowest.
                    comp.RemoveFileIndex(arRemove[k], false);
                }
            }

            return true;
        }

        /// <summary>
        /// Merges another container's files and sessions into this one and returns false if this
        /// list is missing, the argument is null, it has no files, a session cannot be rebuilt or
        /// an exception occurs. A failure partway leaves already merged files and sessions in
        /// place; entries from the other container are taken as clones.
        /// </summary>
        public bool MergeContainer(VcCacheContainer vcCaches)
        {
            try
            {
                if (m_listVcCacheFile == null)
                {
                    return false;
                }
                if (vcCaches == null)
                {
                    return false;
                }

                // An empty source returns false without merging anything.
                if (vcCaches.m_listVcCacheFile.Count < 1)
                {
                    return false;
                }

                // ar[i] = this index of added vcCaches.m_listVcCacheFile[i]
                int[] ar = new int[vcCaches.m_listVcCacheFile.Count];

                // ar maps each index in the other container to the index of the same file here.
                // Example: if its file 0 equals our entry 7 and its file 1 is new and appended as
                // index 12, ar becomes {7, 12}.
                for (int i = 0; i < vcCaches.m_listVcCacheFile.Count; ++i)
                {
                    VcCacheFile vcCache = this.FindFile(vcCaches.m_listVcCacheFile[i]);

                    if (vcCache != null)
                    {
                        ar[i] = vcCache.nFileIndex;

                        // override if old signature is recognized as error but new isn't
                        if (vcCaches.m_listVcCacheFile[i].readKfsStatus >= vcCache.readKfsStatus && 
                            vcCaches.m_listVcCacheFile[i].ArnDiffKfTimeStamp.Length > 0)
                        {
                            // The other entry replaces ours when its readKfsStatus is at least
                            // ours and it has ArnDiffKfTimeStamp values; the clone keeps the old
                            // index, so sessions and excludes that point at it stay valid.
                            int k = m_listVcCacheFile.IndexOf(vcCache);
                            if (k >= 0)
                            {
                                VcCacheFile f = m_listVcCacheFile[k];

                                if (f != null)
                                {
                                    f.Dispose();
                                }
                                m_listVcCacheFile[k] = vcCaches.m_listVcCacheFile[i].Clone();
                                m_listVcCacheFile[k].nFileIndex = vcCache.nFileIndex;
                            }
                        }
                    }
                    else
                    {
                        // Unmatched files are cloned and appended, keeping nFileIndex equal to the
                        // position.
                        vcCache = vcCaches.m_listVcCacheFile[i].Clone();

                        int newIndex = this.m_listVcCacheFile.Count;

                        vcCache.nFileIndex = newIndex;
                        ar[i] = newIndex;
                        this.m_listVcCacheFile.Add(vcCache);
                    }
                }

                for (int j = 0; j < vcCaches.m_listVcCacheCompareSession.Count; ++j)
                {
                    VcCacheCompare vcCacheCompSess = vcCaches.m_listVcCacheCompareSession[j];

                    if (vcCacheCompSess != null)
                    {
                        // Each session is rebuilt as a new object with its index arrays translated
                        // through ar, e.g. search indices {1, 0} become {12, 7} with the map
                        // above.
                        VcCacheCompare vcCacheCompSessCln = new VcCacheCompare();

                        vcCacheCompSessCln.DurationRation = vcCacheCompSess.DurationRation;
                        vcCacheCompSessCln.ArnFileSrcCacheIndex = new int[vcCacheCompSess.ArnFileSrcCacheIndex.Length];
                        vcCacheCompSessCln.ArnFileSearchCacheIndex = new int[vcCacheCompSess.ArnFileSearchCacheIndex.Length];

                        for (int v = 0; v < vcCacheCompSessCln.ArnFileSearchCacheIndex.Length; ++v)
                        {
                            vcCacheCompSessCln.ArnFileSearchCacheIndex[v] = ar[vcCacheCompSess.ArnFileSearchCacheIndex[v]];
                        }

                        for (int v = 0; v < vcCacheCompSessCln.ArnFileSrcCacheIndex.Length; ++v)
                        {
                            vcCacheCompSessCln.ArnFileSrcCacheIndex[v] = ar[vcCacheCompSess.ArnFileSrcCacheIndex[v]];
                        }

                        // If preparation fails, the clone is disposed and the whole merge stops
                        // with false.
                        if (vcCacheCompSessCln.PrepareDuplicateFound(vcCacheCompSessCln.ArnFileSrcCacheIndex.Length > 0) == false)
                        {
                            // delete added dupl
                            vcCacheCompSessCln.Dispose();

                            return false;
                        }

                        bool bAdd = false;

                        int[] arrefFileIndexes = (vcCacheCompSess.ArnFileSrcCacheIndex.Length > 0) ? vcCacheCompSess.ArnFileSrcCacheIndex :
                            vcCacheCompSess.ArnFileSearchCacheIndex;   // is src or is dbl compare

                        // adding '2. Compare Operand'
                        for (int m = 0; m < vcCacheCompSess.ArArnDuplicateFound.Length; ++m)
                        {
                            // this global index from master operand
                            int iCompareOperand1 = ar[arrefFileIndexes[m]];

                            // Each duplicate entry holds a position in the search list, which is
                            // turned into a file index of the other container and then through ar
                            // into one of ours before the pair is inserted.
                            for (int n = 0; n < vcCacheCompSess.ArArnDuplicateFound[m].Length; ++n)
                            {
                                // this global index from candidate operand
                                int iCompareOperand2 = ar[vcCacheCompSess.ArnFileSearchCacheIndex[vcCacheCompSess.ArArnDuplicateFound[m][n]]];

                                if (vcCacheCompSessCln.InsertDuplicateFound(iCompareOperand1, iCompareOperand2) == false)
                                {
                                    return false;
                                }

                                bAdd = true;
                            }
                        }

                        // Sessions that produced no pair are disposed instead of being added.
                        if (bAdd == true)
                        {
                            this.m_listVcCacheCompareSession.Add(vcCacheCompSessCln);

                        }
                        else
                        {
                            // delete added dupl
                            vcCacheCompSessCln.Dispose();
                        }
                    }
                }

                ar = null;
            }
            catch (Exception e)
            {
                Trace.TraceError("Exception (traceline {0})\t{1}\n{2}",
                    new System.Diagnostics.StackFrame(true).GetFileLineNumber(), e.Message, e.StackTrace);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Calls ResetNoneCacheStatus on every entry; an exception is traced and stops the loop at
        /// the failing entry, leaving later entries unchanged.
        /// </summary>
        public void ResetFileStatuses()
        {
            try
            {
                if (m_listVcCacheFile == null)
                {
                    return;
                }

                for (int i = 0; i < m_listVcCacheFile.Count; ++i)
                {
                    m_listVcCacheFile[i].ResetNoneCacheStatus();
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Exception (traceline {0})\t{1}\n{2}",
                    new System.Diagnostics.StackFrame(true).GetFileLineNumber(), e.Message, e.StackTrace);
            }
        }

        #region Property Methods

        /// <summary>
        /// Writable so CacheStorage.Load can stamp the upgraded version.
        /// </summary>
        public uint VcCacheVersion
        {
            get { return m_nVcCacheVersion; }
            set { m_nVcCacheVersion = value; }
        }

        /// <summary>
        /// Read-only; set by the constructor and restored with the other fields when a cache is
        /// deserialized.
        /// </summary>
        public DateTime CreationTime
        {
            get { return m_CreationTime; }
        }

        /// <summary>
        /// The setter replaces the list without disposing the old one or renumbering entries.
        /// </summary>
        public List<VcCacheFile> ListVcCacheFile
        {
            get { return m_listVcCacheFile; }
            set { m_listVcCacheFile = value; }
        }

        public List<VcCacheCompare> ListVcCacheCompareSession
        {
            get { return m_listVcCacheCompareSession; }
            set { m_listVcCacheCompareSession = value; }
        }
        /// <summary>
        /// CacheStorage.Load replaces a null value here with an empty set.
        /// </summary>
        public VcCacheExclude CacheExclude
        {
            get { return m_VcCacheExclude; }
            set { m_VcCacheExclude = value; }
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }

}
