/*
 * Holds an array of VcBitmapInfo images together with an array of millisecond sync ranges and a
 * first-sync index, and owns the images. Dispose(true) runs Clean, which disposes every image and
 * drops both arrays.
 */
using System;
using System.Drawing.Imaging;

namespace VideoComparerCore
{
    public class VcSequenceDispBimap : IDisposable
    {
        public VcSequenceDispBimap() {
            arVcBitmapInfo = null;
            arSyncRangeMs = null;
            nImageFirstSynchIndex = 0;
        }

        /// <summary>
        /// Disposes every non-null image before dropping the arrays; a second call finds both
        /// arrays null and does nothing.
        /// </summary>
        private void Clean()
        {
            if (arSyncRangeMs != null)
            {
                arSyncRangeMs = null;
            }
            arSyncRangeMs = null;

            if (arVcBitmapInfo != null)
            {

                // Null slots are skipped, so a partly filled array can be disposed.
                for (int iTable = 0; iTable < arVcBitmapInfo.Length; ++iTable)
                {
                    if (arVcBitmapInfo[iTable] != null)
                    {

                        IDisposable ickid = (IDisposable)arVcBitmapInfo[iTable];

                        if (ickid != null)
                        {
                            ickid.Dispose();
                        }
                    }
                }
                arVcBitmapInfo = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Clean();
            }
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        public VcBitmapInfo[] arVcBitmapInfo = null;

        public int[] arSyncRangeMs;
        public int nImageFirstSynchIndex;
    }
}
