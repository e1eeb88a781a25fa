/*
 * Models one file entry of a report as bindable objects: the base class carries group, size, name,
 * path, mark and colour-group data, and the derived class adds video details such as duration,
 * dimensions, codec, bitrate and status. Each notifying setter stores a value only when it
 * differs, then calls OnPropertyChanged, which flags the report as modified and raises
 * PropertyChanged with the property's name. The Copy methods transfer state field by field from
 * another report and raise events only for display values that differ, while plain public fields
 * are overwritten silently. Dispose does no cleanup at either level.
 */
using System;
using System.ComponentModel;

namespace VideoComparerCore {
    /// <summary>
    /// Properties wrap the m_ fields and raise notifications, while the public fields can be
    /// assigned directly without any event.
    /// </summary>
    public class VcFileReportBase : INotifyPropertyChanged, IDisposable {
        /// <summary>
        /// Backing delegate for PropertyChanged; null while no handler is subscribed.
        /// </summary>
        private PropertyChangedEventHandler m_propertyChangedHandler;
        /// <summary>
        /// Set to true by every OnPropertyChanged call; within this class it is otherwise changed
        /// only by Copy, which takes the source's value.
        /// </summary>
        public bool bIsModified;
        public int nGroupId;
        public long nFileSize;
        public string strFullFileName;
        public bool bColorGroupIndexChange;
        protected bool m_bMarked;
        protected string m_strGroup;
        protected string m_strFileSize;
        protected string m_strName;
        protected string m_strPath;
        protected int m_nColorGroupIndex;
        /// <summary>
        /// Strings start empty rather than null, so a first assignment of an empty string raises no
        /// event; nGroupId and the colour group index start at -1.
        /// </summary>
        public VcFileReportBase() {
            bIsModified = false;
            m_bMarked = false;
            string empty = "";
            m_strGroup = empty;
            m_strFileSize = empty;
            m_strName = empty;
            m_strPath = empty;
            nGroupId = -1;
            nFileSize = 0L;
            strFullFileName = empty;
            m_nColorGroupIndex = -1;
            bColorGroupIndexChange = false;
        }

