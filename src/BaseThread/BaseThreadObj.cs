using System;
using System.Threading;

namespace MelsaVex.Helper.BaseThread
{
    /// <summary>
    /// A worker thread that calls Run in rounds. The period selects the rounds: 0 runs once, -1
    /// waits for Wakeup after each round, and a positive value waits that many milliseconds or
    /// until Wakeup.
    /// </summary>
    public abstract class BaseThreadObj
    {
        public enum enumState
        {
            Stopped,
            Running
        }

        public enum enumStopType
        {
            /// <summary>
            /// Aborts the worker at once.
            /// </summary>
            Forced,
            /// <summary>
            /// Lets the round in progress end and runs no further round.
            /// </summary>
            ST_DELAY
        }

        private int m_nPeriod;
        private ApartmentState m_eApartmentState;
        private Thread m_thread = null;
        private volatile bool m_bStopRequested = false;
        private AutoResetEvent m_evWakeup = new AutoResetEvent(false);
        private Object m_objThreadLock = new Object();

        public enumState ThreadStateProperty
        {
            get
            {
                Thread curThread = m_thread;
                return (curThread != null && curThread.IsAlive) ? enumState.Running : enumState.Stopped;
            }
        }

        protected BaseThreadObj(int nPeriod)
            : this(nPeriod, ApartmentState.MTA)
        {
        }

        protected BaseThreadObj(int nPeriod, ApartmentState eApartmentState)
        {
            m_nPeriod = nPeriod;
            m_eApartmentState = eApartmentState;
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnStop()
        {
        }

        public abstract void Run();

        /// <summary>
        /// Starts a new background worker; a stopped object starts again, a running one is left
        /// as it is.
        /// </summary>
        public void Start()
        {
            lock (m_objThreadLock)
            {
                if (ThreadStateProperty == enumState.Stopped)
                {
                    m_bStopRequested = false;
                    m_evWakeup.Reset();
                    m_thread = new Thread(new ThreadStart(ThreadProc));
                    m_thread.IsBackground = true;
                    m_thread.SetApartmentState(m_eApartmentState);
                    m_thread.Start();
                }
            }
        }

        public void Wakeup()
        {
            if (!m_bStopRequested && ThreadStateProperty == enumState.Running)
            {
                m_evWakeup.Set();
            }
        }

        public void Stop(enumStopType eStopType)
        {
            Thread curThread = m_thread;
            m_bStopRequested = true;
            m_evWakeup.Set();

            if (eStopType == enumStopType.Forced && curThread != null && curThread != Thread.CurrentThread)
            {
                curThread.Abort();
            }
        }

        /// <summary>
        /// Stops as ST_DELAY does and waits up to nTimeout milliseconds for the worker to end.
        /// </summary>
        public void Stop(int nTimeout)
        {
            Thread curThread = m_thread;
            Stop(enumStopType.ST_DELAY);

            if (curThread != null && curThread != Thread.CurrentThread)
            {
                curThread.Join(nTimeout);
            }
        }

        private void ThreadProc()
        {
            try
            {
                OnStart();
                while (!m_bStopRequested)
                {
                    Run();

                    if (m_nPeriod == 0 || m_bStopRequested)
                        break;

                    if (m_nPeriod < 0)
                        m_evWakeup.WaitOne();
                    else
                        m_evWakeup.WaitOne(m_nPeriod, false);
                }
            }
            finally
            {
                OnStop();
            }
        }
    }
}
