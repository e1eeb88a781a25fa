/*
 * Pairs a Bitmap with a time in milliseconds and owns the bitmap: Dispose(true) disposes it and
 * nulls the field, so a second Dispose finds nothing to release.
 */
using System;

using System.Drawing;


namespace VideoComparerCore
{
    public class VcBitmapInfo : IDisposable
    {
        public VcBitmapInfo() {
            pBitmap = null;

            nTimeMs = 0;
        }

        private void Clean()
        {
            Bitmap ohBitmap = pBitmap;
            if (ohBitmap != null)
            {
                ohBitmap.Dispose();
            }

            pBitmap = null;
        }

        /// <summary>
        /// With disposing false nothing is touched and the bitmap stays referenced.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Bitmap ohBitmap = pBitmap;
                if (ohBitmap != null)
                {
                    ohBitmap.Dispose();
                }

                pBitmap = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        public Bitmap pBitmap;
        public int nTimeMs;
    }
}
