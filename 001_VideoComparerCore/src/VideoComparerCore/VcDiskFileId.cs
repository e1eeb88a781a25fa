/*
 * Identifies a file on disk by the pair of a volume serial number and a per-volume file index, and
 * is marked serializable.
 */
using System;

namespace VideoComparerCore {
    [Serializable]
    class VcDiskFileId {
        public ulong nVolumeSerialNumber;
        public ulong nDiskFileIndex;
        public VcDiskFileId(VcDiskFileId other) {
            nVolumeSerialNumber = other.nVolumeSerialNumber;
            nDiskFileIndex = other.nDiskFileIndex;
        }
        public VcDiskFileId(ulong volumeSerialNumber, ulong diskFileIndex) {
            nVolumeSerialNumber = volumeSerialNumber;
            nDiskFileIndex = diskFileIndex;
        }
        public VcDiskFileId() {
            nVolumeSerialNumber = 0UL;
            nDiskFileIndex = 0UL;
        }
        /// <summary>
        /// Two ids are equal only when the other object is a VcDiskFileId and both numbers match;
        /// null or any other type compares unequal.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public override bool Equals(object obj) {
            VcDiskFileId other = obj as VcDiskFileId;
            int result;
            if (other != null && this.nVolumeSerialNumber == other.nVolumeSerialNumber && this.nDiskFileIndex == other.nDiskFileIndex) {
                result = 1;
            } else {
                result = 0;
            }
            return result != 0;
        }
        /// <summary>
        /// XOR of the two hashes, so equal ids hash alike; swapped pairs such as (1, 2) and (2, 1)
        /// also get the same hash.
        /// </summary>
        public override int GetHashCode() {
            return nVolumeSerialNumber.GetHashCode() ^ nDiskFileIndex.GetHashCode();
        }
    }
}
