/*
 * Builds the body of a full-hash request from hex hash prefixes. Both constructors convert the
 * prefixes to bytes up front. ToBytes writes a header line "size:total" and then the raw prefixes
 * back to back.
 */
#region

using System.Collections.Generic;
using System.IO;
using System.Text;

#endregion

namespace Safebrowsing
{
    public class HashRequest
    {
        public HashRequest(string prefix)
        {
            byte[] prefixBytes = Utils.HexToByte(prefix);
            // The single-prefix form takes its prefix size from the decoded length, so a 4-byte
            // prefix gives PrefixSize 4.
            PrefixSize = prefixBytes.Length;
            Prefixes = new List<byte[]> {prefixBytes};
        }

        public HashRequest(int prefixSize, IEnumerable<string> prefixes)
        {
            PrefixSize = prefixSize;
            Prefixes = new List<byte[]>();
            foreach (string prefix in prefixes)
            {
                Prefixes.Add(Utils.HexToByte(prefix));
            }
        }

        internal List<byte[]> Prefixes { get; private set; }

        internal int PrefixSize { get; private set; }

        internal byte[] ToBytes()
        {
            using (MemoryStream outputStream = new MemoryStream())
            {
                // Three 4-byte prefixes give the header "4:12\n" followed by 12 bytes.
                var bodyLength = PrefixSize*Prefixes.Count;
                var header = PrefixSize + ":" + bodyLength + Constants.LF;
                Utils.Write(outputStream, header, Utils.DefaultEncoding);
                foreach (byte[] prefix in Prefixes)
                {
                    // Only the first PrefixSize bytes of each prefix are written. A shorter prefix
                    // makes Stream.Write throw ArgumentException.
                    outputStream.Write(prefix, 0, PrefixSize);
                }
                return outputStream.ToArray();
            }
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("Prefix Size: ");
            stringBuilder.Append(PrefixSize);
            stringBuilder.Append("; Prefixes: ");
            foreach (byte[] prefix in Prefixes)
            {
                stringBuilder.Append(Utils.ByteToHex(prefix));
                stringBuilder.Append(", ");
            }
            // This drops the trailing ", ". With no prefixes it trims the ": " of the label
            // instead.
            stringBuilder.Remove(stringBuilder.Length - 2, 2);
            return stringBuilder.ToString();
        }
    }
}
