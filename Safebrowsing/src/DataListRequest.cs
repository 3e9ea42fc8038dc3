/*
 * Holds the chunk numbers the client already has for one list and renders them as a single line of
 * a download request.
 */
#region

using System.Collections.Generic;
using System.Text;

#endregion

namespace Safebrowsing
{
    internal class DataListRequest
    {
        internal DataListRequest(SafebrowsingList safebrowsingList, IEnumerable<int> addChunksNumbers, IEnumerable<int> subChunksNumbers)
        {
            List = safebrowsingList;
            // Null sequences become empty lists, so ToString can test Count without a null check.
            AddChunksNumbers = new List<int>(addChunksNumbers ?? new int[0]);
            SubChunksNumbers = new List<int>(subChunksNumbers ?? new int[0]);
        }

        public SafebrowsingList List { get; set; }

        public List<int> AddChunksNumbers { get; private set; }

        public List<int> SubChunksNumbers { get; private set; }

        /// <summary>
        /// Produces name;a:&lt;adds&gt;:s:&lt;subs&gt;. The colon between the two parts is written
        /// only when both sets are non-empty, and with neither only the name and the semicolon
        /// remain. How ranges are written is decided by Utils.JoinRangeList.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(List.Name);
            stringBuilder.Append(';');
            if (AddChunksNumbers.Count > 0)
            {
                stringBuilder.Append(Constants.MARK_ADDCHUNK);
                stringBuilder.Append(Utils.JoinRangeList(AddChunksNumbers));
            }
            if (SubChunksNumbers.Count > 0)
            {
                if (AddChunksNumbers.Count > 0)
                {
                    stringBuilder.Append(":");
                }
                stringBuilder.Append(Constants.MARK_SUBCHUNK);
                stringBuilder.Append(Utils.JoinRangeList(SubChunksNumbers));
            }
            return stringBuilder.ToString();
        }
    }
}
