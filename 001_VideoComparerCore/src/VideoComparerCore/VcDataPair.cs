/*
 * Holds the two VcDataBase sides of one compared pair, both created in the constructor. Dispose
 * disposes each non-null side and then drops the array.
 */
using System;

namespace VideoComparerCore
{
    public class VcDataPair : IDisposable
    {
        public VcDataBase [] arVcDataBase;

        public VcDataPair()
        {
            // Exactly two slots; CompareGroupSet.SetGroup writes to both indices, 0 and 1.
            arVcDataBase = new VcDataBase[2];
            for (int nIndex = 0; nIndex < arVcDataBase.Length; nIndex++)
                arVcDataBase[nIndex] = new VcDataBase();
        }

        private void _Dispose()
        {
            if (arVcDataBase != null)
            {
                for (int nIndex = 0; nIndex < arVcDataBase.Length; nIndex++)
                {
                    if (arVcDataBase[nIndex] != null)
                    {
                        IDisposable disp;
                        disp = arVcDataBase[nIndex];
                        if (disp != null) disp.Dispose();
                    } 
                }
                arVcDataBase = null;
            }
        }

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
