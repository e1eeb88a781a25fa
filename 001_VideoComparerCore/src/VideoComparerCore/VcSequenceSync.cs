/*
 * Holds two display bitmaps and an image delay index. Release disposes and clears both slots but
 * keeps the array for reuse. Dispose also drops the array and sets the public bDestroy flag.
 */
using System;

namespace VideoComparerCore
{
    public class VcSequenceSync: IDisposable
    {
        public VcSequenceDispBimap[] arVcSequenceDispBimap;
        public int nImageDelayIndex; 
        public bool bDestroy;

        public VcSequenceSync()
        {
            arVcSequenceDispBimap = new VcSequenceDispBimap[2];
            nImageDelayIndex = 0;
            bDestroy = false;
        }

        private void _Dispose()
        {
            Release();
            if (arVcSequenceDispBimap != null)
                arVcSequenceDispBimap = null;
            
            bDestroy = true;
        }


        /// <summary>
        /// Each slot is disposed when its object implements IDisposable and is set to null either
        /// way, so a second call finds only nulls.
        /// </summary>
        public void Release()
        {
            VcSequenceDispBimap[] arBimap = arVcSequenceDispBimap;

            if (arBimap != null)
            {
                for (int n = 0; n < arBimap.Length; n++)
                {
                    if (arBimap[n] != null)
                    {
                        IDisposable disp = arBimap[n] as IDisposable;
                        if (disp != null)
                            disp.Dispose();
                    }
                    arVcSequenceDispBimap[n] = null;
                }
            }
        }

        /// <summary>
        /// Release must run before the array reference is dropped, or the bitmaps could no longer
        /// be reached to dispose them.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                Release();
                if (arVcSequenceDispBimap != null) 
                    arVcSequenceDispBimap = null;

                bDestroy = true;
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
