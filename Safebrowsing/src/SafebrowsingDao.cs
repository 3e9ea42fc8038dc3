namespace Safebrowsing {

    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.IO;
    using Safebrowsing.Properties;
    using System.Threading;

    /// <summary>
    /// Represents interface for local safebrowsing database.
    /// </summary>
    /// <remarks>
    /// This interface allows to access and update local safebrowsing database.
    /// </remarks>
    public class SafebrowsingDao : IDisposable {

        /// <summary>
        /// ADO.NET connection string
        /// </summary>
        private readonly string m_ConnectionString;

        /// <summary>
        /// Database file location
        /// </summary>
        private readonly string m_DatabaseLocation;

        /// <summary>
        /// Database writers and readers lock
        /// </summary>
        private readonly ReaderWriterLock m_Lock = new ReaderWriterLock();

        /// <summary>
        /// Database Maintenance policy
        /// </summary>
        private readonly DbMaintenancePolicy m_DbMaintenancePolicy;

        /// <summary>
        /// Database maintenance timer
        /// </summary>
        private readonly Timer m_DbMaintenanceTimer;

        /// <summary>
        /// Gets time of last DB activity
        /// </summary>
        private DateTime m_LastActivityTime = DateTime.Now;

        /// <summary>
        /// Lock for LastActivityTime
        /// </summary>
        private readonly object m_SyncRoot = new object();
        

        /// <summary>
        /// Initializes a new instance of the <see cref="SafebrowsingDao"/> class.
        /// </summary>
        /// <param name="databaseLocation">Local database location.</param>
        /// <param name="dbMaintenancePolicy">Database maintenance policy</param>
        public SafebrowsingDao(string databaseLocation, DbMaintenancePolicy dbMaintenancePolicy) {

            // The database must exist at the expected schema before the maintenance timer starts.
            // An unreadable or outdated file is upgraded or recreated in the step below.
            Logger.Info("Initializing SafeBrowsingDao. Database location is: {0}", databaseLocation);
            
            // Store database maintenance policy
            m_DbMaintenancePolicy = dbMaintenancePolicy;

            // Store file location
            m_DatabaseLocation = databaseLocation;

            // Make ADO.NET connection string
            m_ConnectionString = string.Format("Data Source={0}", databaseLocation);

            // Defaults
            WriteTimeout = Constants.DB_WRITE_TIMEOUT;
            // Timeouts are in milliseconds. Writers wait up to one minute for the lock, while
            // readers wait 25 ms and then give up.
            ReadTimeout = Constants.DB_READ_TIMEOUT;

            // If there is useful data in the database?
            if (File.Exists(databaseLocation)) {
                // check database version
                CheckDatabaseForUpdate();
            }
            else
            {
                // create empty database
                CreateDatabase();
            }

            // Database maintenance
            if (dbMaintenancePolicy != null) {
                // The first tick comes one full period after construction, then one every period.
                // The database has already been created or upgraded by then, so the status row the
                // callback reads exists.
                m_DbMaintenanceTimer = new Timer(OnMaintenanceTimerCallback, null, dbMaintenancePolicy.DbMaintenanceTimerPeriod, dbMaintenancePolicy.DbMaintenanceTimerPeriod);
            }

            Logger.Info("SafebrowsingDao has been initialized successfully.");

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SafebrowsingDao"/> class.
        /// </summary>
        /// <param name="databaseLocation">Local database location.</param>
        public SafebrowsingDao(string databaseLocation) : this(databaseLocation, null) {
        }

        
        /// <summary>
        /// Timeout for write operations on the database
        /// </summary>
        public int WriteTimeout {
            get;
            set;
        }

        /// <summary>
        /// Timeout for readeing database.
        /// Short, to keep page from loading unavailing long.
        /// </summary>
        public int ReadTimeout {
            get;
            set;
        }
        
        /// <summary>
        /// Gets time of last DB activity
        /// </summary>
        private DateTime LastActivityTime {
            get {
                // DateTime is 64 bits wide and is read and written from the timer thread and
                // caller threads. The lock keeps a read from seeing a half-written value.
                lock (m_SyncRoot) {
                    return m_LastActivityTime;
                }
            }
            set {
                lock (m_SyncRoot) {
                    m_LastActivityTime = value;
                }
            }
        }
        
        /// <summary>
        /// Gets database status records
        /// </summary>
        private DatabaseStatus Status {
            get {
                
                using (SQLiteConnection oConnection = new SQLiteConnection(m_ConnectionString)) {
                    oConnection.Open();

                    using (SQLiteCommand oCommand = oConnection.CreateCommand()) {
                        oCommand.CommandText = Resources.Sql_SelectStatus;
                        using (SQLiteDataReader oReader = oCommand.ExecuteReader()) {
                            if (oReader.Read()) {
                                string sSchemaVersion = oReader.GetString(0);
                                DateTime dLastReindexTime = oReader.GetDateTime(1);
                                DateTime dLastVacuumTime = oReader.GetDateTime(2);
                                return new DatabaseStatus(sSchemaVersion, dLastVacuumTime, dLastReindexTime);
                            }
                            else {
                                // An empty status table makes both maintenance and the version
                                // check fail. During the version check this leads to the database
                                // being recreated.
                                throw new ApplicationException("Database status table is empty");
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Saves the API response to the local database.
        /// </summary>
        /// <param name="dataListResponse">Response to save.</param>
        /// <param name="redirectResponses">Redirect responses to safe.</param>
        public void SaveApiResponse(DataListResponse dataListResponse, IEnumerable<RedirectResponse> redirectResponses) {
            Logger.Info("Saving api response for list {0}", dataListResponse.List.Name);

            // The lock is taken before the try so the finally never releases a lock this thread
            // does not hold. If the lock is not granted within WriteTimeout, ReaderWriterLock
            // throws ApplicationException and nothing is saved.
            m_Lock.AcquireWriterLock(WriteTimeout);

            // Every delete and insert below shares one transaction. If any step throws before
            // Commit, disposing the transaction rolls everything back, so a response is stored
            // completely or not at all.
            try {
                // Open ADO.NET connection
                using (SQLiteConnection oConnection = new SQLiteConnection(m_ConnectionString)) {
                    oConnection.Open();

                    // Start transaction
                    using (SQLiteTransaction oTransaction = oConnection.BeginTransaction()) {
                        // Delete all marked chunks from the database
                        foreach (int iChunkNumber in dataListResponse.AddChunksToDelete) {
                            // Deletions run before inserts. A chunk number that is both deleted
                            // and re-sent in the same response therefore ends up stored.
                            DeleteAddChunk(dataListResponse.List, iChunkNumber, oTransaction);
                        }
                        foreach (int iChunkNumber in dataListResponse.SubChunksToDelete) {
                            DeleteSubChunk(dataListResponse.List, iChunkNumber, oTransaction);
                        }

                        // Insert all add and sub chunks to the database
                        foreach (RedirectResponse oRedirectResponse in redirectResponses) {

                            // Save add chunks
                            foreach (Chunk oChunk in oRedirectResponse.AddChunks) {
                                SaveAddChunk(dataListResponse.List, oChunk, oTransaction);
                            }

                            // Save sub chunks
                            foreach (Chunk oChunk in oRedirectResponse.SubChunks) {
                                SaveSubChunk(dataListResponse.List, oChunk, oTransaction);
                            }
                        }


                        // Save list meta-info
                        ExecuteNonQuery(
                            Resources.Sql_InsertList, oTransaction,
                            "list_id", dataListResponse.List.ListId,
                            "list_name", dataListResponse.List.Name,
                            "time_updated", new DateTime(2000, 1, 1));
                        // The list row is first inserted with the same placeholder date that
                        // GetTimeUpdated uses, then stamped with the current time. Both statements
                        // are part of the response's transaction, so a failed save keeps the
                        // earlier time.
                        ExecuteNonQuery(
                            Resources.Sql_SaveList, oTransaction,
                            "list_id", dataListResponse.List.ListId,
                            "time_updated", DateTime.Now);

                        // Commit transaction
                        oTransaction.Commit();
                    }
                }
            }
            finally {
                m_Lock.ReleaseWriterLock();
            }

            Logger.Info("Api response for list {0} has been saved successfully", dataListResponse.List.Name);
        }

        /// <summary>
        /// Gets list of add chunks stored in database.
        /// </summary>
        /// <param name="list">List to get chnuks from.</param>
        /// <returns></returns>
        public List<int> GetAddChunksNumbers(SafebrowsingList list) {

            // This read takes the writer lock, not a reader lock. While it runs, lookups and
            // SaveHash give up after ReadTimeout, and this call itself may wait up to
            // WriteTimeout.
            m_Lock.AcquireWriterLock(WriteTimeout);

            try {
                List<int> oChunkNumbers = new List<int>();
                using (SQLiteConnection oConnection = new SQLiteConnection(m_ConnectionString)) {
                    oConnection.Open();

                    using (SQLiteCommand oCommand = oConnection.CreateCommand()) {
                        oCommand.CommandText = Resources.Sql_SelectAddChunksNumbers;

                        // Set parameters
                        oCommand.Parameters.Add(new SQLiteParameter("list_id", list.ListId));


                        using (SQLiteDataReader oReader = oCommand.ExecuteReader()) {
                            while (oReader.Read()) {
                                oChunkNumbers.Add(
                                    oReader.GetInt32(0)
                                );
                            }
                        }
                    }
                }

                // Update LastActivityTime
                LastActivityTime = DateTime.Now;

                return oChunkNumbers;
            }
            finally {
                m_Lock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Gets list of sub chunks stored in database
        /// </summary>
        /// <param name="list">List to get chunks from</param>
        /// <returns></returns>
        public List<int> GetSubChunksNumbers(SafebrowsingList list) {
            // Same locking as GetAddChunksNumbers: writer lock, waits up to WriteTimeout, and
            // blocks lookups while held.
            m_Lock.AcquireWriterLock(WriteTimeout);

            try {
                List<int> oChunkNumbers = new List<int>();
                using (SQLiteConnection oConnection = new SQLiteConnection(m_ConnectionString)) {
                    oConnection.Open();

                    using (SQLiteCommand oCommand = oConnection.CreateCommand()) {
                        oCommand.CommandText = Resources.Sql_SelectSubChunksNumbers;

                        // Set parameters
                        oCommand.Parameters.Add(new SQLiteParameter("list_id", list.ListId));


                        using (SQLiteDataReader oReader = oCommand.ExecuteReader()) {
                            while (oReader.Read()) {
                                oChunkNumbers.Add(
                                    oReader.GetInt32(0)
                                );
                            }
                        }
                    }
                }

                // Update LastActivityTime
                LastActivityTime = DateTime.Now;

                return oChunkNumbers;
            }
            finally {
                m_Lock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Finds the url hashes with specified host key in database.
        /// </summary>
        /// <param name="hostKey">The host key.</param>
        /// <param name="lists">Lists in which search.</param>
        /// <returns></returns>
        public List<UrlHashEntry> FindUrlHashes(int hostKey, List<SafebrowsingList> lists) {
            Logger.Verbose("SafebrowsingDao.FindUrlHashes({0}, {1} lists)", hostKey, lists.Count);

            // Acquire lock
            try {
                // Lookups wait at most ReadTimeout for the lock. While a writer holds it (a save,
                // Reset, Reindex or Vacuum), this returns null rather than an empty list, so
                // callers must treat null as "could not check".
                m_Lock.AcquireReaderLock(ReadTimeout);
            }
            catch {
                Logger.Verbose("Cannot acquire reader lock, returning empty response");
                return null;
            }

            try {

                List<UrlHashEntry> oHashEntries = new List<UrlHashEntry>();

                using (SQLiteConnection oConnection = new SQLiteConnection(m_ConnectionString)) {

                    oConnection.Open();

                    using (SQLiteCommand oCommand = oConnection.CreateCommand()) {

                        oCommand.CommandText = Resources.Sql_SelectUrlHashEntriesWithListId;

                        // Accept parameters
                        oCommand.Parameters.Add(new SQLiteParameter("host_key", hostKey));

                        // Prepare a querty for executing
                        oCommand.Prepare();

                        // Looking for chunk data with specified hash prefixes and host key
                        using (SQLiteDataReader oReader = oCommand.ExecuteReader()) {
                            while (oReader.Read()) {
                                int iChunkNumber = oReader.GetInt32(0);
                                // A stored entry may lack a full hash, a prefix, or both, so NULL
                                // columns become null strings rather than throwing from GetString.
                                string sFullHash = oReader.IsDBNull(1) ? null : oReader.GetString(1);
                                string sPrefix = oReader.IsDBNull(2) ? null : oReader.GetString(2);
                                int iListId = oReader.GetInt32(3);

                                SafebrowsingList oList = SafebrowsingList.GetListById(iListId);
                                // The query matches the host key in every list. Rows whose list id
                                // is unknown to SafebrowsingList, or whose list is not among the
                                // requested ones, are dropped here.
                                if (oList != null && lists.Contains(oList)) {
                                    oHashEntries.Add(new UrlHashEntry(iChunkNumber, hostKey, sPrefix, sFullHash, oList));
                                }
                            }
                        }
                    }

                    // Update LastActivityTime
                    LastActivityTime = DateTime.Now;
                }

                Logger.Verbose("Found {0} entries for the host key {1}", oHashEntries.Count, hostKey);

                return oHashEntries;
            }
            finally {
                // Release lock
                m_Lock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Finds the url hashes with specified host key in database.
        /// </summary>
        /// <param name="hostKey">The host key.</param>
        /// <param name="list">List in which search.</param>
        /// <returns></returns>
        public List<UrlHashEntry> FindUrlHashes(int hostKey, SafebrowsingList list) {
            Logger.Verbose("SafebrowsingDao.FindUrlHashes({0},{1})", list.Name, hostKey);
            // Acquire lock
            try {
                m_Lock.AcquireReaderLock(ReadTimeout);
            }
            catch {
                Logger.Verbose("Cannot acquire reader lock, returning empty response");
                return null;
            }

            try {

                List<UrlHashEntry> oHashEntries = new List<UrlHashEntry>();

                using (SQLiteConnection oConnection = new SQLiteConnection(m_ConnectionString)) {

                    oConnection.Open();

                    using (SQLiteCommand oCommand = oConnection.CreateCommand()) {

                        oCommand.CommandText = Resources.Sql_SelectUrlHashEntries;

                        // Accept parameters
                        oCommand.Parameters.Add(new SQLiteParameter("list_id", list.ListId));
                        oCommand.Parameters.Add(new SQLiteParameter("host_key", hostKey));

                        // Prepare a querty for executing
                        oCommand.Prepare();

                        // Looking for chunk data with specified hash prefixes and host key
                        using (SQLiteDataReader oReader = oCommand.ExecuteReader()) {
                            while (oReader.Read()) {
                                int iChunkNumber = oReader.GetInt32(0);
                                string sFullHash = oReader.IsDBNull(1) ? null : oReader.GetString(1);
                                string sPrefix = oReader.IsDBNull(2) ? null : oReader.GetString(2);

                                // The list is filtered in SQL by list_id, so every row belongs to
                                // the given list and no GetListById check is needed.
                                oHashEntries.Add(new UrlHashEntry(iChunkNumber, hostKey, sPrefix, sFullHash, list));
                            }
                        }
                    }

                    // Update LastActivityTime
                    LastActivityTime = DateTime.Now;
                }

                Logger.Verbose("Found {0} entries in list {1} for host key {2}", oHashEntries.Count, list.Name, hostKey);

                return oHashEntries;
            }
            finally {
                // Release lock
                m_Lock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Saves a full hash to the DB.
        /// </summary>
        /// <param name="list">Safebrowsing list which generates saved full-hash.</param>
        /// <param name="chunkNumber">The chunk number.</param>
        /// <param name="hostKey">The host key.</param>
        /// <param name="prefix">The prefix.</param>
        /// <param name="fullHash">The full hash.</param>
        public void SaveHash(SafebrowsingList list, int chunkNumber, int hostKey, string prefix, string fullHash) {
            Logger.Verbose("SafebrowsingDao.SaveHash({0},{1},{2},{3})", list.Name, hostKey, prefix, fullHash);

            try {
                // Caching a full hash gives up when the lock is not granted within ReadTimeout. In
                // that case the hash is silently not stored and no error reaches the caller.
                m_Lock.AcquireReaderLock(ReadTimeout);
            }
            catch {
                Logger.Verbose("Cannot acquire reader lock, do not saving this full hash");
                return;
            }

            try {
                using (SQLiteConnection oConnection = new SQLiteConnection(m_ConnectionString)) {
                    oConnection.Open();

                    // A null prefix goes through its own statement rather than binding DBNull into
                    // the prefixed one.
                    if (prefix == null) {
                        ExecuteNonQuery(Resources.Sql_SaveHashPrefixNull, oConnection,
                            "hash", fullHash,
                            "list_id", list.ListId,
                            "chunk_number", chunkNumber,
                            "host_key", hostKey
                            );
                    }
                    else {
                        ExecuteNonQuery(Resources.Sql_SaveHash, oConnection,
                            "hash", fullHash,
                            "list_id", list.ListId,
                            "chunk_number", chunkNumber,
                            "host_key", hostKey,
                            "prefix", prefix
                            );
                    }
                }
            }
            finally {
                m_Lock.ReleaseReaderLock();
            }
        }
        
        /// <summary>
        /// Get list's time updated value
        /// </summary>
        /// <param name="list">List</param>
        /// <returns></returns>
        public DateTime GetTimeUpdated(SafebrowsingList list) {
            using (SQLiteConnection oConnection = new SQLiteConnection(m_ConnectionString)) {
                oConnection.Open();


                object oValue = ExecuteScalar(Resources.Sql_SelectListTimeUpdated, oConnection, "list_id", list.ListId);
                // A DBNull time writes the list row with the placeholder date 2000-01-01 and
                // returns that date. Any list that has never been saved therefore reports a time
                // far in the past.
                if (oValue == DBNull.Value) {

                    ExecuteNonQuery(Resources.Sql_InsertList, oConnection,
                        "list_id", list.ListId,
                        "list_name", list.Name,
                        "time_updated", new DateTime(2000, 1, 1));
                    return new DateTime(2000, 1, 1);
                }
                else {
                    return (DateTime)oValue;
                }
            }
        }

        /// <summary>
        /// On database maintenance timer callback
        /// </summary>
        private void OnMaintenanceTimerCallback(object state) {

            // Database maintenance policy is not specified
            if (m_DbMaintenancePolicy == null) {
                return;
            }

            // Catch any exception in database maintenance thread
            try {
                // Get database status
                DatabaseStatus oStatus = Status;

                // If database in idle for some time
                // and we haven't run reindex or vacuum task for a defined time
                // then reindex database
                if (DateTime.Now.Subtract(LastActivityTime) > m_DbMaintenancePolicy.IdleTimeBeforeReindex) {
                    // Status is read once per tick. Both checks compare against that snapshot, so
                    // reindex and vacuum can both run in the same tick, reindex first. For
                    // example, with IdleTimeBeforeReindex at 10 minutes, activity 15 minutes ago
                    // and the last reindex older than ReindexPeriod, Reindex runs.
                    if (DateTime.Now.Subtract(oStatus.LastReindexTime) > m_DbMaintenancePolicy.ReindexPeriod) {
                        Reindex();
                    }
                }

                // If database in idle for some time
                // and we haven't run reindex or vacuum task for a defined time
                // then vacuum database
                if (DateTime.Now.Subtract(LastActivityTime) > m_DbMaintenancePolicy.IdleTimeBeforeVacuum) {
                    if (DateTime.Now.Subtract(oStatus.LastVacuumTime) > m_DbMaintenancePolicy.VacuumPeriod) {
                        Vacuum();
                    }
                }
            }
            catch (Exception oException) {
                // All errors are caught and logged. An exception escaping a thread-pool timer
                // callback would end the process.
                Logger.Warn("Error in database maintenance thread: {0}", oException);
            }
        }

        /// <summary>
        /// Resets the database
        /// </summary>
        public void Reset() {
            Logger.Info("SafebrowsingDao.Reset");
            // The writer lock keeps lookups and saves out while the file is deleted and recreated.
            // From the constructor, CreateDatabase runs without the lock because no other thread
            // can use the instance yet.
            m_Lock.AcquireWriterLock(WriteTimeout);

            try {
                CreateDatabase();
            }
            finally {
                m_Lock.ReleaseWriterLock();
            }

            Logger.Info("Database has been reseted successfully");
        }

        /// <summary>
        /// Vacuums the database.
        /// </summary>
        private void Vacuum() {
            Logger.Info("SafebrowsingDao.Vacuum");
            m_Lock.AcquireWriterLock(WriteTimeout);

            try {
                using (SQLiteConnection oConnection = new SQLiteConnection(m_ConnectionString)) {
                    oConnection.Open();

                    using (SQLiteCommand oCommand = oConnection.CreateCommand()) {
                        // VACUUM cannot run inside an open transaction in SQLite, so it runs as a
                        // plain command instead of going through the ExecuteNonQuery helpers. The
                        // writer lock is held for the whole rebuild, so lookups return null until
                        // it ends.
                        oCommand.CommandText = "VACUUM";
                        oCommand.ExecuteNonQuery();
                    }

                    // Update status
                    using (SQLiteCommand oCommand = oConnection.CreateCommand()) {
                        oCommand.CommandText = Resources.Sql_UpdateStatusLastVacuumTime;
                        oCommand.ExecuteNonQuery();
                    }
                }
            }
            finally {
                m_Lock.ReleaseWriterLock();
            }

            Logger.Info("Database has been vacuumed successfully");
        }

        /// <summary>
        /// Reindex database.
        /// </summary>
        private void Reindex() {
            Logger.Info("SafebrowsingDao.Reindex");
            m_Lock.AcquireWriterLock(WriteTimeout);

            try {
                using (SQLiteConnection oConnection = new SQLiteConnection(m_ConnectionString)) {
                    oConnection.Open();

                    // This command and the status update bypass the ExecuteNonQuery helpers, so
                    // maintenance never updates LastActivityTime. Otherwise each run would reset
                    // the idle clock that decides when maintenance is due.
                    using (SQLiteCommand oCommand = oConnection.CreateCommand()) {
                        oCommand.CommandText = "REINDEX";
                        oCommand.ExecuteNonQuery();
                    }

                    // Update status
                    using (SQLiteCommand oCommand = oConnection.CreateCommand()) {
                        oCommand.CommandText = Resources.Sql_UpdateStatusLastReindexTime;
                        oCommand.ExecuteNonQuery();
                    }
                }
            }
            finally {
                m_Lock.ReleaseWriterLock();
            }

            Logger.Info("Database was reindexed successfully");
        }

        /// <summary>
        /// Checks if database schema version is outdated, and updates its schema, if necessary.
        /// </summary>
        private void CheckDatabaseForUpdate() {

            try {
                Logger.Info("Checking safebrowsing database version");

                // The catch handler below runs after this using has disposed the connection. That
                // way CreateDatabase can delete the file without this connection holding it open.
                using (SQLiteConnection oConnection = new SQLiteConnection(m_ConnectionString)) {
                    oConnection.Open();

                    // Get current database version
                    DatabaseStatus oStatus = Status;
                    Logger.Info("Database status is: {0}", oStatus);

                    Logger.Info("Database schema version is {0}. Current schema version is {1}", oStatus.SchemaVersion, Constants.SCHEMA_VERSION);

                    // Constants.SCHEMA_VERSION is the schema version this code expects. A null script
                    // means no update is needed and the database is left as it is.
                    string sUpdateScript = SafebrowsingUpdate.GetUpdateScript(oStatus.SchemaVersion, Constants.SCHEMA_VERSION);

                    if (sUpdateScript == null) {
                        return;
                    }

                    using (SQLiteCommand oCommand = oConnection.CreateCommand()) {
                        oCommand.CommandText = sUpdateScript;
                        oCommand.ExecuteNonQuery();
                    }
                }
            }
                // Catch any error in working with the database status
                // and threat it as corruption.
            catch {
                // Any failure here is treated as corruption: reading the status, an empty status
                // table, or a failing update script. The existing file is deleted and an empty
                // database is created, so all stored chunks and cached hashes are lost.
                CreateDatabase();
            }
        }

        /// <summary>
        /// Creates the database.
        /// </summary>
        private void CreateDatabase() {
            Logger.Info("Safebrowsing.CreateDatabase");

            // Remove file
            if (File.Exists(m_DatabaseLocation)) {
                Logger.Info("Database file {0} exists. Deleting it.", m_DatabaseLocation);
                // The file is removed so the creation script below always starts from an empty
                // database. Opening the connection then creates a new file.
                File.Delete(m_DatabaseLocation);
            }

            // Create new file
            using (SQLiteConnection oConnection = new SQLiteConnection(m_ConnectionString)) {
                oConnection.Open();

                using (SQLiteCommand oCommand = oConnection.CreateCommand()) {
                    oCommand.CommandText = Resources.createdb;
                    oCommand.ExecuteNonQuery();

                    // Update LastActivityTime
                    LastActivityTime = DateTime.Now;
                }
            }

            Logger.Info("Database {0} has been created", m_DatabaseLocation);
        }

        /// <summary>
        /// Arguments alternate name, value, name, value. An odd count throws
        /// IndexOutOfRangeException, a non-string name throws InvalidCastException, and a repeated
        /// name throws ArgumentException from Dictionary.Add. For example, ("list_id", 2,
        /// "chunk_number", 7) gives two entries.
        /// </summary>
        private static Dictionary<string, object> GetParameters(params object[] parameters) {

            // Get parameters from name-value pairs
            Dictionary<string, object> oParameters = new Dictionary<string, object>();
            for (int i = 0; i < parameters.Length; i += 2) {
                string sParamName = (string)parameters[i];
                object oParamValue = parameters[i + 1];
                oParameters.Add(sParamName, oParamValue);
            }
            return oParameters;
        }

        /// <summary>
        /// Executes non-query sql command in transaction.
        /// </summary>
        /// <param name="commandText">Sql statement to execute.</param>
        /// <param name="transaction">Transaction to use for executing statement.</param>
        /// <param name="parameters">Parameters in the form [name1, value1, name2, value2...]</param>
        private void ExecuteNonQuery(string commandText, SQLiteTransaction transaction, params object[] parameters) {
            
            // Get method arguments
            Dictionary<string, object> oParameters = GetParameters(parameters);

            using (SQLiteCommand oCommand = transaction.Connection.CreateCommand()) {
                oCommand.CommandText = commandText;

                // Set parameters
                foreach (KeyValuePair<string, object> oParameter in oParameters) {
                    // A parameter whose Value is null is not bound as SQL NULL in ADO.NET, so null
                    // is swapped for DBNull.Value. Every statement run here also counts as
                    // activity and postpones idle maintenance.
                    oCommand.Parameters.Add(new SQLiteParameter(oParameter.Key, oParameter.Value ?? DBNull.Value));
                }

                // Execute sql command
                oCommand.ExecuteNonQuery();

                // Update LastActivityTime
                LastActivityTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Executes non-query sql command.
        /// </summary>
        /// <param name="commandText">Sql statement to execute.</param>
        /// <param name="connection">Sql connection.</param>
        /// <param name="parameters">Parameters in the form [name1, value1, name2, value2...]</param>
        private void ExecuteNonQuery(string commandText, SQLiteConnection connection, params object[] parameters) {

            // Each call runs one statement in its own transaction. If the statement throws,
            // disposing the uncommitted transaction rolls it back.
            using (SQLiteTransaction oTransaction = connection.BeginTransaction()) {
                ExecuteNonQuery(commandText, oTransaction, parameters);
                oTransaction.Commit();
            }
        }

        /// <summary>
        /// Executes scalar sql command in transaction.
        /// </summary>
        /// <param name="commandText">Sql statement to execute.</param>
        /// <param name="transaction">Transaction to use for executing statement.</param>
        /// <param name="parameters">Parameters in the form [name1, value1, name2, value2...]</param>
        private object ExecuteScalar(string commandText, SQLiteTransaction transaction, params object[] parameters) {

            // Get method arguments
            Dictionary<string, object> oParameters = GetParameters(parameters);

            using (SQLiteCommand oCommand = transaction.Connection.CreateCommand()) {
                try {
                    oCommand.CommandText = commandText;

                    // Set parameters
                    foreach (KeyValuePair<string, object> oParameter in oParameters) {
                        oCommand.Parameters.Add(new SQLiteParameter(oParameter.Key, oParameter.Value ?? DBNull.Value));
                    }

                    // Execute sql command
                    return oCommand.ExecuteScalar();
                }
                finally {
                    // Activity time is set in finally, so a failed query also postpones
                    // maintenance.
                    LastActivityTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Executes scalar sql command.
        /// </summary>
        /// <param name="commandText">Sql statement to execute.</param>
        /// <param name="connection">Sql connection.</param>
        /// <param name="parameters">Parameters in the form [name1, value1, name2, value2...]</param>
        private object ExecuteScalar(string commandText, SQLiteConnection connection, params object[] parameters) {
            using (SQLiteTransaction oTransaction = connection.BeginTransaction()) {
                object oResult = ExecuteScalar(commandText, oTransaction, parameters);
                oTransaction.Commit();
                return oResult;
            }
        }

       #region Database operations 

        /// <summary>
        /// Deletes the add chunk data.
        /// </summary>
        /// <param name="list">SafeBrowsing list.</param>
        /// <param name="chunkNumber">The chunk number to delete.</param>
        /// <param name="transaction">SQLite transaction.</param>
        private void DeleteAddChunk(SafebrowsingList list, int chunkNumber, SQLiteTransaction transaction) {
            ExecuteNonQuery(Resources.Sql_DeleteAddChunk, transaction,
                "list_id", list.ListId,
                "chunk_number", chunkNumber
                );
        }

        /// <summary>
        /// Deletes the sub chunk data.
        /// </summary>
        /// <param name="list">SafeBrowsing list.</param>
        /// <param name="chunkNumber">The chunk number to delete.</param>
        /// <param name="transaction">SQLite transaction.</param>
        private void DeleteSubChunk(SafebrowsingList list, int chunkNumber, SQLiteTransaction transaction) {
            ExecuteNonQuery(Resources.Sql_DeleteSubChunk, transaction,
                "list_id", list.ListId,
                "chunk_number", chunkNumber
                );
        }

        /// <summary>
        /// Saves the chunk data for the specified chunk.
        /// </summary>
        private void SaveAddChunk(SafebrowsingList list, Chunk chunk, SQLiteTransaction transaction) {

            // Save chunk meta-data
            ExecuteNonQuery(Resources.Sql_SaveAddChunk, transaction,
                "list_id", list.ListId,
                "chunk_number", chunk.Number
                );


            // Save chunk data
            SaveAddChunkData(list, chunk, transaction);
        }

        /// <summary>
        /// Saves the chunk data.
        /// </summary>
        private void SaveAddChunkData(SafebrowsingList list, Chunk chunk, SQLiteTransaction transaction) {

            // A ChunkData with null or empty Prefixes is stored as one row holding only the host
            // key. Otherwise it is stored as one row per prefix, so three prefixes give three
            // rows.
            foreach (ChunkData oChunkData in chunk.ChunkDataList) {
                // Save prefixes
                if (oChunkData.Prefixes != null && oChunkData.Prefixes.Count > 0)
                {
                    // store prefixes and host keys
                    foreach (string sPrefix in oChunkData.Prefixes) {
                        ExecuteNonQuery(Resources.Sql_SaveAddChunkDataPrefix, transaction,
                            "list_id", list.ListId,
                            "chunk_number", chunk.Number,
                            "host_key", oChunkData.HostKey,
                            "prefix", sPrefix
                            );
                    }
                } else {
                    // store host keys without prefixes
                    ExecuteNonQuery(Resources.Sql_SaveAddChunkData, transaction,
                            "list_id", list.ListId,
                            "chunk_number", chunk.Number,
                            "host_key", oChunkData.HostKey
                            );
                }
            }

        }

        /// <summary>
        /// Saves the sub chunk data for the specified chunk.
        /// </summary>
        private void SaveSubChunk(SafebrowsingList list, Chunk chunk, SQLiteTransaction transaction) {

            // Save chunk meta-data
            ExecuteNonQuery(Resources.Sql_SaveSubChunk, transaction,
                "list_id", list.ListId,
                "chunk_number", chunk.Number
                );


            // Save chunk data
            SaveSubChunkData(list, chunk, transaction);
        }

        /// <summary>
        /// Saves the sub chunk data.
        /// </summary>
        private void SaveSubChunkData(SafebrowsingList list, Chunk chunk, SQLiteTransaction transaction) {
            foreach (ChunkData oChunkData in chunk.ChunkDataList) {
                // chunk_number here takes each dictionary key, not chunk.Number. A key with a null
                // or empty prefix list is stored as one host-key-only row; otherwise one row is
                // stored per prefix.
                foreach (KeyValuePair<int, List<string>> oHostKeyPrefixes in oChunkData.SubDataPrefixes) {
                    // Save sub chunk data
                    if (oHostKeyPrefixes.Value == null || oHostKeyPrefixes.Value.Count == 0) {
                        ExecuteNonQuery(Resources.Sql_SaveSubChunkDataHostKey, transaction,
                            "list_id", list.ListId,
                            "chunk_number", oHostKeyPrefixes.Key,
                            "host_key", oChunkData.HostKey
                            );
                    } else {
                        foreach (string sPrefix in oHostKeyPrefixes.Value) {
                            ExecuteNonQuery(Resources.Sql_SaveSubChunkDataPrefix, transaction,
                                "list_id", list.ListId,
                                "chunk_number", oHostKeyPrefixes.Key,
                                "host_key", oChunkData.HostKey,
                                "prefix", sPrefix
                                );
                        }
                    }
                }
            }
        }

        #endregion


        #region IDisposable Members

        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        public void Dispose() {
            // Timer.Dispose(WaitHandle) signals the event only after any running maintenance
            // callback has finished. Waiting here means Reindex or Vacuum cannot still hold the
            // lock or the file once Dispose returns. The wait sits inside the using so the event
            // is not disposed before it is signalled.
            using (AutoResetEvent oResetEvent = new AutoResetEvent(false)) {
                if (m_DbMaintenanceTimer != null) {
                    m_DbMaintenanceTimer.Dispose(oResetEvent);
                    oResetEvent.WaitOne();
                }
            }
        }

        #endregion
    }

}
