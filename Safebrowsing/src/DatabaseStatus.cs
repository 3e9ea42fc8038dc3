/*
 * Immutable record of the database schema version and the times of the last vacuum and reindex,
 * all set once by the internal constructor.
 */
#region

using System;

#endregion

namespace Safebrowsing
{
    internal class DatabaseStatus
    {
        internal DatabaseStatus(string schemaVersion, DateTime lastVacuumTime, DateTime lastReindexTime)
        {
            SchemaVersion = schemaVersion;
            LastVacuumTime = lastVacuumTime;
            LastReindexTime = lastReindexTime;
        }

        public string SchemaVersion { get; private set; }
        public DateTime LastVacuumTime { get; private set; }
        public DateTime LastReindexTime { get; private set; }
    }
}
