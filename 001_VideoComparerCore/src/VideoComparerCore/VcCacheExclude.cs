/*
 * Keeps a serializable set of excluded file pairs, by global index, each stored as a Point with
 * the smaller index in X. That ordering lets a lookup work whichever way round the pair is given.
 * RemoveDuplicateExclude drops the pairs that touch a removed file and can shift the rest to match
 * a shrunk global list. After Dispose the array is null, and each of the three methods returns
 * false.
 */
using System;
using System.Drawing;
using System.Diagnostics;

namespace VideoComparerCore
{
    [Serializable]
    internal class VcCacheExclude : IDisposable
    {
        protected Point[] m_arPtDuplicateExclude;

        public VcCacheExclude()
        {
            m_arPtDuplicateExclude = new Point[0];
        }

        private void _Dispose()
        {
            if (m_arPtDuplicateExclude != null)
                m_arPtDuplicateExclude = null;
            m_arPtDuplicateExclude = null;
        }

        public Point[] ArPtDuplicateExclude
        {
            get { return m_arPtDuplicateExclude; }
        }

        public bool AddDuplicateExclude(int nIndex1, int nIndex2)
        {
            if (m_arPtDuplicateExclude == null)
                return false;

            // Ordering the pair makes (7,3) and (3,7) the same entry.
            if (nIndex1 > nIndex2)
            {
                int nIndexSav = nIndex1;
                nIndex1 = nIndex2;
                nIndex2 = nIndexSav;
            }
            Point ptToAdd = new Point(nIndex1, nIndex2);
            // Array.IndexOf compares Points by X and Y, so an existing pair is traced and refused
            // with false.
            if (Array.IndexOf(m_arPtDuplicateExclude, ptToAdd) >= 0)
            {
                Trace.TraceInformation("\tAddDuplicateExclude error : index already added");
                return false;
            }

            int nInsertIndex = m_arPtDuplicateExclude.Length;
            Array.Resize<Point>(ref m_arPtDuplicateExclude, nInsertIndex+1);

            m_arPtDuplicateExclude[nInsertIndex] = ptToAdd;

            return true;

        }

        public bool RemoveDuplicateExclude(int nIndex, bool bRemap)
        {
            if (m_arPtDuplicateExclude == null)
                return false;

            int n = -1;
            // Walking backward means each removal shifts only entries already checked, so none are
            // skipped.
            for (int i = m_arPtDuplicateExclude.Length-1; i >= 0; i--)
            {
                if (m_arPtDuplicateExclude[i].X == nIndex || m_arPtDuplicateExclude[i].Y == nIndex)
                {
                    int nLeft = m_arPtDuplicateExclude.Length - i - 1;

                    if (nLeft > 0)
                        Array.Copy(m_arPtDuplicateExclude, i + 1, m_arPtDuplicateExclude, i, nLeft);

                    Array.Resize<Point>(ref m_arPtDuplicateExclude, m_arPtDuplicateExclude.Length - 1);
                }

            }


            // Each index above nIndex drops by one: with 4 removed, (3,9) becomes (3,8).
            if (bRemap)
            {
                for (n = 0; n < m_arPtDuplicateExclude.Length; n++)
                {
                    if (m_arPtDuplicateExclude[n].X > nIndex)
                    {
                        int nOld = m_arPtDuplicateExclude[n].X-1;
                        m_arPtDuplicateExclude[n].X = nOld;
                    }
                    if (m_arPtDuplicateExclude[n].Y > nIndex)
                    {
                        int nOld = m_arPtDuplicateExclude[n].Y - 1;
                        m_arPtDuplicateExclude[n].Y = nOld;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false only when the array is null. The answer goes through pbIsExcluded, which
        /// stays false unless the ordered pair is stored.
        /// </summary>
        unsafe public bool IsDuplicateExcluded(int nIndex1, int nIndex2, bool* pbIsExcluded)
        {
            *pbIsExcluded = false;

            if (m_arPtDuplicateExclude == null)
                return false;

            if (nIndex1 > nIndex2)
            {
                int nSaveIndex = nIndex1;
                nIndex1 = nIndex2;
                nIndex2 = nSaveIndex;
            }
            Point ptSearch = new Point(nIndex1, nIndex2);
            if (Array.IndexOf(m_arPtDuplicateExclude, ptSearch) >= 0)
                *pbIsExcluded = true;

            return true;
        }

        protected virtual void Dispose(bool bDisposing)
		{
			if (bDisposing)
			{
				if (m_arPtDuplicateExclude != null) 
					m_arPtDuplicateExclude = null;
                m_arPtDuplicateExclude = null;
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
