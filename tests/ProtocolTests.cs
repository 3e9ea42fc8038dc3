/*
 * Checks the wire formats that the Safebrowsing client builds and parses. These are the list
 * request body, the update response with its delay, deletes and redirect URLs, and the binary add
 * and sub chunks. They also include the full-hash request and response, chunk range strings, host
 * keys, and the host and path expressions hashed for a lookup. The static helpers build bodies
 * from ISO-8859-1 text and raw bytes, and the DAO tests reuse them through a static import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Safebrowsing;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The Safe Browsing v2 wire formats that list updates and lookups rest on, from hand-built bytes.
    /// </summary>
    public class ProtocolTests
    {
        internal static byte[] Bytes(string text)
        {
            // ISO-8859-1 maps each character 0 to 255 to exactly one byte, so text headers and
            // binary data in a body line up byte for byte.
            return Encoding.GetEncoding("ISO-8859-1").GetBytes(text);
        }

        /// <summary>
        /// Joins strings (as ISO-8859-1) and byte arrays into one body.
        /// </summary>
        internal static byte[] Body(params object[] parts)
        {
            // Each part that is not a byte array is cast to string, so a part of any other type
            // throws InvalidCastException.
            return parts.SelectMany(part => part as byte[] ?? Bytes((string)part)).ToArray();
        }

        internal static byte[] Sha256(string text)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Bytes(text));
            }
        }

        [Fact]
        public void DataRequestWritesEachListWithItsChunkRanges()
        {
            var request = new DataRequest();
            // Add chunks {3,1,2,7} are sorted and compressed to "1-3,7". A null or empty array
            // writes no part for that kind. A list with neither kind is written as its name and
            // the semicolon alone, and a list may appear more than once.
            request.AddDataListRequest(SafebrowsingList.PhishingList, new[] {3, 1, 2, 7}, new[] {5});
            request.AddDataListRequest(SafebrowsingList.MalwareList, null, new[] {9, 10});
            request.AddDataListRequest(SafebrowsingList.PhishingList, new int[0], null);

            Assert.Equal("googpub-phish-shavar;a:1-3,7:s:5\ngoog-malware-shavar;s:9-10\ngoogpub-phish-shavar;\n", request.ToString());
        }

        [Fact]
        public void DataResponseReadsDelayListsDeletesAndRedirects()
        {
            // The blank line ends parsing, so the list named after it is never read and, though
            // unknown, does not throw. Redirect URLs come without a scheme and are read as http.
            var response = new DataResponse(Bytes(
                "n:1200\ni:googpub-phish-shavar\nu:127.0.0.1:8080/r?x=1\nad:1-3,5\nsd:7\n" +
                "i:goog-malware-shavar\nu:127.0.0.1:8080/r?x=2\n\ni:ignored-after-blank\n"));

            Assert.Equal(1200, response.MinDelay);
            Assert.False(response.Reset);
            Assert.Equal(2, response.DataLists.Count);
            DataListResponse phishing = response.DataLists[0];
            Assert.Same(SafebrowsingList.PhishingList, phishing.List);
            Assert.Equal(new Uri("http://127.0.0.1:8080/r?x=1"), phishing.RedirectUrls.Single());
            Assert.Equal(new[] {1, 2, 3, 5}, phishing.AddChunksToDelete);
            Assert.Equal(new[] {7}, phishing.SubChunksToDelete);
            Assert.Same(SafebrowsingList.MalwareList, response.DataLists[1].List);
            Assert.Empty(response.DataLists[1].AddChunksToDelete);
        }

        [Fact]
        public void DataResponseResetStopsParsing()
        {
            // The reset line sets Reset and drops the list already started along with everything
            // after it. The delay read before it is kept.
            var response = new DataResponse(Bytes("n:60\ni:googpub-phish-shavar\nr:pleasereset\ni:goog-malware-shavar\n"));

            Assert.True(response.Reset);
            Assert.Equal(60, response.MinDelay);
            Assert.Empty(response.DataLists);
        }

        [Fact]
        public void DataResponseRejectsAnUnknownList()
        {
            Assert.Throws<ApplicationException>(() => new DataResponse(Bytes("i:no-such-list\n")));
        }

        [Fact]
        public void RedirectResponseReadsAddAndSubChunks()
        {
            // Add data is host key 5 as four big-endian bytes, count 2 and two 4-byte prefixes,
            // then host key 6 with count 0 for the host alone: 18 bytes. Sub data is host key 5,
            // count 0 and add chunk 9, then host key 6, count 1, add chunk 9 and one prefix: 22
            // bytes.
            byte[] addData = {0, 0, 0, 5, 2, 0xAA, 0xBB, 0xCC, 0xDD, 1, 2, 3, 4, 0, 0, 0, 6, 0};
            byte[] subData = {0, 0, 0, 5, 0, 0, 0, 0, 9, 0, 0, 0, 6, 1, 0, 0, 0, 9, 1, 2, 3, 4};

            // Each header gives chunk number, prefix size and byte length, and the length must
            // match the bytes that follow.
            var response = new RedirectResponse(Body("a:9:4:18\n", addData, "s:12:4:22\n", subData));

            Chunk add = response.AddChunks.Single();
            Assert.Equal(9, add.Number);
            Assert.Equal(ChunkType.Add, add.Type);
            Assert.Equal(5, add.ChunkDataList[0].HostKey);
            Assert.Equal(new[] {"AABBCCDD", "01020304"}, add.ChunkDataList[0].Prefixes);
            Assert.Equal(6, add.ChunkDataList[1].HostKey);
            Assert.Empty(add.ChunkDataList[1].Prefixes);

            Chunk sub = response.SubChunks.Single();
            Assert.Equal(12, sub.Number);
            Assert.Equal(ChunkType.Sub, sub.Type);
            Assert.Empty(sub.ChunkDataList[0].SubDataPrefixes[9]);
            Assert.Equal(new[] {"01020304"}, sub.ChunkDataList[1].SubDataPrefixes[9]);
        }

        [Fact]
        public void RedirectResponseSkipsAMalformedChunkHeader()
        {
            // The non-numeric chunk number drops only that chunk, and parsing goes on with the
            // next header.
            var response = new RedirectResponse(Bytes("a:x:4:0\ns:3:4:0\n"));

            Assert.Empty(response.AddChunks);
            Assert.Equal(3, response.SubChunks.Single().Number);
        }

        [Fact]
        public void HashRequestWritesHeaderAndPrefixBytes()
        {
            // The header is prefix size and total byte count, followed by the hex prefixes as raw
            // bytes: one 4-byte prefix gives "4:4", two give "4:8".
            Assert.Equal(Bytes("4:4\n").Concat(new byte[] {0xAB, 0x01, 0xFF, 0x10}),
                new HashRequest("ab01ff10").ToBytes());
            Assert.Equal(Bytes("4:8\n").Concat(new byte[] {1, 2, 3, 4, 5, 6, 7, 8}),
                new HashRequest(4, new[] {"01020304", "05060708"}).ToBytes());
        }

        [Fact]
        public void HashResponseReadsEntriesAndSkipsUnknownLists()
        {
            byte[] first = Sha256("a.example.com/"), second = Sha256("b.example.com/");
            // Each entry header is list name, add chunk number and byte length, with 32 bytes per
            // hash, so 64 bytes carry two hashes. The 32 bytes under the unknown list are skipped
            // instead of being read as the next header.
            byte[] body = Body("no-such-list:1:32\n", first, "goog-malware-shavar:17:64\n", first, second);

            HashResponseEntry entry = new HashResponse(body).HashResponseEntries.Single();

            Assert.Same(SafebrowsingList.MalwareList, entry.List);
            Assert.Equal(17, entry.AddChunkNumber);
            Assert.Equal(new[] {Utils.ByteToHex(first), Utils.ByteToHex(second)}, entry.Hashes);
            Assert.Empty(new HashResponse(new byte[0]).HashResponseEntries);
        }

        [Fact]
        public void RangeListsJoinAndSplit()
        {
            // Numbers are sorted before joining, and runs of consecutive numbers become "a-b".
            // Splitting ignores non-numeric items, removes duplicates and reads the reversed range
            // "3-1" as 1 to 3.
            Assert.Equal("1-3,5,7-8", Utils.JoinRangeList(new List<int> {7, 1, 2, 3, 5, 8}));
            Assert.Equal("4", Utils.JoinRangeList(new[] {4}));
            Assert.Equal(string.Empty, Utils.JoinRangeList(new int[0]));
            Assert.Equal(new[] {1, 2, 3, 5}, Utils.SplitRangeList("1-3,5,x,3"));
            Assert.Equal(new[] {1, 2, 3}, Utils.SplitRangeList("3-1"));
        }

        [Fact]
        public void HostKeysAreTheLastTwoAndThreeLabels()
        {
            // A host key is the first four bytes of the SHA-256 of "host/" read as an int. For
            // a.b.example.com the keys come from the last three labels, then the last two. A
            // two-label host gives one key, and an IP address is used whole.
            Func<string, int> key = text => Utils.ToInt(Sha256(text), 0);

            Assert.Equal(new[] {key("b.example.com/"), key("example.com/")},
                Utils.GetHostKeys(new Uri("http://a.b.example.com/x.html")));
            Assert.Equal(new[] {key("example.com/")}, Utils.GetHostKeys(new Uri("http://example.com/")));
            Assert.Equal(new[] {key("10.0.0.1/")}, Utils.GetHostKeys(new Uri("http://10.0.0.1/a")));
        }

        [Fact]
        public void ExpressionsPairHostSuffixesWithPathPrefixes()
        {
            var uri = new Uri("http://a.b.c.example.com/1/2.html?p=1");

            // Host components are the full host, then suffixes from two labels upward, up to the
            // count given. Path components are the path with query, the path without it, "/" and
            // then directory prefixes. Hashed expressions pair each host with each path, host
            // first, and return the SHA-256 hex of each pair.
            Assert.Equal(new[] {"a.b.c.example.com", "example.com", "c.example.com"}, Utils.GetHostPrefixComponents(uri, 2));
            Assert.Equal(new[] {"/1/2.html?p=1", "/1/2.html", "/", "/1/"}, Utils.GetPathSuffixComponents(uri, 4));
            Assert.Equal(new[] {"/"}, Utils.GetPathSuffixComponents(new Uri("http://example.com/"), 4));
            Assert.Equal(new[] {"10.0.0.1"}, Utils.GetHostPrefixComponents(new Uri("http://10.0.0.1/"), 4));

            List<string> hashed = Utils.GetHashedSuffixPrefixExpressions(new Uri("http://x.example.com/a.html"), 4, 4);
            Assert.Equal(new[] {"x.example.com/a.html", "x.example.com/", "example.com/a.html", "example.com/"}
                .Select(Utils.ComputeSha256Hash), hashed);
            Assert.Equal(Utils.ByteToHex(Sha256("example.com/")), Utils.ComputeSha256Hash("example.com/"));
        }

        [Fact]
        public void HashedExpressionsComeOutTheSameOnSeveralThreads()
        {
            // Expected values are computed once on the test thread. Four tasks then recompute
            // disjoint strides of the 2000 URLs (indices first, first+4, …) at the same time, so
            // any state shared inside the hashing would show as a mismatch. Assert failures inside
            // the tasks surface through WaitAll.
            Uri[] uris = Enumerable.Range(0, 2000).Select(i => new Uri("http://a.host" + i + ".example.com/x.html")).ToArray();
            List<string>[] expressions = uris.Select(uri => Utils.GetHashedSuffixPrefixExpressions(uri, 4, 4)).ToArray();

            Task.WaitAll(Enumerable.Range(0, 4).Select(first => Task.Run(() =>
            {
                for (int i = first; i < uris.Length; i += 4)
                    Assert.Equal(expressions[i], Utils.GetHashedSuffixPrefixExpressions(uris[i], 4, 4));
            })).ToArray());
        }
    }
}
