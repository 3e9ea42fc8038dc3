/*
 * Parses the binary body of one add or sub chunk into a list of ChunkData records, one per host
 * key, and keeps each hash prefix as a hex string. The Chunk constructor walks a MemoryStream over
 * the raw bytes. Each record starts with a four-byte host key and a one-byte prefix count. An add
 * record then holds that many prefixes of HashLength bytes. A sub record holds a four-byte
 * add-chunk number before each prefix. ChunkData groups sub entries by the add-chunk number they
 * refer to.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Safebrowsing
{
    public class Chunk
    {
        public Chunk(int number, ChunkType type, int hashLength, byte[] data)
        {
            Number = number;
            Type = type;
            HashLength = hashLength;
            ChunkDataList = new List<ChunkData>();
            // An empty body gives a chunk with an empty ChunkDataList, not an error.
            if (data.Length == 0)
            {
                return;
            }
            using (Stream stream = new MemoryStream(data) {Position = 0})
            {
                // The loop runs while at least two bytes remain, so a single trailing byte is
                // never read. For a 10-byte body it stops once Position reaches 9.
                while (stream.Position < data.Length - 1)
                {
                    // read chunk-data
                    byte[] hostKeyBuf = Utils.Read(stream, 4);
                    // ReadByte gives 0..255 here, so one record holds at most 255 prefixes.
                    int prefixCount = stream.ReadByte();
                    int hostKey = Utils.ToInt(hostKeyBuf, 0);
                    ChunkData chunkData = new ChunkData(hostKey);
                    if (type == ChunkType.Add)
                    {
                        // An add record with a zero count still becomes a ChunkData with the host
                        // key and no prefixes.
                        if (prefixCount > 0)
                        {
                            for (int j = 0; j < prefixCount; j++)
                            {
                                byte[] prefix = Utils.Read(stream, HashLength);
                                chunkData.AddPrefix(prefix);
                            }
                        }
                    }
                    else
                    {
                        // A sub record with a zero count carries one add-chunk number and no
                        // prefix, so it is stored with a null prefix.
                        if (prefixCount == 0)
                        {
                            int addChunkNumber = Utils.ToInt(Utils.Read(stream, 4), 0);
                            chunkData.AddSubData(addChunkNumber, null);
                        }
                        else
                        {
                            for (int j = 0; j < prefixCount; j++)
                            {
                                int addChunkNumber = Utils.ToInt(Utils.Read(stream, 4), 0);
                                byte[] prefix = Utils.Read(stream, HashLength);
                                chunkData.AddSubData(addChunkNumber, prefix);
                            }
                        }
                    }
                    ChunkDataList.Add(chunkData);
                }
            }
        }

        public int Number { get; private set; }

        public ChunkType Type { get; private set; }

        public int HashLength { get; private set; }

        public List<ChunkData> ChunkDataList { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} number: {1}, hash length: {2}, host keys count: {3}", Enum.GetName(typeof (ChunkType), Type), Number,
                                 HashLength,
                                 ChunkDataList.Count);
        }
    }

    public class ChunkData
    {
        public ChunkData(int hostKey)
        {
            HostKey = hostKey;
            Prefixes = new List<string>();
            SubDataPrefixes = new Dictionary<int, List<string>>();
        }

        public int HostKey { get; private set; }

        public List<string> Prefixes { get; private set; }

        public Dictionary<int, List<string>> SubDataPrefixes { get; private set; }

        public void AddPrefix(byte[] prefix)
        {
            Prefixes.Add(Utils.ByteToHex(prefix));
        }

        /// <summary>
        /// The list for an add-chunk number is created the first time that number is seen. A null
        /// prefix still registers the number with an empty list, and later prefixes for the same
        /// number are appended to it.
        /// </summary>
        public void AddSubData(int addChunkNumber, byte[] prefix)
        {
            if (!SubDataPrefixes.ContainsKey(addChunkNumber))
            {
                SubDataPrefixes[addChunkNumber] = new List<string>();
            }
            if (prefix != null)
            {
                SubDataPrefixes[addChunkNumber].Add(Utils.ByteToHex(prefix));
            }
        }
    }
}
