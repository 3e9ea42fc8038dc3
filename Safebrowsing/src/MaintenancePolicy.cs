#region

using System;
using System.Collections.Generic;

#endregion

namespace Safebrowsing
{
    /// <summary>
    /// Scheduling defaults for server update requests.
    /// </summary>
    public class MaintenancePolicy
    {
        public MaintenancePolicy()
        {
            FirstRequestDelay = new TimeSpan(0, 2, 0);
            DefaultRequestPeriod = new TimeSpan(0, 20, 0);
            // Five retry steps, from 1 minute up to 8 hours.
            ErrorIntervals = new TimeSpan[5];
            ErrorIntervals[0] = new TimeSpan(0, 1, 0);
            ErrorIntervals[1] = new TimeSpan(0, 30, 0);
            ErrorIntervals[2] = new TimeSpan(1, 0, 0);
            ErrorIntervals[3] = new TimeSpan(2, 0, 0);
            ErrorIntervals[4] = new TimeSpan(8, 0, 0);
            // An HTTP 403 status has its own 2-hour interval.
            StatusIntervals = new Dictionary<int, TimeSpan> {{403, new TimeSpan(2, 0, 0)}};
        }

        /// <summary>
        ///   Gets or sets delay before maintenance performing
        /// </summary>
        public TimeSpan FirstRequestDelay { get; set; }

        /// <summary>
        ///   Gets or sets backoff period between server loadings
        /// </summary>
        public TimeSpan DefaultRequestPeriod { get; set; }

        /// <summary>
        ///   Gets or sets intervals to perform maintenance after an errors
        /// </summary>
        public TimeSpan[] ErrorIntervals { get; set; }

        /// <summary>
        ///   Gets or sets intervals to perform maintenance after an statuses
        /// </summary>
        public Dictionary<int, TimeSpan> StatusIntervals { get; set; }
    }
}
