/*
 * Tracks consecutive request failures: a count, the time of the latest error and its WebException.
 * The time and the exception are read and written under a private lock, while ErrorsCount is a
 * plain auto-property outside that lock. Clean resets the count and the time but leaves LastError
 * as it is.
 */
#region

using System;
using System.Net;

#endregion

namespace Safebrowsing
{
    internal class ErrorState
    {
        #region Fields

        private DateTime m_LastErrorTime;
        private WebException m_LastError;
        /// <summary>
        /// Guards only m_LastErrorTime and m_LastError.
        /// </summary>
        private readonly Object m_SyncRoot = new object();

        #endregion

        #region Constructors

        internal ErrorState()
        {
            Clean();
        }

        #endregion

        #region Public and private propertes

        /// <summary>
        ///   Gets or sets number of last sequential errors
        /// </summary>
        public int ErrorsCount { get; set; }

        /// <summary>
        ///   Gets or sets time of last error
        /// </summary>
        public DateTime LastErrorTime
        {
            get
            {
                lock (m_SyncRoot)
                {
                    return m_LastErrorTime;
                }
            }
            set
            {
                lock (m_SyncRoot)
                {
                    m_LastErrorTime = value;
                }
            }
        }

        /// <summary>
        ///   Gets or sets exception of last error
        /// </summary>
        public WebException LastError
        {
            get
            {
                lock (m_SyncRoot)
                {
                    return m_LastError;
                }
            }
            set
            {
                lock (m_SyncRoot)
                {
                    m_LastError = value;
                }
            }
        }

        public void Clean()
        {
            ErrorsCount = 0;
            // DateTime.MinValue stands for "no error recorded".
            LastErrorTime = DateTime.MinValue;
        }

        #endregion
    }
}
