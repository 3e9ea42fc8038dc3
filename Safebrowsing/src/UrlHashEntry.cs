/*
 * Holds one hash entry: a chunk number, a 32-bit host key, a prefix string, an optional
 * concatenated full-hash string and the SafebrowsingList it belongs to. It can only be constructed
 * from inside the assembly, and its properties cannot be set from outside the class. Hashes cuts
 * FullHash into separate 64-character hashes.
 */
using System.Collections.Generic;

namespace Safebrowsing
{
    public class UrlHashEntry
    {
        internal UrlHashEntry(int chunkNumber, int hostKey, string prefix, string fullHash, SafebrowsingList list)
        {
            ChunkNumber = chunkNumber;
            HostKey = hostKey;
            Prefix = prefix;
            FullHash = fullHash;
            List = list;
        }

        public int ChunkNumber { get; private set; }
        public int HostKey { get; private set; }
        public string Prefix { get; private set; }
        public string FullHash { get; private set; }
        public SafebrowsingList List { get; private set; }

        /// <summary>
        /// Returns null unless FullHash is a non-empty multiple of 64 characters, which is the
        /// length of one SHA-256 hex string. A 128-character value yields two 64-character entries,
        /// and a 100-character value yields null.
        /// </summary>
        public List<string> Hashes
        {
            get
            {
                if (FullHash == null)
                {
                    return null;
                }
                int length = string.IsNullOrEmpty(FullHash) ? 0 : FullHash.Length;
                if (length < 64)
                {
                    return null;
                }
                if ((length % 64) != 0)
                {
                    return null;
                }
                if (length == 64)
                {
                    return new List<string> { FullHash };
                }
                List<string> hashes = new List<string>();
                for (int i = 0; i < length / 64; i++)
                {
                    hashes.Add(FullHash.Substring(i * 64, 64));
                }
                return hashes;
            }
        }
        public override string ToString()
        {
            return string.Format("ChunkNumber={0}, HostKey={1}, Prefix={2}, FullHash={3}, List={4}",
                ChunkNumber,
                HostKey,
                Prefix,
                FullHash,
                List.Name);
        }
    }
}