        public void Copy(VcFileReportBase pFileReportSrc) {
            int nColorGroupIndex;
            string strName, strPath, strFileSize;
            // Each display field is compared by string value and, only on a difference, stored and
            // announced; event names are the property names, so a change to m_strName raises
            // FileName.
            string strGroup = pFileReportSrc.m_strGroup;
            if (m_strGroup != strGroup) {
                m_strGroup = strGroup;
                OnPropertyChanged("Group");
            }
            strFileSize = pFileReportSrc.m_strFileSize;
            if (m_strFileSize != strFileSize) {
                m_strFileSize = strFileSize;
                OnPropertyChanged("FileSize");
            }
            strPath = pFileReportSrc.m_strPath;
            if (m_strPath != strPath) {
                m_strPath = strPath;
                OnPropertyChanged("Path");
            }
            strName = pFileReportSrc.m_strName;
            if (m_strName != strName) {
                m_strName = strName;
                OnPropertyChanged("FileName");
            }
            // The mark flag is copied without an event, as with the Marked setter.
            m_bMarked = pFileReportSrc.m_bMarked;
            nColorGroupIndex = pFileReportSrc.m_nColorGroupIndex;
            if (m_nColorGroupIndex != nColorGroupIndex) {
                // The flag is set before the event, so handlers already see it as true.
                bColorGroupIndexChange = true;
                m_nColorGroupIndex = nColorGroupIndex;
                OnPropertyChanged("ColorGroupIndex");
            }
            // Plain fields follow without events; since bIsModified is taken from the source here,
            // a source with false leaves this report false even after Group changed above.
            bIsModified = pFileReportSrc.bIsModified;
            nGroupId = pFileReportSrc.nGroupId;
            nFileSize = pFileReportSrc.nFileSize;
            strFullFileName = pFileReportSrc.strFullFileName;
            // Likewise the colour-change flag ends as the source's value, whatever was set a few
            // lines above.
            bColorGroupIndexChange = pFileReportSrc.bColorGroupIndexChange;
        }
        /// <summary>
        /// Synchronized accessors lock on the instance, so concurrent subscribe and unsubscribe
        /// calls do not lose handlers while delegates are combined.
        /// </summary>
        public virtual event PropertyChangedEventHandler PropertyChanged {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { m_propertyChangedHandler = (PropertyChangedEventHandler)Delegate.Combine(m_propertyChangedHandler, value); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { m_propertyChangedHandler = (PropertyChangedEventHandler)Delegate.Remove(m_propertyChangedHandler, value); }
        }
        /// <summary>
        /// Reads the delegate into a local once, so a handler removed on another thread between the
        /// null check and the call cannot lead to invoking null.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        protected virtual void raise_PropertyChanged(object sender, PropertyChangedEventArgs e) { PropertyChangedEventHandler handler = m_propertyChangedHandler; if (handler != null) { handler.Invoke(sender, e); } }
        
        public string Group {
            get { return m_strGroup; }
            set { if (m_strGroup != value) { m_strGroup = value; OnPropertyChanged("Group"); } }
        }
        public int ColorGroupIndex {
            get { return m_nColorGroupIndex; }
            // The change flag is set before the value and the event, and stays true until Copy
            // overwrites it.
            set { if (m_nColorGroupIndex != value) { bColorGroupIndexChange = true; m_nColorGroupIndex = value; OnPropertyChanged("ColorGroupIndex"); } }
        }
        public string FileSize {
            get { return m_strFileSize; }
            set { if (m_strFileSize != value) { m_strFileSize = value; OnPropertyChanged("FileSize"); } }
        }
        public string Path {
            get { return m_strPath; }
            set { if (m_strPath != value) { m_strPath = value; OnPropertyChanged("Path"); } }
        }
        public string FileName {
            get { return m_strName; }
            set { if (m_strName != value) { m_strName = value; OnPropertyChanged("FileName"); } }
        }
        /// <summary>
        /// Marked neither raises PropertyChanged nor sets bIsModified, so bindings are not told
        /// when it changes.
        /// </summary>
        public bool Marked {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get { return m_bMarked; }
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            set { m_bMarked = value; }
        }
        /// <summary>
        /// bIsModified is set before raising, so it stays true even if a handler throws; the
        /// exception is swallowed, and handlers later in the invocation list are skipped.
        /// </summary>
        protected void OnPropertyChanged(string info) {
            try {
                bIsModified = true;
                raise_PropertyChanged(this, new PropertyChangedEventArgs(info));
            } catch (Exception) {
            }
        }
        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Adds video metadata; the string properties are kept separately from the raw fields
    /// nDurationMs, nFourCC, nBitratevalue and dateTimeLastWrite, which are set without events.
    /// </summary>
    public class VcFileReport : VcFileReportBase {
        public ReportStatus reportStatus;
        public long nDurationMs;
        public uint nFourCC;
        public DateTime dateTimeLastWrite;
        public int nBitratevalue;
        public int nFileIndex;
        protected string m_strDateTime;
        protected string m_strDuration;
        protected int m_nWidth;
        protected int m_nHeight;
        protected string m_strStatus;
        protected bool m_bDuplicate;
        protected string m_strExtension;
        protected string m_strCodec;
        protected string m_strBitrate;
        /// <summary>
        /// If any initialiser throws, the finally block calls the base Dispose(bool), which is
        /// empty, before the exception leaves the constructor.
        /// </summary>
        public VcFileReport() {
            bool bConstructed = false;
            try {
                m_strDateTime = "";
                m_strDuration = "";
                m_nWidth = 0;
                m_nHeight = 0;
                m_strStatus = "";
                m_bDuplicate = false;
                reportStatus = ReportStatus.Unknow;
                nDurationMs = 0L;
                nFourCC = 0u;
                // The last-write time starts at the current local time.
                DateTime now = DateTime.Now;
                dateTimeLastWrite = now;
                // nFileIndex starts at -1 and nBitratevalue at 0; Extension, Codec and Bitrate
                // stay null, so setting any of them to an empty string still counts as a change
                // and raises its event.
                nFileIndex = -1;
                bConstructed = true;
            } finally {
                if (!bConstructed) {
                    base.Dispose(true);
                }
            }
        }

        public void Copy(VcFileReport pFileReportSrc) {
            // Base fields are copied first, so their events fire before the video ones.
            base.Copy(pFileReportSrc);
            string strBitrate, strCodec, strExtension, strDateTime, strDuration;
            int nWidth, nHeight;
            string strStatus;
            // Same pattern as the base copy: each notifying field is stored and announced only
            // when it differs.
            bool bDuplicate = pFileReportSrc.m_bDuplicate;
            if (m_bDuplicate != bDuplicate) {
                m_bDuplicate = bDuplicate;
                OnPropertyChanged("Duplicate");
            }
            strStatus = pFileReportSrc.m_strStatus;
            if (m_strStatus != strStatus) {
                m_strStatus = strStatus;
                OnPropertyChanged("Status");
            }
            nHeight = pFileReportSrc.m_nHeight;
            if (m_nHeight != nHeight) {
                m_nHeight = nHeight;
                OnPropertyChanged("VideoHeight");
            }
            nWidth = pFileReportSrc.m_nWidth;
            if (m_nWidth != nWidth) {
                m_nWidth = nWidth;
                OnPropertyChanged("VideoWidth");
            }
            strDuration = pFileReportSrc.m_strDuration;
            if (m_strDuration != strDuration) {
                m_strDuration = strDuration;
                OnPropertyChanged("Duration");
            }
            strDateTime = pFileReportSrc.m_strDateTime;
            if (m_strDateTime != strDateTime) {
                m_strDateTime = strDateTime;
                OnPropertyChanged("FileDateTime");
            }
            strExtension = pFileReportSrc.m_strExtension;
            if (m_strExtension != strExtension) {
                m_strExtension = strExtension;
                OnPropertyChanged("Extension");
            }
            strCodec = pFileReportSrc.m_strCodec;
            if (m_strCodec != strCodec) {
                m_strCodec = strCodec;
                OnPropertyChanged("Codec");
            }
            strBitrate = pFileReportSrc.m_strBitrate;
            if (m_strBitrate != strBitrate) {
                m_strBitrate = strBitrate;
                OnPropertyChanged("Bitrate");
            }
            // Raw values are copied last, without notifications.
            reportStatus = pFileReportSrc.reportStatus;
            nDurationMs = pFileReportSrc.nDurationMs;
            nFourCC = pFileReportSrc.nFourCC;
            dateTimeLastWrite = pFileReportSrc.dateTimeLastWrite;
            nBitratevalue = pFileReportSrc.nBitratevalue;
            nFileIndex = pFileReportSrc.nFileIndex;
        }
        public bool Duplicate {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get { return m_bDuplicate; }
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            set { if (m_bDuplicate != value) { m_bDuplicate = value; OnPropertyChanged("Duplicate"); } }
        }
        public string Status {
            get { return m_strStatus; }
            set { if (m_strStatus != value) { m_strStatus = value; OnPropertyChanged("Status"); } }
        }
        public int VideoHeight {
            get { return m_nHeight; }
            set { if (m_nHeight != value) { m_nHeight = value; OnPropertyChanged("VideoHeight"); } }
        }
        public int VideoWidth {
            get { return m_nWidth; }
            set { if (m_nWidth != value) { m_nWidth = value; OnPropertyChanged("VideoWidth"); } }
        }
        public string Duration {
            get { return m_strDuration; }
            set { if (m_strDuration != value) { m_strDuration = value; OnPropertyChanged("Duration"); } }
        }
        public string FileDateTime {
            get { return m_strDateTime; }
            set { if (m_strDateTime != value) { m_strDateTime = value; OnPropertyChanged("FileDateTime"); } }
        }
        public string Extension {
            get { return m_strExtension; }
            set { if (m_strExtension != value) { m_strExtension = value; OnPropertyChanged("Extension"); } }
        }
        public string Codec {
            get { return m_strCodec; }
            set { if (m_strCodec != value) { m_strCodec = value; OnPropertyChanged("Codec"); } }
        }
        public string Bitrate {
            get { return m_strBitrate; }
            set { if (m_strBitrate != value) { m_strBitrate = value; OnPropertyChanged("Bitrate"); } }
        }
        /// <summary>
        /// Both branches pass the flag through to the base method, which does nothing.
        /// </summary>
        protected override void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
            if (disposing) {
                base.Dispose(true);
            } else {
                base.Dispose(false);
            }
        }
    }
}
