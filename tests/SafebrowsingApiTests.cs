/*
 * Runs SafebrowsingApi end to end against a local HTTP server fed from the LISTS text. Each test
 * points the default base address at the server, creates the API on a new temporary database and
 * waits for list-update events. It then checks stored chunk numbers, lookups, cached answers,
 * deletes, resets, stored full hashes, backoff and error timing. Disposables are collected as they
 * are made and disposed in reverse, so each API is disposed before the server it talks to, and the
 * database file is deleted last.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Safebrowsing;
using Safebrowsing.Properties;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// List updates and lookups through SafebrowsingApi against the stand-in server.
    /// </summary>
    public class SafebrowsingApiTests : IDisposable
    {
        /// <summary>
        /// Each line gives list, chunk type, chunk number and expression. The sub line carries one
        /// more number, the add chunk 2 whose taken.example.net entry it takes back, so lookups of
        /// that URL are expected to fail.
        /// </summary>
        private const string LISTS =
            "googpub-phish-shavar a 1 evil.example.com/login.html\n" +
            "googpub-phish-shavar a 1 phish.example.org/\n" +
            "googpub-phish-shavar a 2 taken.example.net/\n" +
            "googpub-phish-shavar s 3 2 taken.example.net/\n" +
            "goog-malware-shavar a 1 bad.example.com/download/\n" +
            "goog-malware-shavar a 2 malware.info/\n";

        private static readonly SafebrowsingList PHISHING = SafebrowsingList.PhishingList;
        private static readonly SafebrowsingList MALWARE = SafebrowsingList.MalwareList;
        private static readonly List<SafebrowsingList> BOTH = new List<SafebrowsingList> {PHISHING, MALWARE};

        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own database
        /// file name.
        /// </summary>
        private readonly string m_Database = Path.Combine(Path.GetTempPath(), "sb-api-" + Guid.NewGuid().ToString("N") + ".db");
        private readonly List<IDisposable> m_Disposables = new List<IDisposable>();
        private readonly List<SafebrowsingList> m_Updated = new List<SafebrowsingList>();

        public void Dispose()
        {
            m_Disposables.Reverse();
            m_Disposables.ForEach(item => item.Dispose());
            File.Delete(m_Database);
        }

        private StubServer Serve(string data)
        {
            // DefaultBaseAddress is static, so each test that serves data overwrites the address
            // used by all lists with the default service point.
            var server = new StubServer(data, 2);
            m_Disposables.Add(server);
            SafebrowsingApiServicePoint.DefaultBaseAddress = server.BaseAddress;
            return server;
        }

        private SafebrowsingApi CreateApi(IEnumerable<SafebrowsingList> lists, BackoffPolicy backoffPolicy = null,
            MaintenancePolicy maintenancePolicy = null)
        {
            // The default maintenance policy has a zero first delay so updates start as soon as
            // Start runs. The DB maintenance policy is null.
            var api = new SafebrowsingApi(m_Database, "key", "1.0", lists,
                maintenancePolicy ?? new MaintenancePolicy {FirstRequestDelay = TimeSpan.Zero}, backoffPolicy, null);
            m_Disposables.Add(api);
            // Update events may arrive on another thread, so the record of updated lists is locked
            // both here and where it is read.
            api.SafebrowsingListUpdated += (sender, e) => { lock (m_Updated) m_Updated.Add(e.List); };
            return api;
        }

        /// <summary>
        /// Starts the API and waits until each list has been updated once more.
        /// </summary>
        private SafebrowsingApi StartApi(IEnumerable<SafebrowsingList> lists, BackoffPolicy backoffPolicy = null)
        {
            SafebrowsingApi api = CreateApi(lists, backoffPolicy);
            api.Start();
            WaitForUpdates(lists);
            return api;
        }

        private void WaitForUpdates(IEnumerable<SafebrowsingList> lists)
        {
            // Clearing first means only updates recorded after this point count toward the wait.
            lock (m_Updated) m_Updated.Clear();
            WaitUntil(() => { lock (m_Updated) return lists.All(m_Updated.Contains); });
        }

        internal static void WaitUntil(Func<bool> condition, int pollMilliseconds = 50)
        {
            // A 30-second deadline; the assertion fails the test with "timed out" instead of
            // letting it hang.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!Holds(condition))
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(pollMilliseconds);
            }
        }

        /// <summary>
        /// A database read that fails while the running API recreates the file means "not yet".
        /// </summary>
        private static bool Holds(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (SQLiteException)
            {
                // Only SQLiteException counts as "not yet"; any other exception ends the wait and
                // fails the test.
                return false;
            }
        }

        private List<int> AddChunks(SafebrowsingList list)
        {
            return StoredChunks(Resources.Sql_SelectAddChunksNumbers, list);
        }

        /// <summary>
        /// Reads chunk numbers through a read-only connection of its own, which can neither create
        /// nor delete nor reset the database that the running API keeps.
        /// </summary>
        private List<int> StoredChunks(string selectChunksNumbers, SafebrowsingList list)
        {
            // FailIfMissing makes a missing file raise an error, which Holds treats as not yet,
            // instead of creating an empty database. The SQL text comes from the library's
            // resources and is bound to the list's id.
            using (var connection = new SQLiteConnection("Data Source=" + m_Database + ";Read Only=True;FailIfMissing=True"))
            using (SQLiteCommand command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = selectChunksNumbers;
                command.Parameters.Add(new SQLiteParameter("list_id", list.ListId));
                var chunkNumbers = new List<int>();
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read()) chunkNumbers.Add(reader.GetInt32(0));
                }
                return chunkNumbers;
            }
        }

        private static Uri Url(string text)
        {
            return new Uri(text);
        }

        [Fact]
        public void AnUpdateStoresTheServersChunks()
        {
            Serve(LISTS);
            SafebrowsingApi api = StartApi(BOTH);

            Assert.True(api.IsStarted);
            // Phishing stores add chunks 1 and 2 and sub chunk 3; malware stores add chunks 1 and
            // 2.
            Assert.Equal(new[] {1, 2}, AddChunks(PHISHING));
            Assert.Equal(new[] {3}, StoredChunks(Resources.Sql_SelectSubChunksNumbers, PHISHING));
            Assert.Equal(new[] {1, 2}, AddChunks(MALWARE));
        }

        [Fact]
        public void LookupInOneListIsConfirmedByTheFullHash()
        {
            Serve(LISTS);
            SafebrowsingApi api = StartApi(BOTH);

            Assert.True(api.LookupUrl(Url("http://evil.example.com/login.html"), PHISHING));
            Assert.True(api.LookupUrl(Url("http://www.phish.example.org/any/page.html?q=1"), PHISHING));
            Assert.True(api.LookupUrl(Url("http://malware.info/x"), MALWARE));
            Assert.False(api.LookupUrl(Url("http://evil.example.com/other.html"), PHISHING));
            Assert.False(api.LookupUrl(Url("http://evil.example.com/login.html"), MALWARE));
            Assert.False(api.LookupUrl(Url("http://good.example.org/"), PHISHING));
        }

        [Fact]
        public void LookupInSeveralListsNamesTheListThatHoldsTheUrl()
        {
            Serve(LISTS);
            SafebrowsingApi api = StartApi(BOTH);

            // With several lists the list holding the URL is returned, or null. bad.example.com/
            // misses because the listed expression's path is "/download/". Leaving malware out of
            // the lists hides its entry.
            Assert.Same(PHISHING, api.LookupUrl(Url("http://phish.example.org/"), BOTH));
            Assert.Same(MALWARE, api.LookupUrl(Url("http://bad.example.com/download/setup.exe"), BOTH));
            Assert.Null(api.LookupUrl(Url("http://bad.example.com/"), BOTH));
            Assert.Null(api.LookupUrl(Url("http://bad.example.com/download/setup.exe"), new List<SafebrowsingList> {PHISHING}));
        }

        [Fact]
        public void AListWithItsOwnServicePointIsUpdatedAndLookedUpThroughIt()
        {
            StubServer server = Serve("test-own-shavar a 4 own.example.com/page.html\n");
            // The default address is moved away from the server, so this list can reach it only
            // through its own service point.
            SafebrowsingApiServicePoint.DefaultBaseAddress = "http://127.0.0.1:9/safebrowsing/";
            // The list is looked up by name first, so a list registered by an earlier run in the
            // same process is reused.
            var ownList = SafebrowsingList.GetListByName("test-own-shavar") ?? new SafebrowsingList(30, "test-own-shavar",
                new SafebrowsingApiServicePoint(new Uri(server.BaseAddress + "downloads"), new Uri(server.BaseAddress + "gethash")));
            // Finding it by id 30 shows the list is registered process-wide.
            Assert.Same(ownList, SafebrowsingList.GetListById(30));

            SafebrowsingApi api = StartApi(new[] {ownList});

            Assert.Equal(new[] {4}, AddChunks(ownList));
            Assert.True(api.LookupUrl(Url("http://own.example.com/page.html"), ownList));
        }

        [Fact]
        public void CachedAnswersDependOnTheUrlAndTheListsAsked()
        {
            Serve(LISTS);
            SafebrowsingApi api = StartApi(BOTH);

            // Asking again for ok.html after login.html must not return login.html's answer. An
            // answer cached for one list or list set must not be returned for another.
            Assert.False(api.LookupUrl(Url("http://evil.example.com/ok.html"), PHISHING));
            Assert.True(api.LookupUrl(Url("http://evil.example.com/login.html"), PHISHING));
            Assert.False(api.LookupUrl(Url("http://evil.example.com/ok.html"), PHISHING));

            Assert.False(api.LookupUrl(Url("http://malware.info/"), PHISHING));
            Assert.True(api.LookupUrl(Url("http://malware.info/"), MALWARE));

            Assert.Same(PHISHING, api.LookupUrl(Url("http://evil.example.com/login.html"), BOTH));
            Assert.Null(api.LookupUrl(Url("http://evil.example.com/ok.html"), BOTH));
            Assert.Null(api.LookupUrl(Url("http://evil.example.com/login.html"), new List<SafebrowsingList> {MALWARE}));
        }

        [Fact]
        public void ASubChunkTakesAnEntryBack()
        {
            Serve(LISTS);
            SafebrowsingApi api = StartApi(BOTH);

            // Sub chunk 3 takes this entry back out of add chunk 2, so it is missing from the
            // single list and from both lists.
            Assert.False(api.LookupUrl(Url("http://taken.example.net/"), PHISHING));
            Assert.Null(api.LookupUrl(Url("http://taken.example.net/"), BOTH));
        }

        [Fact]
        public void AChunkDroppedFromTheServerIsDeletedOnTheNextUpdate()
        {
            StubServer server = Serve(LISTS);
            SafebrowsingApi api = StartApi(BOTH);
            Assert.True(api.LookupUrl(Url("http://phish.example.org/"), PHISHING));

            // The rewritten lines no longer name the phishing list, so the server stops offering
            // its add chunk 1. The test polls until only chunk 2 is stored, then waits for one
            // more full update of both lists before looking up.
            File.WriteAllText(server.DataFile, LISTS.Replace("googpub-phish-shavar a 1 ", "# "));
            WaitUntil(() => AddChunks(PHISHING).SequenceEqual(new[] {2}));
            WaitForUpdates(BOTH);

            Assert.False(api.LookupUrl(Url("http://phish.example.org/"), PHISHING));
            Assert.True(api.LookupUrl(Url("http://malware.info/"), MALWARE));
        }

        [Fact]
        public void AResetEmptiesTheDatabaseAndReloadsTheLists()
        {
            StubServer server = Serve(LISTS);
            SafebrowsingApi api = StartApi(BOTH);

            // The new data drops malware and replaces phishing chunk 1 with another entry. The API
            // is expected to end with no malware chunks and phishing chunk 1 only, which means
            // emptying the database and loading again. Holds covers reads that fail while the file
            // is recreated.
            File.WriteAllText(server.DataFile, "googpub-phish-shavar a 1 other.example.com/\n");
            WaitUntil(() => AddChunks(MALWARE).Count == 0 && AddChunks(PHISHING).SequenceEqual(new[] {1}));
            WaitForUpdates(new[] {PHISHING});

            Assert.True(api.LookupUrl(Url("http://other.example.com/"), PHISHING));
            Assert.False(api.LookupUrl(Url("http://malware.info/"), MALWARE));
        }

        [Fact]
        public void AStoredFullHashIsReusedWhileTheListIsFresh()
        {
            StubServer server = Serve(LISTS);
            using (SafebrowsingApi api = StartApi(BOTH))
            {
                // This lookup stores the server's full hash in the database.
                Assert.True(api.LookupUrl(Url("http://evil.example.com/login.html"), PHISHING));
            }
            server.Stop();

            // The API is created but not started, so the answer can come only from the hash stored
            // in the file while the list counts as fresh. Backoff is not entered.
            SafebrowsingApi fresh = CreateApi(BOTH);
            Assert.True(fresh.LookupUrl(Url("http://evil.example.com/login.html"), PHISHING));
            Assert.False(fresh.BackoffMode);
        }

        [Fact]
        public void BackoffStartsAfterTwoErrorsAndAnswersWithoutTheNetwork()
        {
            StubServer server = Serve(LISTS);
            // Backoff lasts one 3-second interval.
            var policy = new BackoffPolicy {ErrorIntervals = new[] {TimeSpan.FromSeconds(3)}};
            SafebrowsingApi api = StartApi(BOTH, policy);
            api.Stop();
            server.Stop();
            Uri listed = Url("http://evil.example.com/login.html");

            // With the server down, the first failed lookup answers false without backoff, and the
            // second failure switches backoff on.
            Assert.False(api.LookupUrl(listed, PHISHING));
            Assert.False(api.BackoffMode);
            Assert.Null(api.LookupUrl(listed, BOTH));
            Assert.True(api.BackoffMode);

            // Restarting on the same port keeps the base address valid. During backoff the lookups
            // still answer false and null without reaching it.
            server.Start(server.Port);
            Assert.False(api.LookupUrl(listed, PHISHING));
            Assert.Null(api.LookupUrl(listed, BOTH));

            // After the interval has passed the lookup reaches the server again, confirms the hash
            // and leaves backoff.
            Thread.Sleep(3100);
            Assert.True(api.LookupUrl(listed, PHISHING));
            Assert.False(api.BackoffMode);
        }

        [Fact]
        public void ASuccessfulUpdateAfterAnErrorFollowsTheServersDelayAgain()
        {
            // Binding to port 0 gets a free port from the system. It is released and then used for
            // the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string baseAddress = "http://127.0.0.1:" + ((IPEndPoint) probe.LocalEndpoint).Port + "/safebrowsing/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(baseAddress);
            listener.Start();
            m_Disposables.Add(listener);
            int requests = 0;
            // The background thread answers the first request with status 503 and later ones with
            // "n:1800". It reads each request body before replying. GetContext throws once the
            // listener is disposed at test end, which ends the thread.
            new Thread(() =>
            {
                byte[] reply = Encoding.ASCII.GetBytes("n:1800\n");
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    new StreamReader(context.Request.InputStream).ReadToEnd();
                    if (Interlocked.Increment(ref requests) == 1) context.Response.StatusCode = 503;
                    else context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            }) {IsBackground = true}.Start();
            SafebrowsingApiServicePoint.DefaultBaseAddress = baseAddress;
            // After the 503 the next update follows the first error interval of one second. Once
            // it succeeds, the server's 1800-second delay must apply again. So in the next 3.5
            // seconds no third request may come, and exactly 2 are counted.
            var policy = new MaintenancePolicy
            {
                FirstRequestDelay = TimeSpan.Zero,
                ErrorIntervals = new[] {TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)}
            };
            SafebrowsingApi api = CreateApi(BOTH, maintenancePolicy: policy);

            api.Start();
            WaitUntil(() => requests >= 2);
            Thread.Sleep(3500);

            Assert.Equal(2, requests);
        }
    }
}
