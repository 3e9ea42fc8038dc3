/*
 * Static helpers for the Safebrowsing client. They turn a Uri into SHA-256 host keys and into
 * host-by-path lookup expressions, and encode or decode chunk-number lists as range strings such
 * as "1-3,5". They also read lines and fixed lengths from streams, and convert between hex, bytes
 * and ints. Strings are turned into bytes with ISO-8859-1 before hashing, and the SHA256 objects
 * are per thread. GetSuffixPrefixExpressions and its hashed variant take each host component from
 * GetHostPrefixComponents and pair it with each path component from GetPathSuffixComponents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Safebrowsing
{
    public class Utils
    {
        #region Constants

        /// <summary>
        /// Kept as an int so it compares directly with the int that Stream.ReadByte returns.
        /// </summary>
        public const int LF = '\n';

        private const int BUFFER_SIZE = 4096;
        
        #endregion

        #region Static Properties
        
        // One instance per thread: a hash object must not be used by two threads at once.
        private static readonly ThreadLocal<SHA256> SHA256_INSTANCE = new ThreadLocal<SHA256>(SHA256.Create);

        /// <summary>
        /// ISO-8859-1 maps each of the 256 byte values to one char, so converting bytes to a string
        /// and back keeps every byte unchanged.
        /// </summary>
        public static Encoding DefaultEncoding
        {
            get
            {
                return Encoding.GetEncoding("ISO-8859-1");
            }
        }

        #endregion

        #region String Utils

        /// <summary>
        /// Each value is written with a leading delimiter, and the first character is removed at
        /// the end, so [1,2,3] with ',' gives "1,2,3". An empty sequence gives an empty string.
        /// </summary>
        public static string Join(char delimiter, IEnumerable<int> array)
        {
            StringBuilder sb = new StringBuilder();
            foreach (int value in array)
            {
                sb.Append(delimiter);
                sb.Append(value);
            }
            if (sb.Length == 0)
            {
                return string.Empty;
            }
            return sb.Remove(0, 1).ToString();
        }
        
        /// <summary>
        /// A List&lt;int&gt; argument is sorted in place rather than copied, so the caller's list
        /// order changes. Consecutive runs collapse into "start-end", so [5,1,2,3,7] gives
        /// "1-3,5,7". Duplicate values break a run, so [1,1] gives "1,1".
        /// </summary>
        public static string JoinRangeList(IEnumerable<int> array)
        {
            List<int> values = (array as List<int>) ?? new List<int>(array);
            if (values.Count == 0)
            {
                return string.Empty;
            } 
            else if (values.Count == 1)
            {
                return values[0].ToString();
            }
            values.Sort();
            StringBuilder sb = new StringBuilder();
            int previous = values[0];
            int start = values[0];
            for (int i = 1; i < values.Count; i++)
            {
                int current = values[i];
                if (current - previous == 1)
                {
                    previous = current;
                    continue;
                }
                else
                {
                    // Closes the run that ended at previous: a range if it covers more than one
                    // value, otherwise a single number.
                    if (start < previous)
                    {
                        sb.Append(start);
                        sb.Append("-");
                        sb.Append(previous);
                        sb.Append(",");
                    }
                    else
                    {
                        sb.Append(start);
                        sb.Append(",");
                    }
                }
                start = current;
                previous = current;
            }
            // The last run is never closed inside the loop, so it is written here with no trailing
            // comma.
            sb.Append(start);
            if (start < previous)
            {
                sb.Append("-");
                sb.Append(previous);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses output like that of JoinRangeList, keeping values in order of first appearance
        /// and skipping duplicates. Reversed bounds work because Min and Max are used, so "5-3"
        /// gives 3, 4, 5. Parts that do not parse become -1 and are dropped. A part with more than
        /// one dash is ignored, and so is "-5", because its empty lower bound parses to -1.
        /// </summary>
        public static List<int> SplitRangeList(string rangeList)
        {
            List<int> values = new List<int>();
            string[] ranges = rangeList.Split(new char[] { ',' });
            foreach (string range in ranges)
            {
                if (range.Contains("-"))
                {
                    string[] bounds = range.Split(new char[] { '-' });
                    if (bounds.Length == 2)
                    {
                        int x = ToInt(bounds[0]);
                        int y = ToInt(bounds[1]);
                        if (x >= 0 && y >= 0)
                        {
                            for (int i = Math.Min(x, y); i <= Math.Max(x, y); i++)
                            {
                                if (!values.Contains(i))
                                {
                                    values.Add(i);
                                }
                            }
                        }
                    }
                }
                else
                {
                    int val = ToInt(range);
                    if (val >= 0 && !values.Contains(val))
                    {
                        values.Add(val);
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Follows InnerException down the chain and returns the innermost exception, or ex itself
        /// when it has no inner exception.
        /// </summary>
        public static Exception GetSourceException(Exception ex)
        {
            if (ex.InnerException == null)
                return ex;
            return GetSourceException(ex.InnerException);
        }

        /// <summary>
        /// Returns -1 when there is no exception or the exception carries no HTTP response, for
        /// example on a connection failure. Otherwise it returns the numeric HTTP status.
        /// </summary>
        public static int GetStatusCode(WebException webException)
        {
            if (webException == null)
            {
                return -1;
            }
            HttpWebResponse response = webException.Response as HttpWebResponse;
            if (response == null)
            {
                return -1;
            }
            return (int)response.StatusCode;
        }
        
        #endregion

        #region SHA256 Utils

        /// <summary>
        /// A trailing "/" is added to the host before hashing, so every key is the hash of a string
        /// such as "example.com/". An IP host gives one key. For a named host with three or more
        /// labels, the last three and last two labels are hashed, so "a.b.example.com/" gives keys
        /// for "b.example.com/" and "example.com/". A key for the resolved endpoint's string is
        /// added when DnsUtils returns one.
        /// </summary>
        public static List<int> GetHostKeys(Uri uri)
        {
            string host = uri.DnsSafeHost + "/";
            if (uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6)
            {
                return new List<int> { HostKeyToInt(host) };
            }
            else
            {
                string[] hostPieces = host.Split(new char[] { '.' });
                List<int> keys = new List<int>();
                if (hostPieces.Length <= 2)
                {
                    keys.Add(HostKeyToInt(host));
                }
                else
                {
                    keys.AddRange(new List<int> {
                        HostKeyToInt(string.Join(".", hostPieces, (hostPieces.Length - 3), 3)),
                        HostKeyToInt(string.Join(".", hostPieces, (hostPieces.Length - 2), 2))
                    });
                }
                IPEndPoint endpoint = Safebrowsing.Commons.DnsUtils.GetHostEndpoint(uri.DnsSafeHost);
                if (endpoint != null)
                {
                    keys.Add(HostKeyToInt(endpoint.ToString()));
                }
                return keys;
            }
        }

        /// <summary>
        /// The host key is the first four bytes of the SHA-256 digest, read as a big-endian int.
        /// </summary>
        private static int HostKeyToInt(string hostKey)
        {
            byte[] hash = SHA256_INSTANCE.Value.ComputeHash(DefaultEncoding.GetBytes(hostKey));
            return ToInt(hash, 0);
        }

        public static List<string> GetSuffixPrefixExpressions(Uri uri, int maxHostPrefixes, int maxPathSuffixes)
        {
            List<string> results = new List<string>();
            List<string> hosts = GetHostPrefixComponents(uri, maxHostPrefixes);
            List<string> paths = GetPathSuffixComponents(uri, maxPathSuffixes);
            foreach (string host in hosts)
            {
                foreach (string path in paths)
                {
                    results.Add(host + path);
                }
            }
            return results;
        }

        public static List<string> GetHashedSuffixPrefixExpressions(Uri uri, int maxHostPrefixes, int maxPathSuffixes)
        {
            List<string> results = new List<string>();
            List<string> hosts = GetHostPrefixComponents(uri, maxHostPrefixes);
            List<string> paths = GetPathSuffixComponents(uri, maxPathSuffixes);
            foreach (string host in hosts)
            {
                foreach (string path in paths)
                {
                    results.Add(ComputeSha256Hash(host + path));
                }
            }
            return results;
        }

        /// <summary>
        /// The full host always comes first. For a named host with more than two labels, suffixes
        /// of 2, 3, and so on labels follow, at most maxHostPrefixes of them and never the full
        /// host again. For "a.b.c.example.com" with a limit of 4 there are five labels, so the
        /// limit is 3. That adds "example.com", "c.example.com" and "b.c.example.com".
        /// </summary>
        public static List<string> GetHostPrefixComponents(Uri uri, int maxHostPrefixes)
        {
            List<string> hosts = new List<string>();
            string host = uri.DnsSafeHost;
            hosts.Add(host);
            if (uri.HostNameType == UriHostNameType.IPv6 ||
                uri.HostNameType == UriHostNameType.IPv4)
            {
                return hosts;
            }
            string[] hostPieces = host.Split(new char[] { '.' });
            if (hostPieces.Length <= 2)
            {
                return hosts;
            }
            int limit = (hostPieces.Length > (maxHostPrefixes + 2)) ? maxHostPrefixes : hostPieces.Length - 2;
            for (int i = 0; i < limit; i++)
            {
                hosts.Add(string.Join(".", hostPieces, (hostPieces.Length - 2 - i), (i + 2)));
            }
            return hosts;
        }

        /// <summary>
        /// Lists the exact path with its query, then the path without the query if a query exists,
        /// then "/" and the directory prefixes. The Path component is given a leading slash here.
        /// The loop stops one piece short of the full path and makes at most maxPathSuffixes
        /// prefixes. For "/1/2/3.html?x" with a limit of 4 the result is "/1/2/3.html?x",
        /// "/1/2/3.html", "/", "/1/" and "/1/2/".
        /// </summary>
        public static List<string> GetPathSuffixComponents(Uri uri, int maxPathSuffixes)
        {
            List<string> paths = new List<string>();
            string pathAndQuery = uri.GetComponents(UriComponents.PathAndQuery, UriFormat.UriEscaped);
            string query = uri.GetComponents(UriComponents.Query, UriFormat.UriEscaped);
            string path = uri.GetComponents(UriComponents.Path, UriFormat.UriEscaped);
            if (!string.IsNullOrEmpty(pathAndQuery))
            {
                paths.Add(pathAndQuery);
            }
            if (!string.IsNullOrEmpty(query))
            {
                paths.Add("/" + path);
            }
            if (string.IsNullOrEmpty(path))
            {
                return paths;
            }
            string[] pathPieces = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            int limit = ((pathPieces.Length - 1) < (maxPathSuffixes - 1)) ? (pathPieces.Length - 1) : (maxPathSuffixes - 1);
            for (int i = 0; i <= limit; i++)
            {
                string expr = (i == 0) ? string.Empty : string.Join("/", pathPieces, 0, i);
                if (string.IsNullOrEmpty(expr))
                {
                    paths.Add("/");
                }
                else
                {
                    paths.Add("/" + expr + "/");
                }
            }
            return paths;
        }

        /// <summary>
        /// Returns 64 uppercase hex characters for the 32-byte digest, the same width that
        /// UrlHashEntry.Hashes splits on.
        /// </summary>
        public static string ComputeSha256Hash(string str)
        {
            byte[] hash = SHA256_INSTANCE.Value.ComputeHash(DefaultEncoding.GetBytes(str));
            return ByteToHex(hash);
        }

        #endregion

        #region Number Utils

        /// <summary>
        /// Surrounding whitespace is trimmed before parsing. Null, empty or unparseable input, and
        /// values outside the int range, all return defaultValue.
        /// </summary>
        public static int ToInt(string str, int defaultValue)
        {
            try
            {
                if (string.IsNullOrEmpty(str))
                {
                    return defaultValue;
                }
                return int.Parse(str.Trim());
            }
            catch
            {
                return defaultValue;
            }
        }

        public static int ToInt(string str)
        {
            return ToInt(str, -1);
        }

        /// <summary>
        /// Reads four bytes starting at start as a big-endian int, whatever the machine's byte
        /// order. For example, 00 00 01 02 gives 258. At least four bytes must be available from
        /// start.
        /// </summary>
        public static int ToInt(byte[] bytes, int start)
        {
            byte[] tmp = new byte[4];
            Array.Copy(bytes, start, tmp, 0, 4);

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp); // convert big-endian to little-endian
            }
            return BitConverter.ToInt32(tmp, 0);
        }
        
        #endregion

        #region InputStream Utils

        /// <summary>
        /// Keeps reading until bytesToRead bytes arrive or the stream ends. The array always has
        /// length bytesToRead, so after an early end the unfilled tail stays zero and the caller
        /// cannot see how many bytes were real.
        /// </summary>
        public static byte[] Read(Stream input, int bytesToRead)
        {
            byte[] buffer = new byte[bytesToRead];
            int index = 0, remaining = bytesToRead;
            while (remaining > 0)
            {
                var read = input.Read(buffer, index, remaining);
                index += read;
                remaining -= read;
                if (read <= 0)
                {
                    break;
                }
            }
            return buffer;
        }

        /// <summary>
        /// Returns the bytes before the next LF without the LF itself; a preceding CR is kept. At
        /// end of stream it returns what was gathered, so an empty line and an exhausted stream
        /// both give an empty array.
        /// </summary>
        public static byte[] ReadLineBytes(Stream input)
        {
            using (var ms = new MemoryStream())
            {
                int c;
                while ((c = input.ReadByte()) != -1)
                {
                    if (c == LF)
                        return ms.ToArray();

                    ms.WriteByte((byte)c);
                }
                return ms.ToArray();
            }
        }

        public static string ReadLine(Stream input)
        {
            return DefaultEncoding.GetString(ReadLineBytes(input));
        }

        public static void Write(Stream output, string text, Encoding encoding)
        {
            byte[] bytes = encoding.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }

        public static byte[] ReadToEnd(Stream input)
        {
            using (var ms = new MemoryStream())
            {
                Copy(input, ms);
                return ms.ToArray();
            }
        }

        public static void Copy(Stream input, Stream output)
        {
            Copy(input, output, -1);
        }

        /// <summary>
        /// A contentLength of -1 copies until the stream ends; 0 copies nothing. For other lengths
        /// the read size shrinks to the remaining count, so no bytes beyond contentLength are
        /// consumed. With 5000 bytes, a first full read of 4096 leaves 904, and the next read asks
        /// for only 904. Output is flushed after every chunk.
        /// </summary>
        public static void Copy(Stream input, Stream output, long contentLength)
        {
            if (contentLength == 0)
            {
                return; // nothing to read
            }
            int bufferSize = contentLength == -1 ? BUFFER_SIZE :
                (BUFFER_SIZE < contentLength) ? BUFFER_SIZE : (int)contentLength;
            byte[] buffer = new byte[bufferSize];
            long totalCount = 0;
            while (true)
            {
                int count = input.Read(buffer, 0, bufferSize);
                if (count <= 0)
                    return;

                output.Write(buffer, 0, count);
                output.Flush();
                if (contentLength != -1)
                {
                    totalCount += count;
                    if (totalCount == contentLength)
                    {
                        break;
                    }
                    if ((contentLength - totalCount) < bufferSize)
                    {
                        bufferSize = (int)(contentLength - totalCount);
                    }
                }
            }
        }
        
        #endregion

        #region HEX Conversion Utils

        /// <summary>
        /// Writes two uppercase hex characters per byte, high nibble first, so {0x0A, 0xFF} becomes
        /// "0AFF".
        /// </summary>
        public static string ByteToHex(byte[] data)
        {
            char[] HEX_TABLE = new char[]
            {
                '0', '1', '2', '3', '4', '5', '6', '7',
                '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' 
            };

            int i = 0, j = 0, k = data.Length;
            char[] cs = new char[k * 2];
            while (i < k)
            {
                byte b = data[i++];
                cs[j++] = HEX_TABLE[b / 16];
                cs[j++] = HEX_TABLE[b % 16];
            }
            return new string(cs, 0, cs.Length);
        }

        /// <summary>
        /// Turns each pair of characters into one byte, first character as the high nibble. Each
        /// character is mapped by its range (lowercase letter, uppercase letter, otherwise digit),
        /// so "0aff" and "0AFF" give the same bytes. Input must have an even length, and other
        /// characters are not checked.
        /// </summary>
        public static byte[] HexToByte(string str)
        {
            byte[] values = new byte[str.Length / 2];
            int length = str.Length, j = 0;
            for (int i = 0; i < length; i++)
            {
                byte n = (byte)str[i];
                if (n > 0x60)
                {
                    n = (byte)(n - 0x57);
                }
                else if (n > 0x40)
                {
                    n = (byte)(n - 0x37);
                }
                else
                {
                    n = (byte)(n - 0x30);
                }

                byte m = (byte)str[++i];
                if (m > 0x60)
                {
                    m = (byte)(m - 0x57);
                }
                else if (m > 0x40)
                {
                    m = (byte)(m - 0x37);
                }
                else
                {
                    m = (byte)(m - 0x30);
                }
                values[j] = (byte)((n << 4) + m);
                j++;
            }
            return values;
        }
        #endregion
    }
}
