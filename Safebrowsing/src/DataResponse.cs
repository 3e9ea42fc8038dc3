/*
 * Parses the line-based text of a download response. The constructor keeps a current
 * DataListResponse that each list-name line replaces, and sends delete and redirect lines into it.
 * A min-delay line sets MinDelay. A reset line sets Reset and ends parsing at once. Lines matching
 * no marker are ignored.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

#endregion

namespace Safebrowsing
{
    public class DataResponse
    {
        public DataResponse(byte[] data)
        {
            DataLists = new List<DataListResponse>();
            using (Stream inputStream = new MemoryStream(data) {Position = 0})
            {
                DataListResponse current = null;
                string line = Utils.ReadLine(inputStream);
                // A null or empty line ends parsing, so anything after a blank line is not read.
                while (!string.IsNullOrEmpty(line))
                {
                    if (line.StartsWith(Constants.MARK_MIN_DELAY))
                    {
                        // A value that does not parse falls back to 0, the default passed to
                        // ToInt.
                        MinDelay = Utils.ToInt(line.Substring(Constants.MARK_MIN_DELAY.Length).Trim(), 0);
                    }
                    else if (line.StartsWith(Constants.MARK_LIST_NAME))
                    {
                        string listName = line.Substring(Constants.MARK_LIST_NAME.Length).Trim();
                        // The previous list is committed only when the next list name appears. The
                        // last list is committed after the loop.
                        if (current != null)
                        {
                            DataLists.Add(current);
                        }
                        current = new DataListResponse(listName);
                    }
                    else if (line.StartsWith(Constants.MARK_ADDDEL))
                    {
                        List<int> addChunksToDelete = Utils.SplitRangeList(line.Substring(Constants.MARK_ADDDEL.Length));
                        // Delete and redirect lines that come before any list-name line have no
                        // list to go into and are dropped.
                        if (current != null)
                        {
                            current.AddChunksToDelete.AddRange(addChunksToDelete);
                        }
                    }
                    else if (line.StartsWith(Constants.MARK_SUBDEL))
                    {
                        List<int> subChunksToDelete = Utils.SplitRangeList(line.Substring(Constants.MARK_SUBDEL.Length));
                        if (current != null)
                        {
                            current.SubChunksToDelete.AddRange(subChunksToDelete);
                        }
                    }
                    else if (line.StartsWith(Constants.MARK_REDIRECT_URL))
                    {
                        string uriString = line.Substring(Constants.MARK_REDIRECT_URL.Length);
                        if (current != null)
                        {
                            current.RedirectUrls.Add(new Uri("http://" + uriString));
                        }
                    }
                    else if (line.StartsWith(Constants.MARK_RESET))
                    {
                        Reset = true;
                        // Returning here skips the final commit, so DataLists holds only the lists
                        // completed before the reset line.
                        return;
                    }
                    line = Utils.ReadLine(inputStream);
                }
                if (current != null)
                {
                    DataLists.Add(current);
                }
            }
        }

        public int MinDelay { get; set; }

        public bool Reset { get; set; }

        public List<DataListResponse> DataLists { get; set; }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("Minimum delay: {0} seconds", MinDelay);
            stringBuilder.AppendLine();
            if (Reset)
            {
                stringBuilder.AppendLine("Reset all data");
            }
            else
            {
                stringBuilder.AppendLine();
                foreach (DataListResponse list in DataLists)
                {
                    stringBuilder.AppendLine(list.ToString());
                    stringBuilder.AppendLine();
                }
            }
            return stringBuilder.ToString();
        }
    }
}
