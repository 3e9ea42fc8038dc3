/*
 * Builds the text body of a download request: an optional size line, then one line per list from
 * DataListRequest.ToString, each ending in LF.
 */
#region

using System.Collections.Generic;
using System.Text;

#endregion

namespace Safebrowsing
{
    public class DataRequest
    {
        #region Constructors

        public DataRequest()
        {
            DataListRequests = new List<DataListRequest>();
        }

        #endregion

        #region Public and private methods

        public void AddDataListRequest(SafebrowsingList safebrowsingList, IEnumerable<int> addChunksNumbers, IEnumerable<int> subChunksNumbers)
        {
            DataListRequests.Add(new DataListRequest(safebrowsingList, addChunksNumbers, subChunksNumbers));
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // A zero or negative PreferredSize leaves out the size line. A value of 2048 gives
            // "s;2048" and a newline.
            if (PreferredSize > 0)
            {
                stringBuilder.Append(Constants.MARK_SIZE);
                stringBuilder.Append(PreferredSize);
                stringBuilder.Append(Constants.LF);
            }
            foreach (DataListRequest request in DataListRequests)
            {
                stringBuilder.Append(request.ToString());
                stringBuilder.Append(Constants.LF);
            }
            return stringBuilder.ToString();
        }

        #endregion

        #region Public and private propertes

        public int PreferredSize { get; set; }

        /// <summary>
        /// Entries are added through AddDataListRequest.
        /// </summary>
        internal List<DataListRequest> DataListRequests { get; private set; }

        #endregion
    }
}
