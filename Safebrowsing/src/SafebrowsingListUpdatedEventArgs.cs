using System;

namespace Safebrowsing
{
    /// <summary>
    /// Arguments for ListUpdated event.
    /// </summary>
    public class SafebrowsingListUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Internal constructor, so only this assembly raises the event with a given list.
        /// </summary>
        internal SafebrowsingListUpdatedEventArgs(SafebrowsingList list)
        {
            List = list;
        }

        /// <summary>
        /// List that is updated.
        /// </summary>
        public SafebrowsingList List { get; private set; }
    }
}
