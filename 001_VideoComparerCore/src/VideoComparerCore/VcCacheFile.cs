/*
 * Serializable cache record for one video file: identity data (name, length, last write time,
 * image size, codec, time base), key-frame timing and position difference arrays, a header CRC
 * with its version, and a list of disk file ids. Fields marked NonSerialized are per-run flags
 * that serialization skips; ResetNoneCacheStatus clears the four bool ones. After a record is read
 * back, InitFromRead replaces any null array or list with an empty one and re-derives the report
 * status for records below version 1052676; Clone and IsEqualDisk dereference those members
 * without checks, so InitFromRead belongs before them. Three matchers of different strength exist:
 * IsEqual compares stream identity, IsEqualDisk also requires a shared disk file id, and
 * IsPossibleInfoBinCopy relies on length plus header CRC regardless of name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace VideoComparerCore
{
    [Serializable]
    class VcCacheFile : IDisposable
    {
        /// <summary>File name</summary>
        protected String m_strName;
        /// <summary>File Length</summary>
        protected long m_nLength;
        /// <summary>Last write time</summary>
        protected DateTime m_LastWriteTime;
        /// <summary>Image size of stream of files</summary>
        protected Size m_sizeImage;
        /// <summary>FourCC of the codec of files</summary>
        protected UInt32 m_nCodecFOURCC;
        /// <summary>Difference of time stamps</summary>
        protected Int32[] m_arnDiffKfTimeStamp;
        /// <summary>Difference of time stamps of more accurate entries on files with bad time stamps</summary>
        protected Int32[] m_arnDiffAccurateTimeStamp;
        /// <summary>time_base.num value of files</summary>
        protected Int32 m_nTimeBaseNum;
        /// <summary>time_base.den value of files</summary>
        protected Int32 m_nTimeBaseDen;
        /// <summary>True - use more accurate time stamps from determination of difference occuracy between frames instead base time stamps</summary>
        protected Boolean m_bKfUseAccurateTimeStamp;
        /// <summary>Version of increasing size of data in this class</summary>
        protected UInt32 m_nVcCacheFileVersion;
        /// <summary>Error determine Disk file Id or other error</summary>
        protected ReportStatus m_ReportStatus;
        /// <summary>Errors count for reports as error file</summary>
        protected int m_nReportStatusErrorCount;

        [NonSerialized]
        public int nFileIndex;
        [NonSerialized]
        public Boolean bIsNewFile;
        /// <summary>New time stamps has been readed</summary>
        [NonSerialized]
        public Boolean bKfsUpdated;
        /// <summary>Last time of VC scan</summary>
        protected DateTime m_LastVcScanTime;
        /// <summary> Types of read kfs structures </summary>
        protected ReadKfsStatus m_ReadKfsStatus;
        /// <summary>List of DISK FILE ID structures with use unique</summary>
        protected List<VcDiskFileId> m_listDiskFileId;
        /// <summary>True - Read KeyFrames from DS end of file</summary>
        protected Boolean m_bKfMustUsePos;
        /// <summary>Dufference of seek positions</summary>
        protected Int32[] m_arnDiffKfPos;
        /// <summary>Dufference of accurate seek positions</summary>
        protected Int32[] m_arnDiffAccuratePos;
        /// <summary>Average frame rate in Hz of file(s)</summary>
        protected Double m_dFrameRate;
        /// <summary>Duration in ms where smallest value</summary>
        protected Int64 m_nDurationMs;
        /// <summary>Start of time in ms where largest value</summary>
        protected Int64 m_nStartTimeMs;
        /// <summary>Frames count where smallest value</summary>
        protected Int64 m_nFrameCount;
        /// <summary>Version of header CRC value. times of edit file(s)</summary>
        protected UInt32 m_nHCrcVersion;
        /// <summary>CRC of header of file(s)</summary>
        protected UInt32 m_nHeaderCrc;
        /// <summary>Start count of low det KeyFrame Period Ms</summary>
        protected Int32 m_nKfPeriodLowDetectedMs;
        /// <summary>Start count of high det KeyFrame Period Ms</summary>
        protected Int32 m_nKfPeriodHighDetectedMs;
        /// <summary>True - KeyFrames has been cleaned on borders determined period from beging and end</summary>
        protected Boolean m_bKfCleanedOnBorder;
        /// <summary>True if this files need to read again without useing the cache it will be false on next time</summary>
        [NonSerialized]
        public Boolean bRescanFile;
        /// <summary>
        /// Per-run flag, not stored with the record; ResetNoneCacheStatus sets it back to false.
        /// </summary>
        [NonSerialized]
        public Boolean bResetCache;

        /// <summary>Construct</summary>
        public VcCacheFile()
        {
            m_strName = "";
            m_nLength = 0;
            m_nCodecFOURCC = 0;
            m_ReportStatus = ReportStatus.Unknow;
            m_nTimeBaseDen = 0;
            m_nTimeBaseNum = 0;
            this.nFileIndex = 0;
            this.m_bKfUseAccurateTimeStamp = false;
            this.bIsNewFile = false;
            this.bKfsUpdated = false;
            this.m_nVcCacheFileVersion = 0;
            this.m_dFrameRate = 0.0;
            this.m_nDurationMs = 0;
            this.m_nStartTimeMs = 0;
            this.m_nFrameCount = 0;
            this.m_nHCrcVersion = 0;
            this.m_nHeaderCrc = 0;
            this.bRescanFile = false;
            this.m_nKfPeriodLowDetectedMs = 0;
            this.m_nKfPeriodHighDetectedMs = 0;
            this.m_bKfCleanedOnBorder = false;
            this.bResetCache = false;

            this.m_arnDiffKfTimeStamp = new Int32[0];
            this.m_arnDiffAccurateTimeStamp = new Int32[0];
            // Both times receive the same DateTime.Now instant; LastWriteTime keeps that value
            // until the real file time is assigned.
            this.m_LastVcScanTime = m_LastWriteTime = DateTime.Now;
            this.m_ReadKfsStatus = ReadKfsStatus.Unknown;
            this.m_nReportStatusErrorCount = 0;
            this.m_listDiskFileId = new List<VcDiskFileId>();
            this.m_bKfMustUsePos = false;
            this.m_arnDiffKfPos = new Int32[0];
            this.m_arnDiffAccuratePos = new Int32[0];
        }

        /// <summary>
        /// Leaves all arrays and the disk id list null; after this the record needs InitFromRead
        /// before Clone or IsEqualDisk can run on it again.
        /// </summary>
        void ClearArraysAndLists()
        {
            if (this.m_arnDiffKfTimeStamp != null)
            {
                this.m_arnDiffKfTimeStamp = null;
            }
            this.m_arnDiffKfTimeStamp = null;

            if (this.m_arnDiffAccurateTimeStamp != null)
            {
                this.m_arnDiffAccurateTimeStamp = null;
            }
            this.m_arnDiffAccurateTimeStamp = null;

            if (this.m_listDiskFileId != null)
            {
                // Each disk id is disposed before the list reference is dropped.
                ClearListDiskFileId();
                System.IDisposable disposable = this.m_listDiskFileId as System.IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            this.m_listDiskFileId = null;

            if (this.m_arnDiffKfPos != null)
            {
                this.m_arnDiffKfPos = null;
            }
            this.m_arnDiffKfPos = null;

            if (this.m_arnDiffAccuratePos != null)
            {
                this.m_arnDiffAccuratePos = null;
            }
            this.m_arnDiffAccuratePos = null;
        }


        /// <summary>
        /// True only when lengths, header CRCs and CRC versions all match and the other record's
        /// CRC version is non-zero; since the versions must be equal, both are then non-zero.
        /// Example: two 1000-byte records whose versions are both 0 return false even though both
        /// CRCs are 0. Names are not compared, so a renamed copy can match.
        /// </summary>
        public Boolean IsPossibleInfoBinCopy(VcCacheFile pVcCacheFile)
        {
            if (pVcCacheFile == null)
            {
                return false;
            }
            if ((this.m_nLength == pVcCacheFile.m_nLength)
                && (pVcCacheFile.m_nHCrcVersion != 0)
                && (this.m_nHeaderCrc == pVcCacheFile.m_nHeaderCrc)
                && (this.m_nHCrcVersion == pVcCacheFile.m_nHCrcVersion))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the seven identity fields that SetParamsForEqual copies; the argument must be
        /// non-null. String comparison is by value, and Size compares width and height.
        /// </summary>
        public Boolean IsEqual(VcCacheFile pVcCacheFile)
        {
            if (this.m_nLength != pVcCacheFile.m_nLength
                || this.m_strName != pVcCacheFile.m_strName
                || this.m_LastWriteTime != pVcCacheFile.m_LastWriteTime
                || this.m_sizeImage != pVcCacheFile.m_sizeImage
                || this.m_nCodecFOURCC != pVcCacheFile.m_nCodecFOURCC
                || this.m_nTimeBaseNum != pVcCacheFile.m_nTimeBaseNum
                || this.m_nTimeBaseDen != pVcCacheFile.m_nTimeBaseDen)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Besides equal name, length and write time, both id lists must be non-empty and at least
        /// one of this record's ids must also appear in the other list.
        /// </summary>
        public Boolean IsEqualDisk(VcCacheFile pVcCacheFile)
        {
            if (this.m_nLength == pVcCacheFile.m_nLength
                && this.m_strName == pVcCacheFile.m_strName
                && this.m_LastWriteTime == pVcCacheFile.m_LastWriteTime
                && (this.m_listDiskFileId.Count > 0 && pVcCacheFile.m_listDiskFileId.Count > 0))
            {

                for (Int32 i = 0; i < m_listDiskFileId.Count; i++)
                {
                    // Ids whose index and volume serial number are both zero carry no identity and
                    // are skipped.
                    if (m_listDiskFileId[i] != null && (m_listDiskFileId[i].nDiskFileIndex != 0 || m_listDiskFileId[i].nVolumeSerialNumber != 0))
                    {
                        // List.IndexOf matches through VcDiskFileId's Equals.
                        if (pVcCacheFile.m_listDiskFileId.IndexOf(m_listDiskFileId[i]) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Copies every field, including the NonSerialized run flags. The int arrays are duplicated
        /// with Array.Clone, so edits to the copy do not reach the source, and each disk id is
        /// rebuilt with its copy constructor; null ids are dropped rather than copied.
        /// </summary>
        public VcCacheFile Clone()
        {
            VcCacheFile pVcCacheFile = new VcCacheFile();

            pVcCacheFile.m_ReportStatus = this.m_ReportStatus;
            pVcCacheFile.m_nReportStatusErrorCount = this.m_nReportStatusErrorCount;
            pVcCacheFile.nFileIndex = this.nFileIndex;
            pVcCacheFile.bIsNewFile = this.bIsNewFile;
            pVcCacheFile.bKfsUpdated = this.bKfsUpdated;

            pVcCacheFile.m_strName = this.m_strName;
            pVcCacheFile.m_nLength = this.m_nLength;
            pVcCacheFile.m_LastWriteTime = this.m_LastWriteTime;
            pVcCacheFile.m_sizeImage = this.m_sizeImage;
            pVcCacheFile.m_nCodecFOURCC = this.m_nCodecFOURCC;
            pVcCacheFile.m_arnDiffKfTimeStamp = (Int32[])this.m_arnDiffKfTimeStamp.Clone();
            pVcCacheFile.m_arnDiffAccurateTimeStamp = (Int32[])this.m_arnDiffAccurateTimeStamp.Clone();
            pVcCacheFile.m_nTimeBaseNum = this.m_nTimeBaseNum;
            pVcCacheFile.m_nTimeBaseDen = this.m_nTimeBaseDen;
            pVcCacheFile.m_bKfUseAccurateTimeStamp = this.m_bKfUseAccurateTimeStamp;
            pVcCacheFile.m_LastVcScanTime = this.m_LastVcScanTime;
            pVcCacheFile.m_ReadKfsStatus = this.m_ReadKfsStatus;
            pVcCacheFile.m_bKfMustUsePos = this.m_bKfMustUsePos;
            pVcCacheFile.m_arnDiffKfPos = (Int32[])this.m_arnDiffKfPos.Clone();
            pVcCacheFile.m_arnDiffAccuratePos = (Int32[])this.m_arnDiffAccuratePos.Clone();

            for (Int32 i = 0; i < this.m_listDiskFileId.Count; i++)
            {
                if (m_listDiskFileId[i] != null)
                {
                    VcDiskFileId info = new VcDiskFileId(this.m_listDiskFileId[i]);
                    pVcCacheFile.m_listDiskFileId.Add(info);
                }
            }

            pVcCacheFile.m_dFrameRate = this.m_dFrameRate;
            pVcCacheFile.m_nDurationMs = this.m_nDurationMs;
            pVcCacheFile.m_nStartTimeMs = this.m_nStartTimeMs;
            pVcCacheFile.m_nFrameCount = this.m_nFrameCount;
            pVcCacheFile.m_nHCrcVersion = this.m_nHCrcVersion;
            pVcCacheFile.m_nHeaderCrc = this.m_nHeaderCrc;
            pVcCacheFile.m_nVcCacheFileVersion = this.m_nVcCacheFileVersion;
            pVcCacheFile.bRescanFile = this.bRescanFile;
            pVcCacheFile.m_nKfPeriodLowDetectedMs = this.m_nKfPeriodLowDetectedMs;
            pVcCacheFile.m_nKfPeriodHighDetectedMs = this.m_nKfPeriodHighDetectedMs;
            pVcCacheFile.m_bKfCleanedOnBorder = this.m_bKfCleanedOnBorder;
            pVcCacheFile.bResetCache = this.bResetCache;

            return pVcCacheFile;
        }

        /// <summary>
        /// Copies exactly the fields IsEqual compares, so afterwards this.IsEqual(source) holds.
        /// The header CRC is taken only when the source's CRC version is strictly higher: with
        /// local version 2, a source at version 3 brings its CRC and version 3, while a source at
        /// version 2 leaves the local CRC as it was even if the two differ.
        /// </summary>
        public void SetParamsForEqual(VcCacheFile pVcCacheFile)
        {
            this.m_nLength = pVcCacheFile.m_nLength;
            this.m_strName = pVcCacheFile.m_strName;
            this.m_LastWriteTime = pVcCacheFile.m_LastWriteTime;
            this.m_sizeImage = pVcCacheFile.m_sizeImage;
            this.m_nCodecFOURCC = pVcCacheFile.m_nCodecFOURCC;
            this.m_nTimeBaseNum = pVcCacheFile.m_nTimeBaseNum;
            this.m_nTimeBaseDen = pVcCacheFile.m_nTimeBaseDen;
            if (pVcCacheFile.m_nHCrcVersion > m_nHCrcVersion)
            {
                this.m_nHeaderCrc = pVcCacheFile.m_nHeaderCrc;
                this.m_nHCrcVersion = pVcCacheFile.m_nHCrcVersion;
            }
        }

        /// <summary>
        /// Meant to run on a freshly read record: it first guarantees non-null arrays and list,
        /// then repairs fields older records may lack.
        /// </summary>
        public void InitFromRead()
        {
            Int32[] arnDiffKfTimeStamp, arnKfExpectedTimeStamp;

            if (this.m_arnDiffKfTimeStamp == null)
            {
                this.m_arnDiffKfTimeStamp = new Int32[0];
            }
            if (this.m_arnDiffAccurateTimeStamp == null)
            {
                this.m_arnDiffAccurateTimeStamp = new Int32[0];
            }
            if (this.m_listDiskFileId == null)
            {
                this.m_listDiskFileId = new List<VcDiskFileId>();
            }
            if (this.m_arnDiffKfPos == null)
            {
                this.m_arnDiffKfPos = new Int32[0];
            }
            if (this.m_arnDiffAccuratePos == null)
            {
                this.m_arnDiffAccuratePos = new Int32[0];
            }
            // Records below version 1052676 have their status recomputed: ErrorFile when the image
            // width or height is not positive, or when both timestamp difference arrays are empty;
            // otherwise Valid. Example: a 640x480 record with an empty key-frame array but ten
            // accurate entries becomes Valid.
            if (this.m_nVcCacheFileVersion < 1052676u)
            {
                if (((this.m_sizeImage.Width <= 0) || (this.m_sizeImage.Height <= 0)) 
                    || ((((arnKfExpectedTimeStamp = this.m_arnDiffKfTimeStamp) == null) || (arnKfExpectedTimeStamp.Length <= 0)) 
                    && (((arnDiffKfTimeStamp = this.m_arnDiffAccurateTimeStamp) == null) || (arnDiffKfTimeStamp.Length <= 0))))
                {
                    this.m_ReportStatus = ReportStatus.ErrorFile;
                }
                else
                {
                    this.m_ReportStatus = ReportStatus.Valid;
                }
            }
            // Any ReadKfsStatus outside 1 to 5 falls back to ReadKfFromEntry.
            if (((int)this.m_ReadKfsStatus <= 0) || ((int)this.m_ReadKfsStatus > 5))
            {
                this.m_ReadKfsStatus = ReadKfsStatus.ReadKfFromEntry;
            }
        }

        /// <summary>
        /// Uses the same version threshold as InitFromRead; true means the record predates it.
        /// </summary>
        public Boolean IsReUpdateFileCache()
        {
            return (this.m_nVcCacheFileVersion < 1052676u);
        }

        public string Name
        {
            get { return m_strName; }
            set { m_strName = value; }
        }

        public long Length
        {
            get { return m_nLength; }
            set { m_nLength = value; }
        }

        public DateTime LastWriteTime
        {
            get { return m_LastWriteTime; }
            set { m_LastWriteTime = value; }
        }

        public UInt32 VcCacheFileVersion
        {
            get { return m_nVcCacheFileVersion; }
            set { m_nVcCacheFileVersion = value; }
        }


        /// <summary>
        /// Add DISK File Id items to list
        /// </summary>
        /// <param name="listDiskFileIdSrc">List of source DISK FILE ID</param>
        public void AddDiskFileId(List<VcDiskFileId> listDiskFileIdSrc)
        {
            // Add disk file id
            for (Int32 i = 0; i < listDiskFileIdSrc.Count; i++)
            {
                // The list is kept most-recent-first. An id already at positions 0 to 3 is left in
                // place; one found further down is removed and put back at the front; a new id
                // goes to the front after the last entry is dropped once the list holds 32 or
                // more. Example: a full list of 32 plus a new id drops entry 31 and inserts at 0,
                // leaving 32; an id found at position 6 moves to position 0 and the count is
                // unchanged.
                if (listDiskFileIdSrc[i] != null)
                {
                    // search
                    Int32 nIndex = m_listDiskFileId.IndexOf(listDiskFileIdSrc[i]);
                    if (nIndex >= 4)
                    {
                        // remove
                        m_listDiskFileId.RemoveAt(nIndex);
                    }
                    else if (nIndex < 0 && m_listDiskFileId.Count >= 32)
                    {
                        // remove last
                        m_listDiskFileId.RemoveAt(m_listDiskFileId.Count - 1);
                    }
                    else if (nIndex >= 0)
                    {
                        // already exist
                        continue;
                    }
                    // Stores a copy built with the copy constructor, so the caller's id objects
                    // are not shared with this record.
                    m_listDiskFileId.Insert(0, new VcDiskFileId(listDiskFileIdSrc[i]));// write as first
                }
            }
        }

        /// <summary>
        /// Returns the live list, so changes made by callers alter this record directly.
        /// </summary>
        public List<VcDiskFileId> listDiskFileId
        {
            get { return m_listDiskFileId; }
        }

        public double FrameRate
        {
            get { return m_dFrameRate; }
            set { m_dFrameRate = value; }
        }

        public long DurationMs
        {
            get { return m_nDurationMs; }
            set { m_nDurationMs = value; }
        }

        public long StartTimeMs
        {
            get { return m_nStartTimeMs; }
            set { m_nStartTimeMs = value; }
        }

        public long FrameCount
        {
            get { return m_nFrameCount; }
            set { m_nFrameCount = value; }
        }

        public uint HCrcVersion
        {
            get { return m_nHCrcVersion; }
            set { m_nHCrcVersion = value; }
        }

        public uint HeaderCrc
        {
            get { return m_nHeaderCrc; }
            set { m_nHeaderCrc = value; }
        }

        public ReportStatus reportStatus
        {
            get { return m_ReportStatus; }
            set { m_ReportStatus = value; }
        }

        public int ReportStatusErrorCount
        {
            get { return m_nReportStatusErrorCount; }
            set { m_nReportStatusErrorCount = value; }
        }


        public Size SizeImage
        {
            get { return m_sizeImage; }
            set { m_sizeImage = value; }
        }

        public UInt32 CodecFOURCC
        {
            get { return m_nCodecFOURCC; }
            set { m_nCodecFOURCC = value; }
        }

        /// <summary>
        /// The array setters store the caller's array itself and accept null; a null left here
        /// breaks Clone until InitFromRead replaces it.
        /// </summary>
        public int[] ArnDiffKfTimeStamp
        {
            get { return m_arnDiffKfTimeStamp; }
            set { m_arnDiffKfTimeStamp = value; }
        }

        public int[] ArnDiffAccurateTimeStamp
        {
            get { return m_arnDiffAccurateTimeStamp; }
            set { m_arnDiffAccurateTimeStamp = value; }
        }

        public Boolean UseAccurateTimeStamp
        {
            get { return m_bKfUseAccurateTimeStamp; }
            set { m_bKfUseAccurateTimeStamp = value; }
        }

        public Boolean MustUsePos
        {
            get { return m_bKfMustUsePos; }
            set { m_bKfMustUsePos = value; }
        }

        public int[] ArnDiffKfPos
        {
            get { return m_arnDiffKfPos; }
            set { m_arnDiffKfPos = value; }
        }

        public int[] ArnDiffAccuratePos
        {
            get { return m_arnDiffAccuratePos; }
            set { m_arnDiffAccuratePos = value; }
        }


        public int TimeBaseNum
        {
            get { return m_nTimeBaseNum; }
            set { m_nTimeBaseNum = value; }
        }

        public int TimeBaseDen
        {
            get { return m_nTimeBaseDen; }
            set { m_nTimeBaseDen = value; }
        }

        public DateTime LastVcScanTime
        {
            get { return m_LastVcScanTime; }
            set { m_LastVcScanTime = value; }
        }

        public ReadKfsStatus readKfsStatus
        {
            get { return m_ReadKfsStatus; }
            set { m_ReadKfsStatus = value; }
        }

        public int KfPeriodLowDetectedMs
        {
            get { return m_nKfPeriodLowDetectedMs; }
            set { m_nKfPeriodLowDetectedMs = value; }
        }

        public int KfPeriodHighDetectedMs
        {
            get { return m_nKfPeriodHighDetectedMs; }
            set { m_nKfPeriodHighDetectedMs = value; }
        }

        public Boolean KfCleanedOnBorder
        {
            get { return m_bKfCleanedOnBorder; }
            set { m_bKfCleanedOnBorder = value; }
        }

        /// <summary>
        /// Disposes each id that implements IDisposable, then empties the list but keeps the list
        /// object.
        /// </summary>
        protected void ClearListDiskFileId()
        {
            if (m_listDiskFileId != null)
            {
                for (int i = 0; i < m_listDiskFileId.Count; i++)
                {
                    if (this.m_listDiskFileId[i] != null)
                    {
                        System.IDisposable disposable = this.m_listDiskFileId[i] as System.IDisposable;
                        if (disposable != null)
                        {
                            disposable.Dispose();
                        }
                    }
                }
                this.m_listDiskFileId.Clear();
            }
        }

        /// <summary>
        /// Clears the four bool run flags; nFileIndex is left unchanged.
        /// </summary>
        public void ResetNoneCacheStatus()
        {
            this.bIsNewFile = false;
            this.bKfsUpdated = false;
            this.bRescanFile = false;
            this.bResetCache = false;
        }

        /// <summary>
        /// Managed cleanup happens only when disposing is true, which is what the public Dispose
        /// passes.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ClearArraysAndLists();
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
