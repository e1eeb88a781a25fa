/*
 * Stores, in serializable form, which files take part in a comparison and which pairs were found
 * duplicate, keyed by global file index. Two index lists name the source files and the search
 * files. The table holds one row per source file (or per search file when there is no source
 * list), and each row lists positions in the search list. PrepareDuplicateFound must run after the
 * lists are filled and before InsertDuplicateFound. RemoveFileIndex and RemapFileIndex keep the
 * lists and rows consistent when the global file list shrinks or is reordered.
 */
using System;
using System.Diagnostics;


namespace VideoComparerCore
{
    [Serializable]
    internal class VcCacheCompare : IDisposable
    {
        /// <summary>
        /// Must be above zero before PrepareDuplicateFound, which asserts it.
        /// </summary>
        protected double m_dDurationRation;

        protected int[] m_arnFileSrcCacheIndex;
        protected int[] m_arnFileSearchCacheIndex;
        /// <summary>
        /// Row i belongs to the file at position i of the row list; its values are positions in
        /// m_arnFileSearchCacheIndex, not global indices.
        /// </summary>
        protected int[][] m_ararnDuplicateFound;
        protected UInt32 m_nVcCacheVersion;
        protected DateTime m_CreationTime;

        /// <summary>
        /// Not serialized, so a deserialized cache starts with false.
        /// </summary>
        [NonSerialized]
        protected bool m_bCanMerge;

        public VcCacheCompare()
        {
            m_arnFileSrcCacheIndex = new int[0];
            m_arnFileSearchCacheIndex = new int[0];
            m_ararnDuplicateFound = new int[0][]{};
            m_bCanMerge = false;

            m_dDurationRation = 0.0;

            // Version and creation time are stamped when a cache is created and are saved with it.
            m_nVcCacheVersion = 5;
            DateTime dTime = DateTime.Now;
            m_CreationTime = dTime;
        }

        private void _Dispose()
        {
            if (m_arnFileSrcCacheIndex != null)
                m_arnFileSrcCacheIndex = null;
            
            m_arnFileSrcCacheIndex = null;

            if (m_arnFileSearchCacheIndex != null)
                m_arnFileSearchCacheIndex = null;
            
            m_arnFileSearchCacheIndex = null;

            if (m_ararnDuplicateFound != null)
            {
                for (int nIndex = 0; nIndex < m_ararnDuplicateFound.Length; nIndex++)
                {
                    if (m_ararnDuplicateFound[nIndex] != null) 
                        m_ararnDuplicateFound[nIndex] = null;
                        
                }
                m_ararnDuplicateFound = null;
            }
        }


        /// <summary>
        /// Returns false without change when the table already has rows, and false when the chosen
        /// list is empty. With bLoadAsComparison the rows follow the source list; otherwise they
        /// follow the search list.
        /// </summary>
        public bool PrepareDuplicateFound(bool bLoadAsComparison)
        {
            Trace.Assert(m_dDurationRation > 0.0);

            if (m_ararnDuplicateFound.Length > 0)
            {
                Trace.Assert(false);
                return false;
            }

            // Sorting puts equal indices side by side, which the two loops below rely on.
            Array.Sort(m_arnFileSrcCacheIndex);
            Array.Sort(m_arnFileSearchCacheIndex);

            // remove duplicates that may have appeared after loading
            for (int nPos = m_arnFileSrcCacheIndex.Length - 1; nPos >= 1; nPos--)
            {
                // Walking from the end keeps the positions not yet visited in place as entries are
                // removed: {2,5,5} loses its last 5 and becomes {2,5}.
                if (m_arnFileSrcCacheIndex[nPos] == m_arnFileSrcCacheIndex[nPos - 1])
                    RemoveIndexAt(ref m_arnFileSrcCacheIndex, nPos);
            }
            for (int nPos = m_arnFileSearchCacheIndex.Length - 1; nPos >= 1; nPos--)
            {
                if (m_arnFileSearchCacheIndex[nPos] == m_arnFileSearchCacheIndex[nPos - 1])
                    RemoveIndexAt(ref m_arnFileSearchCacheIndex, nPos);
            }

            int nCount = 0;
            if (bLoadAsComparison)
                nCount = m_arnFileSrcCacheIndex.Length;
            else
                nCount = m_arnFileSearchCacheIndex.Length;


            if ((nCount > 0) && (m_arnFileSearchCacheIndex.Length >= 0))
            {

                // Every row starts empty so that InsertDuplicateFound can grow it.
                m_ararnDuplicateFound = new int[nCount][];
                for (int n = 0; n < m_ararnDuplicateFound.Length; n++)
                    m_ararnDuplicateFound[n] = new int[0] { };

                return true;
            }
            else
                return false;
        }


