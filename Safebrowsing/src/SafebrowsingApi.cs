/*
 * Answers whether a URL is in Safebrowsing lists and keeps a MaintenanceWorker updating the local
 * database that the answers come from. For each host key of the URL, a lookup checks the cache,
 * then the hash entries stored by the DAO, then confirms with full hashes. These are reused from
 * storage while fresh and are otherwise fetched from the service and saved. The cache is cleared
 * whenever the worker reports an updated list. Lookup failures count toward back-off mode, in
 * which lookups answer "not found" without work; a completed full-hash check leaves back-off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Net;

namespace Safebrowsing
{
    /// <summary>
    /// Provides functionality for work with Safebrowsing lookup.
    /// </summary>
    public class SafebrowsingApi : IDisposable
    {

        #region fields

        /// <summary>
        /// Guards the back-off flag and m_ErrorState, which lookups on any thread update.
        /// </summary>
        private readonly object m_SyncRoot = new object();
        private readonly SafebrowsingDao m_SafebrowsingDao;
        private readonly BackoffPolicy m_BackoffPolicy;
        /// <summary>
        /// Counts lookup failures, apart from the maintenance worker's own error state.
        /// </summary>
        private readonly ErrorState m_ErrorState = new ErrorState();

        /// <summary>
        /// Maps a lookup key and a host key to a list id or EMPTY_LIST_ID; cleared whenever the
        /// worker saves a list.
        /// </summary>
        private readonly SafebrowsingApiCache m_Cache = new SafebrowsingApiCache();
        private readonly SafebrowsingApiServicePoint m_DefaultApiServicePoint;

        private readonly MaintenanceWorker m_MaintenanceWorker;

        private bool m_IsBackoffMode;
        #endregion

        #region properties

        /// <summary>
        /// The lock is re-entered when this is read inside OnExceptionOccured, which Monitor
        /// allows.
        /// </summary>
        public bool BackoffMode
        {
            get
            {
                lock (m_SyncRoot)
                {
                    return m_IsBackoffMode;
                }
            }
            private set
            {
                lock (m_SyncRoot)
                {
                    m_IsBackoffMode = value;
                }
            }
        }
        /// <summary>
        /// A stored full hash is reused only while its list was updated more recently than this.
        /// </summary>
        public TimeSpan MaxAgeOfData { get; set; }
        /// <summary>
        /// Passed through to the maintenance worker, whose clients send their requests with it.
        /// </summary>
        public IWebProxy Proxy
        {
            get { return m_MaintenanceWorker.Proxy; }
            set { m_MaintenanceWorker.Proxy = value; }
        }
        public bool IsStarted
        {
            get
            {
                return m_MaintenanceWorker.IsStarted;
            }
        }

        #endregion

        #region constructors

        /// <summary>
        /// Null policies make the other constructor fall back to a new MaintenancePolicy and
        /// BackoffPolicy.
        /// </summary>
        public SafebrowsingApi(
            string databaseLocation,
            string apiKey,
            string applicationVersion,
            IEnumerable<SafebrowsingList> lists)
            : this(
                databaseLocation,
                apiKey,
                applicationVersion,
                lists,
                null,
                null,
                new DbMaintenancePolicy())
        {
        }
        public SafebrowsingApi(
            string databaseLocation,
            string apiKey,
            string applicationVersion,
            IEnumerable<SafebrowsingList> lists,
            MaintenancePolicy maintenancePolicy,
            BackoffPolicy backoffPolicy,
            DbMaintenancePolicy dbMaintenancePolicy)
        {
            if (databaseLocation == null) throw new ArgumentNullException("databaseLocation");
            if (apiKey == null) throw new ArgumentNullException("apiKey");
            if (applicationVersion == null) throw new ArgumentNullException("applicationVersion");
            if (lists == null) throw new ArgumentNullException("lists");

            // The worker writes to this DAO while lookups read from it.
            this.m_SafebrowsingDao = new SafebrowsingDao(databaseLocation, dbMaintenancePolicy);

            this.m_DefaultApiServicePoint = SafebrowsingApiServicePoint.CreateDefaultServicePoint(apiKey, applicationVersion);

            this.m_MaintenanceWorker = new MaintenanceWorker(
                maintenancePolicy != null ? maintenancePolicy : new MaintenancePolicy(),
                this.m_SafebrowsingDao,
                this.m_DefaultApiServicePoint,
                lists);

            this.m_BackoffPolicy = backoffPolicy != null ? backoffPolicy : new BackoffPolicy();

            this.MaxAgeOfData = Constants.MAX_AGE_OF_DATA;
            // Subscribing here lets each saved list clear the cache before the event is passed on.
            this.m_MaintenanceWorker.SafebrowsingListUpdated += OnSafebrowsingListUpdated;
        }

        #endregion

        #region methods

        /// <summary>
        /// Start maintenance worker
        /// </summary>
        public void Start()
        {
            // Lookups do not depend on the worker running; they use whatever data is already
            // stored.
            this.m_MaintenanceWorker.Start();
        }

        /// <summary>
        /// Stop maintenance worker
        /// </summary>
        public void Stop()
        {
            this.m_MaintenanceWorker.Stop();
        }

        /// <summary>
        /// Checks URL against the loaded Safebrowsing lists.
        /// </summary>
        /// <param name="uri">The URL to verify.</param>
        /// <param name="list">list</param>
        /// <returns>true if uri in list, else false</returns>
        public bool LookupUrl(Uri uri, SafebrowsingList list)
        {
            // In back-off the lookup answers "not listed" without touching the cache, the database
            // or the service.
            if (CheckBackoffMode()) return false;

            try
            {
                // Answers are cached for this URL in this list alone.
                string cacheKey = uri.AbsoluteUri + " " + list.ListId;
                // Host keys are tried in order, and the first confirmed match returns true.
                List<int> hostKeys = Utils.GetHostKeys(uri);

                foreach (int hostKey in hostKeys)
                {
                    // The cache maps the lookup and host key to a list id. EMPTY_LIST_ID means
                    // "known not listed", so the lookup goes on to the next host key.
                    int? cachedListId = m_Cache.GetItem(cacheKey, hostKey);
                    if (cachedListId != null && cachedListId.Value == SafebrowsingApiCache.EMPTY_LIST_ID)
                        continue;
                    if (cachedListId != null && cachedListId.Value == list.ListId)
                        return true;

                    // These are the stored entries of this list for the host key; having none
                    // caches the key as not listed.
                    List<UrlHashEntry> entries = m_SafebrowsingDao.FindUrlHashes(hostKey, list);

                    if (entries == null || entries.Count == 0)
                    {
                        m_Cache.AddItem(cacheKey, hostKey, SafebrowsingApiCache.EMPTY_LIST_ID);
                        continue;
                    }

                    // May call the service for full hashes, so a network error here lands in the
                    // catch below.
                    UrlHashEntry entry = LookupFullHash(uri, entries);
                    m_Cache.AddItem(cacheKey, hostKey, entry == null ? SafebrowsingApiCache.EMPTY_LIST_ID : list.ListId);
                    if (entry != null) return true;
                }

            }
            catch (Exception ex)
            {
                // Every failure, including DAO and network errors, counts toward back-off and is
                // reported as not listed.
                Logger.Warn("Error lookuping url: {0}", ex);
                OnExceptionOccured();
            }
            return false;
        }

        /// <summary>
        /// Checks URL against the loaded Safebrowsing lists.
        /// </summary>
        /// <param name="uri">The URL to verify.</param>
        /// <param name="lists">List of Safebrowsing list which should checked</param>
        /// <returns>null if not found, else Safebrowsing list</returns>
        public SafebrowsingList LookupUrl(Uri uri, List<SafebrowsingList> lists)
        {
            if (CheckBackoffMode()) return null;

            try
            {
                // Answers are cached for this URL in these lists alone.
                string cacheKey = uri.AbsoluteUri + " " + string.Join(",", lists.Select(item => item.ListId));
                List<int> hostKeys = Utils.GetHostKeys(uri);

                foreach (int hostKey in hostKeys)
                {
                    int? cachedListId = m_Cache.GetItem(cacheKey, hostKey);
                    if (cachedListId != null && cachedListId.Value == SafebrowsingApiCache.EMPTY_LIST_ID)
                        continue;
                    if (cachedListId != null)
                    {
                        SafebrowsingList cachedList = SafebrowsingList.GetListById(cachedListId.Value);
                        // A cached id that is not among the requested lists falls through to the
                        // database query.
                        if (lists.Contains(cachedList))
                            return cachedList;
                    }

                    // Gets entries from all the given lists at once; each carries the list it came
                    // from, and a hit returns that list.
                    List<UrlHashEntry> entries = m_SafebrowsingDao.FindUrlHashes(hostKey, lists);

                    if (entries != null && entries.Count > 0)
                    {
                        UrlHashEntry entry = LookupFullHash(uri, entries);
                        m_Cache.AddItem(cacheKey, hostKey, entry == null ? SafebrowsingApiCache.EMPTY_LIST_ID : entry.List.ListId);
                        if (entry != null) return entry.List;
                    }
                    // After a hit this line is not reached. After a miss EMPTY_LIST_ID is written
                    // again, which is harmless.
                    m_Cache.AddItem(cacheKey, hostKey, SafebrowsingApiCache.EMPTY_LIST_ID);
                }

            }
            catch (Exception ex)
            {
                Logger.Warn("Error lookuping url: {0}", ex);
                OnExceptionOccured();
                return null;
            }
            return null;
        }

        /// <summary>
        /// Search hash values in entries
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="entries"></param>
        /// <returns></returns>
        UrlHashEntry LookupFullHash(Uri uri, IEnumerable<UrlHashEntry> entries)
        {
            // Entries are tried in order, and the first one whose full hash matches is returned.
            List<string> expressions = Utils.GetHashedSuffixPrefixExpressions(uri, 4, 4);
            foreach (var entry in entries)
            {
                if (LookupFullHash(expressions, entry))
                {
                    // Any finished check, hit or miss, clears the error state and leaves back-off,
                    // so one successful lookup ends back-off early.
                    CleanErrorState();
                    return entry;
                }
            }
            CleanErrorState();
            return null;
        }

        bool LookupFullHash(IEnumerable<string> expressions, UrlHashEntry entry)
        {
            // A missing prefix falls back to the host key as eight upper-case hex digits; for
            // example, host key 6699 gives "00001A2B".
            string prefix = entry.Prefix ?? entry.HostKey.ToString("X").PadLeft(8, '0');
            foreach (var expression in expressions)
            {
                // Each expression that starts with the prefix calls GetFullHashes, and a hit needs
                // an exact match with one of the returned hashes.
                if (expression.StartsWith(prefix))
                {
                    IEnumerable<string> serverFullHashes = GetFullHashes(prefix, entry);
                    if (serverFullHashes != null)
                    {
                        //find server full hash for local full hash
                        if (serverFullHashes.Any(hash => hash == expression))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        void CleanErrorState()
        {
            if (m_ErrorState.ErrorsCount > 0) m_ErrorState.Clean();
            if (BackoffMode) BackoffMode = false;
        }

        /// <summary>
        /// Get full hashes
        /// </summary>
        /// <param name="prefix"></param>
        /// <param name="entry"></param>
        /// <returns></returns>
        IEnumerable<string> GetFullHashes(string prefix, UrlHashEntry entry)
        {
            // For example, with MaxAgeOfData of 45 minutes, a list updated 30 minutes ago reuses
            // entry.Hashes, while one updated 50 minutes ago goes to the service.
            if (!string.IsNullOrEmpty(entry.FullHash))
            {
                DateTime listUpdateTime = m_SafebrowsingDao.GetTimeUpdated(entry.List);
                TimeSpan difTime = DateTime.Now.Subtract(listUpdateTime);
                if (difTime < MaxAgeOfData)
                {
                    return entry.Hashes;
                }
            }
            // A list without its own service point asks the default one.
            var apiServicePoint = entry.List.ApiServicePoint ?? m_DefaultApiServicePoint;

            SafebrowsingApiClient client = new SafebrowsingApiClient(apiServicePoint);

            HashResponse response = client.RequestHash(new HashRequest(prefix));

            // No usable answer gives null, which LookupFullHash treats as no match.
            if (response == null || response.HashResponseEntries == null || response.HashResponseEntries.Count == 0)
                return null;
            foreach (HashResponseEntry hrEntry in response.HashResponseEntries)
            {
                // Only the answer for this entry's list and add chunk counts.
                if (hrEntry.AddChunkNumber == entry.ChunkNumber && hrEntry.List == entry.List && hrEntry.Hashes != null)
                {
                    // The joined hashes are saved only when they differ from the stored FullHash,
                    // so a repeated answer writes nothing.
                    string fullHash = string.Join(string.Empty, hrEntry.Hashes);
                    if (fullHash != entry.FullHash)
                        m_SafebrowsingDao.SaveHash(entry.List, entry.ChunkNumber, entry.HostKey, entry.Prefix, fullHash);
                    return hrEntry.Hashes;
                }
            }
            return null;
        }

        /// <summary>
        /// This returns true while the back-off window has not elapsed. Once BackoffTimeout has
        /// passed since the last error, the count resets. The interval is ErrorIntervals indexed by
        /// the errors counted in back-off and clamped to its last entry.
        /// </summary>
        bool CheckBackoffMode()
        {
            // Quick check before taking the lock.
            if (!BackoffMode) return false;
            lock (m_SyncRoot)
            {
                DateTime currTime = DateTime.Now;
                if (currTime.Subtract(m_ErrorState.LastErrorTime) > m_BackoffPolicy.BackoffTimeout)
                {
                    m_ErrorState.Clean();
                }
                // With three intervals, ErrorsCount 1 picks the second entry and 4 the third. If
                // that interval is 30 seconds and the last error was 10 seconds ago, the lookup is
                // skipped.
                TimeSpan span = m_ErrorState.ErrorsCount >= m_BackoffPolicy.ErrorIntervals.Length ?
                    m_BackoffPolicy.ErrorIntervals[m_BackoffPolicy.ErrorIntervals.Length - 1] :
                    m_BackoffPolicy.ErrorIntervals[m_ErrorState.ErrorsCount];
                return DateTime.Now.Subtract(
                    m_ErrorState.LastErrorTime) < span;
            }
        }

        void OnExceptionOccured()
        {
            lock (m_SyncRoot)
            {
                if (BackoffMode)
                {
                    // Errors in back-off raise the count and restart the window, moving to longer
                    // intervals.
                    m_ErrorState.ErrorsCount++;
                    m_ErrorState.LastErrorTime = DateTime.Now;
                    return;
                }
                // Errors count while each comes within ErrorsTimeout seconds of the one before;
                // back-off starts at ErrorsCountToEnterBackoffMode of them. Entering back-off
                // resets the count to 0, the index of the first back-off interval.
                if (DateTime.Now.Subtract(m_ErrorState.LastErrorTime) > new TimeSpan(0, 0, m_BackoffPolicy.ErrorsTimeout))
                    m_ErrorState.ErrorsCount = 0;
                // Take ErrorsTimeout 10 and ErrorsCountToEnterBackoffMode 3. Errors at 0, 5 and 9
                // seconds enter back-off on the third, while errors at 0 and 20 seconds restart
                // the count at 1.
                m_ErrorState.ErrorsCount++;
                m_ErrorState.LastErrorTime = DateTime.Now;
                if (m_ErrorState.ErrorsCount >= m_BackoffPolicy.ErrorsCountToEnterBackoffMode)
                {
                    m_ErrorState.ErrorsCount = 0;
                    BackoffMode = true;
                }
            }
        }

        public void Dispose()
        {
            // Stops the worker thread and closes its event.
            m_MaintenanceWorker.Dispose();
        }

        #endregion

        #region events

        public event EventHandler<SafebrowsingListUpdatedEventArgs> SafebrowsingListUpdated;

        #endregion

        #region event handlers

        void OnSafebrowsingListUpdated(object sender, SafebrowsingListUpdatedEventArgs e)
        {
            // Cached answers may be outdated by the new data, so they are dropped before
            // subscribers hear of it; this runs on the worker thread.
            m_Cache.Clear();
            var eh = SafebrowsingListUpdated;
            if (eh != null) eh(this, new SafebrowsingListUpdatedEventArgs(e.List));
        }

        #endregion

    }
}
