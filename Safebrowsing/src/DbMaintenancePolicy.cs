#region

using System;

#endregion

namespace Safebrowsing
{
    /// <summary>
    /// Maintenance timings, with defaults taken from Constants.
    /// </summary>
    public class DbMaintenancePolicy
    {
        public DbMaintenancePolicy()
        {
            IdleTimeBeforeReindex = Constants.IDLE_TIME_BEFORE_REINDEX;
            IdleTimeBeforeVacuum = Constants.IDLE_TIME_BEFORE_VACUUM;
            VacuumPeriod = Constants.VACUUM_PERIOD;
            ReindexPeriod = Constants.REINDEX_PERIOD;
            // Milliseconds, unlike the TimeSpan properties.
            DbMaintenanceTimerPeriod = Constants.DB_MAINTENANCE_TIMER_PERIOD;
        }

        /// <summary>
        ///   Gets or sets время в миллисекундах между проверками БД
        /// </summary>
        public int DbMaintenanceTimerPeriod { get; set; }

        public TimeSpan IdleTimeBeforeVacuum { get; set; }

        public TimeSpan IdleTimeBeforeReindex { get; set; }

        /// <summary>
        ///   Gets or sets period between vacuums
        /// </summary>
        public TimeSpan VacuumPeriod { get; set; }

        /// <summary>
        ///   Gets or sets period between reindexes
        /// </summary>
        public TimeSpan ReindexPeriod { get; set; }
    }
}
