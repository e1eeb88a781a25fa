/*
 * Serializable data holders pair a key-frame index entry, which holds times and positions, with a
 * descriptor element that adds image size, a point array and a byte descriptor array. Clone on
 * each returns an independent deep copy, and Dispose on the descriptor only drops its references.
 */
using System;
using System.Runtime.InteropServices;

namespace VideoComparerCore
{
    [Serializable]
    class VcKfPosRefIndexEntrySer
    {
        public Int32 nTimeMs;
        public Int64 nAccurateTimeStamp;
        public Int64 nKfTimeStamp;
        public Int64 nAccuratePos;
        public Int64 nKfPos;

        /// <summary>
        /// Every field starts at zero, so a new entry has no time or position.
        /// </summary>
        public VcKfPosRefIndexEntrySer()
        {
            nTimeMs = 0;
            nAccurateTimeStamp = 0;
            nKfTimeStamp = 0;

            nAccuratePos = 0;
            nKfPos = 0;
        }

        public VcKfPosRefIndexEntrySer Clone()
        {
            // All fields are value types, so copying them one by one gives a fully independent
            // entry.
            VcKfPosRefIndexEntrySer candinate = new VcKfPosRefIndexEntrySer();

            candinate.nTimeMs = nTimeMs;
            candinate.nAccurateTimeStamp = nAccurateTimeStamp;
            candinate.nKfTimeStamp = nKfTimeStamp;

            candinate.nAccuratePos = nAccuratePos;
            candinate.nKfPos = nKfPos;

            return candinate;
        }
    };

    [Serializable]
    class VcDescriptorElementSer : IDisposable
    {
        public VcKfPosRefIndexEntrySer pKfIndexEntry;

        public UInt16 szImgWidth;
        public UInt16 szImgHeight;

        public UInt16[] arPointsConca;
        public byte[] arsurfDescriptorsU8;

        /// <summary>
        /// A fresh entry and empty arrays, not null, let Clone run on a new element without null
        /// checks.
        /// </summary>
        public VcDescriptorElementSer()
        {
            pKfIndexEntry = new VcKfPosRefIndexEntrySer();

            szImgWidth = 0;
            szImgHeight = 0;

            arPointsConca = new UInt16[0];
            arsurfDescriptorsU8 = new byte[0];
        }

        /// <summary>
        /// This only releases references so they can be collected. The entry is disposed only if
        /// its runtime type implements IDisposable.
        /// </summary>
        private void ClearAttr()
        {
            {
                if (pKfIndexEntry is IDisposable)
                {
                    ((IDisposable)pKfIndexEntry).Dispose();
                }

                pKfIndexEntry = null;
            }

            if (arPointsConca != null)
            {
                arPointsConca = null;

            }
            arPointsConca = null;

            if (arsurfDescriptorsU8 != null)
            {
                arsurfDescriptorsU8 = null;

            }
            arsurfDescriptorsU8 = null;
        }

        public VcDescriptorElementSer Clone()
        {
            VcDescriptorElementSer candinate = new VcDescriptorElementSer();

            // The entry and both arrays are copied, so changes to the copy never reach this
            // element. After Dispose these fields are null and Clone throws
            // NullReferenceException.
            candinate.pKfIndexEntry = pKfIndexEntry.Clone();
            
            candinate.szImgWidth = szImgWidth;
            candinate.szImgHeight = szImgHeight;

            candinate.arPointsConca = (UInt16[])arPointsConca.Clone();
            candinate.arsurfDescriptorsU8 = (byte[])arsurfDescriptorsU8.Clone();

            return candinate;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing false nothing is cleared.
            if (disposing)
            {
                ClearAttr();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    };
};
