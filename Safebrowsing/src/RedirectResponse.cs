/*
 * Parses a redirect body into add and sub chunks. The constructor reads header lines one by one. A
 * header starting with the add or sub marker holds three colon-separated fields, and ReadChunk
 * then reads a body of the given length from the same stream, so the next ReadLine begins after
 * it. Other lines are skipped, and parsing ends at the first empty line or the end of the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Safebrowsing
{
    /// <summary>
    /// Response from Safebrowsing service
    /// </summary>
    public class RedirectResponse
    {

        #region properties

        public List<Chunk> AddChunks { get; private set; }
        public List<Chunk> SubChunks { get; private set; }

        #endregion

        #region constructors

        public RedirectResponse(byte[] data)
        {
            this.AddChunks = new List<Chunk>();
            this.SubChunks = new List<Chunk>();

            Stream stream = new MemoryStream(data) { Position = 0 };
            try
            {
                string line = Utils.ReadLine(stream);
                while (!string.IsNullOrEmpty(line))
                {
                    if (line.StartsWith(Constants.MARK_ADDCHUNK))
                    {
                        Chunk chunk = ReadChunk(ChunkType.Add, line.Substring(Constants.MARK_ADDCHUNK.Length), stream);
                        if (chunk != null)
                            AddChunks.Add(chunk);
                    }
                    else
                        if (line.StartsWith(Constants.MARK_SUBCHUNK))
                        {
                            Chunk chunk = ReadChunk(ChunkType.Sub, line.Substring(Constants.MARK_SUBCHUNK.Length), stream);
                            if (chunk != null)
                                SubChunks.Add(chunk);
                        }
                    line = Utils.ReadLine(stream);
                }
            }
            finally
            {
                // The stream is disposed even when parsing throws.
                if (stream != null) stream.Dispose();
            }
        }

        #endregion

        #region methods

        static Chunk ReadChunk(ChunkType type, string chunkHead, Stream stream)
        {
            string[] sparams = chunkHead.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            // RemoveEmptyEntries drops empty fields, so a header such as "7::20" yields two fields
            // and is rejected.
            if (sparams.Length != 3) return null;

            int chunkNumber = Utils.ToInt(sparams[0], -1);
            int hostKey = Utils.ToInt(sparams[1], -1);
            int chunkLen = Utils.ToInt(sparams[2], -1);

            // -1 is the fallback for a failed parse. When a header is rejected here or above, its
            // body is not read, so the next ReadLine starts inside that body.
            if (chunkNumber == -1 || hostKey == -1 || chunkLen == -1) return null;

            byte[] data = Utils.Read(stream, chunkLen);

            return new Chunk(chunkNumber, type, hostKey, data);
        }

        #endregion

        public override string ToString()
        {
            // Headings appear only for non-empty chunk lists, with add chunks first.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Redirect response");
            if (this.AddChunks.Count > 0)
            {
                sb.AppendFormat("Add chunks:");
                sb.AppendLine();
                foreach (Chunk addChunk in this.AddChunks)
                {
                    sb.AppendLine(addChunk.ToString());
                }
            }
            if (this.SubChunks.Count > 0)
            {
                sb.AppendFormat("Sub chunks:");
                sb.AppendLine();
                foreach (Chunk subChunk in this.SubChunks)
                {
                    sb.AppendLine(subChunk.ToString());
                }
            }
            return sb.ToString();
        }
    }

}
