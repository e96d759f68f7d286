namespace Zalmevik.SolraFen.Util.Threading
{
    /// <summary>
    /// Atomic data have progress capability.
    /// </summary>
    public class WorkerThreadDataWithProgress : WorkerThreadData
    {
        private string m_status;
        private int m_progressMax;
        private int m_progressMin;
        private int m_progressVal;

        /// <summary>
        /// The value starts at 0, equal to the minimum. For example, with progressMax 10, after 10
        /// calls to CompleteOneInput ProgressVal reads 10.
        /// </summary>
        public WorkerThreadDataWithProgress(int progressMax)
        {
            // The minimum is written only here, which is why ProgressMin reads it without a lock.
            m_progressMin = 0;
            m_progressVal = 0;
            m_progressMax = progressMax;
        }

        /// <summary>
        /// Total number of input data.
        /// </summary>
        public int ProgressMax { get { using (ReadLock) { return m_progressMax; } } }

        /// <summary>
        ///  Minimal value (always 0).
        /// </summary>
        public int ProgressMin { get { return m_progressMin; } }

        /// <summary>
        /// Return current status of task.
        /// </summary>
        public string ProgressStatus
        {
            get { using (ReadLock) { return m_status; } }
            set { using (WriteLock) { m_status = value; } }
        }

        /// <summary>
        /// Return number of completed input.
        /// </summary>
        public int ProgressVal
        {
            get { using (ReadLock) { return m_progressVal; } }
        }

        public void CompleteOneInput()
        {
            using (WriteLock)
            {
                m_progressVal++;
            }
        }
    }
}
