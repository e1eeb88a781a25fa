/*
 * One side of a compared pair: file report data plus an image sequence, a display bitmap and a
 * similarity text. Their setters raise the inherited OnPropertyChanged only when the value really
 * changes. Disposing it disposes the image sequence and then the base report.
 */
namespace VideoComparerCore
{
    public class VcDataBase : VcFileReport
    {
        public VcFileReport vcFileReport;
        public object uiImageSequenceCtrl;

        public double dSimilarityValue;

        public VcDataPair vcDataPairRef;
        protected string m_strSimilarity;
        protected VcSequenceSync m_pImageSequence;
        protected VcSequenceDispBimap m_pVcSequenceDispBimap;

        /// <summary>
        /// If the body throws, bRet stays false, and the finally disposes the base part before the
        /// exception leaves the constructor.
        /// </summary>
        public VcDataBase()
        {
            bool bRet = false;

            try
            {
                dSimilarityValue = 0.0;
                m_strSimilarity = "";
                m_pImageSequence = null;
                m_pVcSequenceDispBimap = null;
                vcFileReport = null;
                uiImageSequenceCtrl = null;
                vcDataPairRef = null;

                bRet = true;
            }
            finally
            {
                if (bRet == false)
                    base.Dispose(true);
            }
        }

        private void _Dispose()
        {
            VcSequenceSync vcImageSequence = m_pImageSequence;

            if (vcImageSequence != null)
                vcImageSequence.Dispose();

            m_pImageSequence = null;
        }

        public VcSequenceSync ImageSequence
        {
            get { 
                return m_pImageSequence; 
            }
            set {
                // The field is assigned before the change notice, so handlers reading the
                // property see the new value.
                if (m_pImageSequence != value)
                {
                    m_pImageSequence = value;
                    OnPropertyChanged("ImageSequence");
                }
            }
        }

        /// <summary>
        /// Holds a VcSequenceDispBimap that this class does not dispose.
        /// </summary>
        public VcSequenceDispBimap Delay
        {
            get { return m_pVcSequenceDispBimap; }
            set { 
                if (m_pVcSequenceDispBimap != value)
                {
                    m_pVcSequenceDispBimap = value;
                    OnPropertyChanged("Delay");
                }
            }
        }

        public string Similarity
        {
            get { return m_strSimilarity; }
            set { 
                if(m_strSimilarity != value)
                {
                    m_strSimilarity = value;
                    OnPropertyChanged("Similarity");
                }
            }
        }

        /// <summary>
        /// The base Dispose runs in finally, so it runs even when disposing the sequence throws.
        /// With bDisposing false, only the base is called.
        /// </summary>
        protected override void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                try
                {
                    _Dispose();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
                base.Dispose(false);
           
        }
    }
}
