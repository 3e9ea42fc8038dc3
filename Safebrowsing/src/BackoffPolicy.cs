#region

using System;

#endregion

namespace Safebrowsing
{
    /// <summary>
    /// Default timings for leaving normal operation after repeated errors. Only values are held
    /// here; the caller decides how they combine.
    /// </summary>
    public class BackoffPolicy
    {
        #region Constructors

        public BackoffPolicy()
        {
            // Two errors inside the ErrorsTimeout window are enough to switch into backoff mode.
            ErrorsCountToEnterBackoffMode = 2;
            // ErrorsTimeout is a plain int, so its unit is set by the caller, unlike the TimeSpan
            // properties beside it.
            ErrorsTimeout = 300;
            BackoffTimeout = new TimeSpan(8, 0, 0);
            // Three steps of 30 minutes, 1 hour and 2 hours. Callers that index this array by
            // error count must stay within its length.
            ErrorIntervals = new TimeSpan[3];
            ErrorIntervals[0] = new TimeSpan(0, 30, 0);
            ErrorIntervals[1] = new TimeSpan(1, 0, 0);
            ErrorIntervals[2] = new TimeSpan(2, 0, 0);
        }

        #endregion

        #region Public and private propertes

        /// <summary>
        ///   Gets or sets count of errors after which we will enter to backoff mode
        /// </summary>
        public int ErrorsCountToEnterBackoffMode { get; set; }

        /// <summary>
        ///   Gets or sets period of time in which number of last errors will be counted
        /// </summary>
        public int ErrorsTimeout { get; set; }

        /// <summary>
        ///   Gets or sets timeout after which we will exit from backoff mode
        /// </summary>
        public TimeSpan BackoffTimeout { get; set; }

        /// <summary>
        ///   Gets or sets intervals used after errors
        /// </summary>
        public TimeSpan[] ErrorIntervals { get; set; }

        #endregion
    }
}
