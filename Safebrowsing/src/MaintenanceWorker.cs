/*
 * Runs a background thread that downloads list updates from the Safebrowsing service and stores
 * them. Start launches DoWorkLoop, which waits FirstRequestDelay and then repeats passes. In each
 * pass CreateDataRequests builds one request per service point from the chunk numbers in the DAO,
 * each response's redirects are fetched, the data is saved and SafebrowsingListUpdated is raised
 * for each list. m_StopEvent paces the waits between passes and lets Stop cut them short.
 * m_ErrorState counts failed requests, and GetWaitPeriod uses it with the policy to pick the next
 * wait; a reset reply clears the database and begins a new pass at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Security.Cryptography;

namespace Safebrowsing
{
    /// <summary>
    /// Worker for request data from Safebrowsing service
    /// </summary>
    internal class MaintenanceWorker : IDisposable 
    {

        #region fields

        private readonly MaintenancePolicy m_MaintenancePolicy;  
        /// <summary>
        /// Counts failed requests across passes; LastError keeps only a WebException and steers the
        /// choice of wait.
        /// </summary>
        private readonly ErrorState m_ErrorState = new ErrorState();
        /// <summary>
        /// Stop signals it to cut short whichever wait the worker is in; Start resets it.
        /// </summary>
        private readonly AutoResetEvent m_StopEvent = new AutoResetEvent(false);
        private readonly object m_SyncRoot = new object();
        private readonly SafebrowsingDao m_SafebrowsingDao;
        private readonly SafebrowsingApiServicePoint m_DefaultApiServicePoint;

        private Thread m_WorkerThread;
        /// <summary>
        /// Set and cleared only under m_SyncRoot; the worker checks it before each pass and before
        /// each save.
        /// </summary>
        bool m_IsStarted = false;

        #endregion

        #region properties

        public IWebProxy Proxy { get; set; }
        /// <summary>
        /// Holds the caller's own instance when a List was passed, so later changes by the caller
        /// show up in the next pass.
        /// </summary>
        public List<SafebrowsingList> Lists { get; private set; }
        #endregion

        #region events

        public event EventHandler<SafebrowsingListUpdatedEventArgs> SafebrowsingListUpdated;

        #endregion

        #region constructors

        internal MaintenanceWorker(
            MaintenancePolicy maintenancePolicy,
            SafebrowsingDao safebrowsingDao,
            SafebrowsingApiServicePoint defaultServicePoint,
            IEnumerable<SafebrowsingList> lists
            )
        {
            if (maintenancePolicy == null) throw new ArgumentNullException("maintenancePolicy");
            if (safebrowsingDao == null) throw new ArgumentNullException("safebrowsingDao");
            if (defaultServicePoint == null) throw new ArgumentNullException("defaultServicePoint");
            if (lists == null) throw new ArgumentNullException("lists");

            this.Lists = lists as List<SafebrowsingList> ?? new List<SafebrowsingList>(lists);

            this.m_MaintenancePolicy = maintenancePolicy;
            this.m_SafebrowsingDao = safebrowsingDao;
            this.m_DefaultApiServicePoint = defaultServicePoint;

        }

        #endregion

        #region methods

        /// <summary>
        /// Raise the SafebrowsingListUpdated event
        /// </summary>
        /// <param name="list"></param>
        protected void OnSafebrowsingListUpdated(SafebrowsingList list)
        {
            // Copying the delegate first keeps the null check and the call on the same handler set
            // if a handler unsubscribes meanwhile.
            var eh = SafebrowsingListUpdated;
            if (eh != null) eh(this, new SafebrowsingListUpdatedEventArgs(list));
        }

        /// <summary>
        /// Request data loop
        /// </summary>
        void DoWorkLoop()
        {
            // first delay for making download blacklist later
            m_StopEvent.WaitOne(m_MaintenancePolicy.FirstRequestDelay, false);
            while (m_IsStarted)
            {
                // Largest MinDelay over this pass's responses; 0 when none asked for one.
                int minDelay = 0;
                // Snapshot taken before the pass, so any increase afterwards shows that some
                // request in it failed.
                int errorsCount = m_ErrorState.ErrorsCount;
                // With no lists nothing is sent, the pass counts as error-free and the wait comes
                // from GetWaitPeriod.
                if (Lists.Count > 0)
                {
                    try
                    {
                        Dictionary<SafebrowsingApiServicePoint, DataRequest> dataRequests = CreateDataRequests();
                        bool needResetDatabase = false;
                        foreach (var dataRequest in dataRequests)
                        {
                            // Each service point has its own try, so one failing server still lets
                            // the others update; the outer try covers building requests and the
                            // reset.
                            try
                            {
                                // A new client per request picks up the current Proxy, so a change
                                // applies from the next request.
                                SafebrowsingApiClient client = new SafebrowsingApiClient(dataRequest.Key) { Proxy = this.Proxy };
                                DataResponse response = client.RequestData(dataRequest.Value);
                                if (response.MinDelay > minDelay) minDelay = response.MinDelay;
                                if (response.Reset)
                                {
                                    needResetDatabase = true;
                                    break;
                                }
                                foreach (DataListResponse dlResponse in response.DataLists)
                                {
                                    // All redirects of a list are fetched before it is saved; if
                                    // one fails, this list and the rest of this response are
                                    // skipped and the failure is counted.
                                    List<RedirectResponse> redirectResponses = new List<RedirectResponse>();
                                    foreach (var redirectUrl in dlResponse.RedirectUrls)
                                    {
                                        redirectResponses.Add(client.RequestRedirectData(redirectUrl));
                                    }
                                    // Stopping here drops the fetched data for this list instead
                                    // of saving it.
                                    if (!m_IsStarted) return;
                                    m_SafebrowsingDao.SaveApiResponse(dlResponse, redirectResponses);
                                    OnSafebrowsingListUpdated(dlResponse.List);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Error doing maintenance: {0}", ex);
                                m_ErrorState.ErrorsCount++;
                                m_ErrorState.LastErrorTime = DateTime.Now;
                                // When the source exception is not a WebException, LastError
                                // becomes null; the failure still counts but does not force
                                // GetWaitPeriod over a server MinDelay.
                                m_ErrorState.LastError = Utils.GetSourceException(ex) as WebException;
                            }
                        }
                        if (needResetDatabase)
                        {
                            m_SafebrowsingDao.Reset();
                            // Skipping the error check and the wait starts the next pass at once,
                            // so the lists are downloaded again into the emptied database.
                            continue;
                        }

                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Fatal error during maintenance: {0}", ex);
                        m_ErrorState.ErrorsCount++;
                        m_ErrorState.LastErrorTime = DateTime.Now;
                        m_ErrorState.LastError = Utils.GetSourceException(ex) as WebException;
                    }
                }
                // A pass in which no request failed ends the run of consecutive errors.
                if (m_ErrorState.ErrorsCount == errorsCount)
                {
                    m_ErrorState.Clean();
                    m_ErrorState.LastError = null;
                }
                // The server's MinDelay in seconds is used only when it is nonzero and no
                // WebException is pending from this pass. Otherwise GetWaitPeriod chooses the
                // period. For example, MinDelay 1800 waits 30 minutes.
                m_StopEvent.WaitOne(minDelay == 0 || m_ErrorState.LastError != null
                    ? GetWaitPeriod()
                    : new TimeSpan(0, 0, minDelay), false);
            }
        }

        /// <summary>
        /// Create data requests for Safebrowsing service
        /// </summary>
        /// <returns></returns>
        Dictionary<SafebrowsingApiServicePoint, DataRequest> CreateDataRequests()
        {
            // Groups lists by service point, using the default point for lists without one. For
            // example, two lists with no point and one with its own give two requests, the default
            // one holding two list entries.
            Dictionary<SafebrowsingApiServicePoint, DataRequest> dataRequests = new Dictionary<SafebrowsingApiServicePoint, DataRequest>();
            foreach (var list in this.Lists)
            {
                List<int> addNumbers = m_SafebrowsingDao.GetAddChunksNumbers(list);
                List<int> subNumbers = m_SafebrowsingDao.GetSubChunksNumbers(list);
                SafebrowsingApiServicePoint servicePoint = list.ApiServicePoint ?? m_DefaultApiServicePoint;
                if (!dataRequests.ContainsKey(servicePoint))
                {
                    dataRequests.Add(servicePoint, new DataRequest());
                }
                dataRequests[servicePoint].AddDataListRequest(list, addNumbers, subNumbers);
            }
            return dataRequests;
        }

        /// <summary>
        /// Get wait period after error occured
        /// </summary>
        /// <returns></returns>
        TimeSpan GetWaitPeriod()
        {
            // With no counted errors the default period applies. Otherwise a status code with its
            // own interval wins; failing that, ErrorIntervals is indexed by the error count. With
            // three intervals, ErrorsCount 1 gives index 0, and both 3 and 5 give index 2.
            if (m_ErrorState.ErrorsCount == 0)
                return m_MaintenancePolicy.DefaultRequestPeriod;
            int statusCode = Utils.GetStatusCode(m_ErrorState.LastError);
            if (m_MaintenancePolicy.StatusIntervals.ContainsKey(statusCode))
            {
                // Clears the error once its status code has chosen the interval; ErrorsCount is
                // kept.
                m_ErrorState.LastError = null;
                return m_MaintenancePolicy.StatusIntervals[statusCode];
            }
            else if (m_MaintenancePolicy.ErrorIntervals.Length < m_ErrorState.ErrorsCount)
                return m_MaintenancePolicy.ErrorIntervals[m_MaintenancePolicy.ErrorIntervals.Length - 1];
            else
                return m_MaintenancePolicy.ErrorIntervals[m_ErrorState.ErrorsCount - 1];
        }

        /// <summary>
        /// Start
        /// </summary>
        public void Start()
        {
            // The lock makes a second Start a no-op and keeps Start and Stop from interleaving.
            lock (m_SyncRoot)
            {
                if (m_IsStarted) return;
                m_IsStarted = true;
                // A Stop during a download can leave the event signalled, as the worker then
                // returns without waiting on it.
                m_StopEvent.Reset();
                m_WorkerThread = new Thread(DoWorkLoop) { IsBackground = true };
                m_WorkerThread.Start();
            }
        }

        /// <summary>
        /// Stop
        /// </summary>
        public void Stop()
        {
            lock (m_SyncRoot)
            {
                if (!m_IsStarted) return;
                m_IsStarted = false;
                m_StopEvent.Set(); // interrupt worker thread
                // Join blocks, with the lock held, until the worker leaves its loop, so Start and
                // IsStarted callers on other threads wait too.
                m_WorkerThread.Join(); // waiting for complete thread
            }
        }

        /// <summary>
        /// Check is app started
        /// </summary>
        public bool IsStarted
        {
            get
            {
                lock (m_SyncRoot)
                {
                    return m_IsStarted;
                }
            }
        }

        /// <summary>
        /// Dispose instance
        /// </summary>
        public void Dispose()
        {
            // Stop runs first so the worker has finished with the event before it is closed.
            this.Stop();
            m_StopEvent.Close();
        }

        #endregion

    }

}
