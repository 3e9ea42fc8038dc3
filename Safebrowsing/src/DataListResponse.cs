/*
 * Collects what a download response says about one list: the redirect URLs to fetch chunk data
 * from and the add and sub chunk numbers to delete. DataResponse creates one for each list-name
 * line and fills its lists as parsing continues.
 */
#region

using System;
using System.Collections.Generic;
using System.Text;

#endregion

namespace Safebrowsing
{
    public class DataListResponse
    {
        internal DataListResponse(string listName)
        {
            // An unknown name throws ApplicationException. Since DataResponse builds this inside
            // its parse loop, that aborts the whole response.
            List = SafebrowsingList.GetListByName(listName);
            if (List == null)
            {
                throw new ApplicationException("There is not list with name " + listName);
            }
            RedirectUrls = new List<Uri>();
            AddChunksToDelete = new List<int>();
            SubChunksToDelete = new List<int>();
        }

        public SafebrowsingList List { get; set; }

        public List<Uri> RedirectUrls { get; set; }

        public List<int> AddChunksToDelete { get; set; }

        public List<int> SubChunksToDelete { get; set; }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // The list is printed through its own ToString.
            stringBuilder.AppendFormat("List name: {0}", List);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Redirect URLs:");
            foreach (Uri redirectUrl in RedirectUrls)
            {
                stringBuilder.Append("    ");
                stringBuilder.AppendLine(redirectUrl.ToString());
            }
            if (AddChunksToDelete.Count > 0)
            {
                stringBuilder.Append("Add-chunks to delete: ");
                // Numbers are printed one by one, comma-separated, not as ranges.
                stringBuilder.AppendLine(Utils.Join(',', AddChunksToDelete));
            }
            if (SubChunksToDelete.Count > 0)
            {
                stringBuilder.Append("Sub-chunks to delete: ");
                stringBuilder.AppendLine(Utils.Join(',', SubChunksToDelete));
            }
            return stringBuilder.ToString();
        }
    }
}
