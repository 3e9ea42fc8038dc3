using System;
using System.Collections.Generic;
using System.Text;

namespace Safebrowsing
{
    /// <summary>
    /// Contains locally stored Safebrowsing update scripts. This class 
    /// is used for smart upgrades between different versions. 
    /// </summary>
    internal static class SafebrowsingUpdate
    {
        private const string FROM_VERSION_SEARCH_FORMAT = "{0}=>";
        private const string TO_VERSION_SEARCH_FORMAT = "=>{0}";

        /// <summary>
        /// Entries must stay ordered so each script's target version is the next script's source
        /// version, because chaining takes a contiguous range by index.
        /// </summary>
        private static readonly List<Update> UPDATE_SCRIPTS = new List<Update>()
        {
            new Update()
            {
                Version = "3.0=>3.1",
                Script = Properties.Resources.update_3_0_3_1
            }
        };

        private class Update
        {
            public string Version { get; set; }
            public string Script { get; set; }
        }

        public static string GetUpdateScript(string fromVersion, string toVersion)
        {
            string searchVersion = string.Format("{0}=>{1}", fromVersion, toVersion);
            // An exact "from=>to" script is preferred over building a chain.
            var result = UPDATE_SCRIPTS.Find(item => item.Version == searchVersion);

            if (result == null)
            {
                return BuildUpdateChain(fromVersion, toVersion);
            }

            return result.Script;
        }

        /// <summary>
        /// Buils consecutive update script chain. If script for update from 3.0 to 3.2 is 
        /// not known this method will try to find build the upgrade script consecutively using 
        /// scripts for updatings 3.0=>3.1 and (hopefully) 3.1=>3.2. 
        /// </summary>
        /// <param name="fromVersion">Version to update from.</param>
        /// <param name="toVersion">Version to update to.</param>
        /// <returns>Update script if update from version "fromVersion" to version 
        /// "toVersin" is possible consecutively through script chains or null if update script 
        /// chain can't be built with available scripts.
        /// </returns>
        private static string BuildUpdateChain(string fromVersion, string toVersion)
        {
            // With "3.0" and "3.2" these become "3.0=>" and "=>3.2". The match is a substring
            // test, so "3.0=>" would also match inside "13.0=>3.1".
            string fromSearchExpression = string.Format(FROM_VERSION_SEARCH_FORMAT, fromVersion);
            string toSearchExpression = string.Format(TO_VERSION_SEARCH_FORMAT, toVersion);

            int startIndex = UPDATE_SCRIPTS.FindIndex(item => item.Version.Contains(fromSearchExpression));
            int endIndex = UPDATE_SCRIPTS.FindIndex(item => item.Version.Contains(toSearchExpression));

            if (startIndex != -1 && endIndex != -1)
            {
                var builder = new StringBuilder();
                // FindIndex returns the first match. For entries "3.0=>3.1" and "3.1=>3.2",
                // startIndex 0 and endIndex 1 give a count of 2, and both scripts are joined in
                // order. If endIndex is below startIndex the count is zero or negative; GetRange
                // throws on a negative count.
                var resultList = UPDATE_SCRIPTS.GetRange(startIndex, endIndex - startIndex + 1);

                foreach (var scriptHolder in resultList)
                {
                    builder.AppendLine(scriptHolder.Script);
                    // Each script is followed by a blank line, so consecutive scripts stay
                    // separated in the combined text.
                    builder.AppendLine();
                }

                return builder.ToString();
            }

            return null;
        }
    }
}
