/*
 * Base for worker objects whose DoWork runs on its own thread while other threads steer and watch
 * it through flags. The flags are volatile and are read and written without locks: callers set
 * StopThread or SuspendThread, and DoWork reports IsCompleted and IsException. EventPing is an
 * auto-reset event a subclass sets to show it is alive, as the enumeration thread does.
 * DateTimePing only stores a time for callers.
 */
namespace VideoComparerCore {
    public abstract class VcClassThread : System.IDisposable {
        protected volatile bool m_bStopThread;
        protected volatile bool m_bIsCompleted;
        protected volatile bool m_bSuspendThread;
        protected volatile bool m_bIsException;
        protected System.Threading.AutoResetEvent m_eventPing;
        protected System.DateTime m_DateTimePing;

        public abstract void DoWork();

        public VcClassThread() {
            m_bStopThread = false;
            m_bIsCompleted = false;
            m_bSuspendThread = false;
            m_bIsException = false;
            m_eventPing = new System.Threading.AutoResetEvent(false);
            // Starts at construction time and changes only through the setter.
            m_DateTimePing = System.DateTime.Now;
        }

        public virtual bool IsCompleted {
            get {
                return m_bIsCompleted;
            }
            set {
                m_bIsCompleted = value;
            }
        }

        public virtual bool StopThread {
            get {
                return m_bStopThread;
            }
            set {
                m_bStopThread = value;
            }
        }

        public virtual bool SuspendThread {
            get {
                return m_bSuspendThread;
            }
            set {
                m_bSuspendThread = value;
            }
        }

        public virtual bool IsException {
            get {
                return m_bIsException;
            }
            set {
                m_bIsException = value;
            }
        }

        public virtual System.Threading.AutoResetEvent EventPing {
            get {
                return m_eventPing;
            }
        }

        public virtual System.DateTime DateTimePing {
            get {
                return m_DateTimePing;
            }
            set {
                m_DateTimePing = value;
            }
        }

        /// <summary>
        /// Only the disposing path releases the event, and after that EventPing returns null.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (m_eventPing != null) {
                    m_eventPing.Dispose();
                }
                m_eventPing = null;
            }
        }

        public void Dispose() {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