        /// <summary>
        /// Adds a found duplicate to the table that PrepareDuplicateFound built: the row of global
        /// file nIndex1 (in the source list, or in the search list without one) gets the position
        /// of global file nIndex2 in the search list, once. False when a file is not listed.
        /// </summary>
        public bool InsertDuplicateFound(int nIndex1, int nIndex2)
        {
            int nRow = Array.IndexOf((m_arnFileSrcCacheIndex.Length > 0) ? m_arnFileSrcCacheIndex : m_arnFileSearchCacheIndex, nIndex1);
            int nCol = Array.IndexOf(m_arnFileSearchCacheIndex, nIndex2);
            // With no prepared table the row check fails, so nothing is added.
            if (nRow < 0 || nRow >= m_ararnDuplicateFound.Length || nCol < 0)
                return false;

            // A pair already recorded is skipped; each new column grows the row by one element.
            if (Array.IndexOf(m_ararnDuplicateFound[nRow], nCol) < 0)
            {
                Array.Resize(ref m_ararnDuplicateFound[nRow], m_ararnDuplicateFound[nRow].Length + 1);
                m_ararnDuplicateFound[nRow][m_ararnDuplicateFound[nRow].Length - 1] = nCol;
            }
            return true;
        }

        /// <summary>
        /// Removes global file nIndex from both lists and from the table, and always returns true.
        /// nSourceArrayIndex is its position in the search list, and nSearchArrayIndex is its row
        /// position (in the source list, or in the search list when there is no source list). With
        /// bRemap, every stored global index above nIndex drops by one, matching a global list with
        /// that file taken out.
        /// </summary>
        public bool RemoveFileIndex(int nIndex, bool bRemap)
        {
            int nSourceArrayIndex = Array.IndexOf(m_arnFileSearchCacheIndex, nIndex);
            int nSearchArrayIndex;

            if (m_arnFileSrcCacheIndex.Length <= 0)
                nSearchArrayIndex = nSourceArrayIndex;
            else
                nSearchArrayIndex = Array.IndexOf(m_arnFileSrcCacheIndex, nIndex);

            if (nSearchArrayIndex >= 0)
            {
                int[][] ararnDup = m_ararnDuplicateFound;
                int nCount = ararnDup.Length;
                int nNewCount;

                if (nCount > 0)
                {
                    // The row is dropped and later rows shift down, so each row still matches its
                    // file's new position in the row list.
                    if (nSearchArrayIndex < nCount)
                        ararnDup[nSearchArrayIndex] = null;

                    ararnDup = m_ararnDuplicateFound;

                    nNewCount = ararnDup.Length - nSearchArrayIndex - 1;
                    if (nNewCount > 0)
                        Array.Copy(ararnDup, nSearchArrayIndex + 1, ararnDup, nSearchArrayIndex, nNewCount);

                    Array.Resize(ref m_ararnDuplicateFound, m_ararnDuplicateFound.Length - 1);
                }

                if (m_arnFileSrcCacheIndex.Length > 0)
                    RemoveIndexAt(ref m_arnFileSrcCacheIndex, nSearchArrayIndex);
            }


            if (nSourceArrayIndex >= 0)
            {
                int nDupLineIndex = 0;
                int nColIndex;

                // Columns hold search positions, and those after the removed one all shift down by
                // one. With the search file at position 1 removed, row {0,1,2} loses 1 and then
                // becomes {0,1}.
                while (nDupLineIndex < m_ararnDuplicateFound.Length)
                {
                    nColIndex = Array.IndexOf(m_ararnDuplicateFound[nDupLineIndex], nSourceArrayIndex);

                    if(nColIndex >= 0)
                        RemoveIndexAt(ref m_ararnDuplicateFound[nDupLineIndex], nColIndex);

                    int[] arSearchIndex =  m_ararnDuplicateFound[nDupLineIndex];
                    int nColCount = 0;
                    int nColValue;
                    while (nColCount < arSearchIndex.Length)
                    {
                        nColValue = arSearchIndex[nColCount];
                        if (nColValue > nSourceArrayIndex)
                            arSearchIndex[nColCount] = nColValue - 1;
                        nColCount++;
                    }

                    nDupLineIndex++;
                }


                RemoveIndexAt(ref m_arnFileSearchCacheIndex, nSourceArrayIndex);
            }

            if (bRemap)
            {
                int nPass = 0;
                int nGlobalIndex;
                
                while (nPass < m_arnFileSrcCacheIndex.Length)
                {
                    nGlobalIndex = m_arnFileSrcCacheIndex[nPass];
                    if (nGlobalIndex > nIndex)
                            m_arnFileSrcCacheIndex[nPass] = nGlobalIndex-1;
                    nPass++;
                }

                nPass = 0;
                while (nPass < m_arnFileSearchCacheIndex.Length)
                {
                    nGlobalIndex = m_arnFileSearchCacheIndex[nPass];
                    if (nGlobalIndex > nIndex)
                        m_arnFileSearchCacheIndex[nPass] = nGlobalIndex - 1;
                    nPass++;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Replaces each stored global index with its position in ararnIndexMap, which lists the
        /// old indices in their new order: with map {4,1,7}, a stored 7 becomes 2. An index missing
        /// from the map is traced and ends the call with false, after earlier entries have already
        /// been rewritten. Table rows keep their values, since they hold list positions.
        /// </summary>
        public bool RemapFileIndex(int[] ararnIndexMap)
        {
            int i;
            int[] arnCurIndex;
            int nIndexType=0;

            while(nIndexType < 2)
            {
                if (nIndexType == 0) arnCurIndex = m_arnFileSrcCacheIndex;
                else arnCurIndex = m_arnFileSearchCacheIndex;
            
                if (arnCurIndex.Length > 0)
                {
                    i = 0;
                    while (i < arnCurIndex.Length)
                    {
                        int nNewIndex = Array.IndexOf(ararnIndexMap, arnCurIndex[i]);

                        if (nNewIndex < 0)
                        {
                            object[] arParam = { arnCurIndex[i] };
                            Trace.TraceInformation("\tRemapFileIndex error : invalid index\t{0}", arParam);
                            return false;
                        }
                        arnCurIndex[i] = nNewIndex;

                       i++;
                    }
                }

                nIndexType++;
            }
            return true;
        }

        /// <summary>
        /// The setter stores the array as given; PrepareDuplicateFound later sorts it and removes
        /// repeats.
        /// </summary>
        public int[] ArnFileSrcCacheIndex
        { 
            get{ return m_arnFileSrcCacheIndex;}
            set { m_arnFileSrcCacheIndex = value; }
        }

        public int[] ArnFileSearchCacheIndex
        {
            get { return m_arnFileSearchCacheIndex; }
            set { m_arnFileSearchCacheIndex = value; }
        }

        public int[][] ArArnDuplicateFound
        {
            get { return m_ararnDuplicateFound; }
            set { m_ararnDuplicateFound = value; }
        }

        public bool CanMerge
        {
            get { return m_bCanMerge; }
            set { m_bCanMerge = value; }
        }


        public double DurationRation 
        {
            get { return m_dDurationRation; }
            set { m_dDurationRation = value; }
        }

        public UInt32 VcCacheVersion
        { 
            get {return m_nVcCacheVersion; }
            set { m_nVcCacheVersion = value; }
        }

        /// <summary>
        /// Read-only; set only by the constructor or by deserialization.
        /// </summary>
        public DateTime CreationTime
        {
            get { return m_CreationTime; }
        }

        /// <summary>
        /// Finds global file nIndex and writes its position through the pointer, or -1 when it is
        /// absent. Unless bFromSearchArray is set, a non-empty source list is searched first, and a
        /// hit there sets *pbFromCommon. Otherwise, or on a miss, the search list is used; false
        /// means neither list holds it.
        /// </summary>
        unsafe protected bool FindFileIndex(int nIndex, bool bFromSearchArray, int* pnSearchArrayIndex, bool* pbFromCommon)
        {
            *pnSearchArrayIndex = -1;
            *pbFromCommon = false;

            //search in m_arnFileSrcCacheIndex first
            if (!bFromSearchArray)
            {
                int[] arnFileSrcCacheIndex = m_arnFileSrcCacheIndex;

                if(arnFileSrcCacheIndex.Length > 0) // search
                {
                    int nSearchIndex = Array.IndexOf(arnFileSrcCacheIndex, nIndex);
                    *pnSearchArrayIndex = nSearchIndex;

                    if (nSearchIndex >= 0)
                    {
                        *pbFromCommon = true;
                        return true;
                    }
                }
                
            }

            if(*pnSearchArrayIndex < 0)
            {
                int nSearchIndex = Array.IndexOf(m_arnFileSearchCacheIndex, nIndex);
                *pnSearchArrayIndex = nSearchIndex;
                if (nSearchIndex < 0)
                    return false;

            }

            return true;
        }


        /// <summary>
        /// Shifts the tail left by one and shrinks the array; ref is needed because Array.Resize
        /// produces a new array. {4,6,8} at position 0 becomes {6,8}. A position out of range
        /// returns false and leaves the array unchanged.
        /// </summary>
        protected bool RemoveIndexAt(ref int[] arnTarget, int nIndex)
        {
            if(arnTarget != null)
            {
                int nLength = arnTarget.Length;

                if(nIndex >= 0 && nIndex < nLength)
                {
                    int nLeft = nLength-nIndex-1;


                    if (nLeft > 0)
                        Array.Copy(arnTarget, nIndex + 1, arnTarget, nIndex, nLeft);

                    Array.Resize(ref arnTarget, arnTarget.Length - 1);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only drops array references; no other resources are released here.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
		{
			if (bDisposing)
			{
                _Dispose();
			}

		}

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
