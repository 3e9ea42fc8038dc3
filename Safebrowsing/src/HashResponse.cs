/*
 * Parses a full-hash response made of repeated blocks. Each block is a "list:chunk:length" text
 * header followed by length bytes of 32-byte hashes. Each block for a known list becomes a
 * HashResponseEntry, which splits its bytes into hex hashes. Parsing ends at a null or empty
 * header line.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

#endregion

namespace Safebrowsing
{
    public class HashResponse
    {
        public HashResponse(byte[] data)
        {
            HashResponseEntries = new List<HashResponseEntry>();
            if (data.Length > 0)
            {
                using (Stream inputStream = new MemoryStream(data) {Position = 0})
                {
                    string header = Utils.ReadLine(inputStream);
                    while (!string.IsNullOrEmpty(header))
                    {
                        string[] values = header.Split(':');
                        // A header without exactly three colon-separated parts is skipped.
                        if (values.Length == 3)
                        {
                            string listName = values[0];
                            int chunkNumber = Utils.ToInt(values[1]);
                            int dataLength = Utils.ToInt(values[2]);
                            // A negative chunk number or length skips the block.
                            if (chunkNumber >= 0 && dataLength >= 0)
                            {
                                // The body bytes are read before the list name is checked, so a
                                // block for an unknown list is still consumed and the next header
                                // is read after it.
                                byte[] hashData = Utils.Read(inputStream, dataLength);
                                SafebrowsingList list = SafebrowsingList.GetListByName(listName);
                                if (list != null)
                                {
                                    HashResponseEntry hashResponseEntry = new HashResponseEntry(list, chunkNumber, hashData);
                                    HashResponseEntries.Add(hashResponseEntry);
                                }
                            }
                        }
                        header = Utils.ReadLine(inputStream);
                    }
                }
            }
        }

        public List<HashResponseEntry> HashResponseEntries { get; private set; }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (HashResponseEntries.Count == 0)
            {
                // An empty response prints as a marker text instead of an empty string.
                stringBuilder.Append("Empty response");
            }
            foreach (HashResponseEntry entry in HashResponseEntries)
            {
                stringBuilder.AppendLine(entry.ToString());
            }
            return stringBuilder.ToString();
        }
    }

    public class HashResponseEntry
    {
        public HashResponseEntry(SafebrowsingList list, int addChunkNumber, byte[] hashData)
        {
            List = list;
            AddChunkNumber = addChunkNumber;
            Hashes = new List<string>();
            // Integer division drops a partial hash. A 70-byte body gives 2 hashes and leaves the
            // last 6 bytes unused.
            int count = hashData.Length / 32;
            for (int i = 0; i < count; i++)
            {
                byte[] hash = new byte[32];
                Array.Copy(hashData, i * 32, hash, 0, 32);
                Hashes.Add(Utils.ByteToHex(hash));
            }
        }

        public SafebrowsingList List { get; private set; }

        public int AddChunkNumber { get; private set; }

        public List<string> Hashes { get; private set; }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(List.Name);
            stringBuilder.Append(",");
            stringBuilder.Append(AddChunkNumber);
            stringBuilder.Append(":");
            foreach (string hash in Hashes)
            {
                stringBuilder.Append(hash);
                stringBuilder.Append(",");
            }
            // This drops the trailing comma. With no hashes it removes the ':' instead.
            stringBuilder.Remove(stringBuilder.Length - 1, 1);
            return stringBuilder.ToString();
        }
    }
}
