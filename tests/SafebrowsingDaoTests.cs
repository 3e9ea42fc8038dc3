/*
 * Exercises SafebrowsingDao directly on a temporary file for each test. Chunks are built with the
 * ProtocolTests helpers from 4-byte SHA-256 prefixes of example.com expressions, saved, and read
 * back by host key. Other tests cover chunk deletes, stored full hashes, the list update time and
 * reset. They also cover upgrading an older schema, recreating a file whose status table is empty,
 * and timed reindex and vacuum. Execute and ReadMaintenanceTimes open their own connections to
 * change or read the file outside the DAO.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Safebrowsing;
using Xunit;
using static Security.Tests.ProtocolTests;

namespace Security.Tests
{
    /// <summary>
    /// The local database through SafebrowsingDao on a temporary file, with chunks parsed by
    /// RedirectResponse from hand-made bytes.
    /// </summary>
    public class SafebrowsingDaoTests : IDisposable
    {
        private static readonly SafebrowsingList PHISHING = SafebrowsingList.PhishingList;
        private static readonly List<SafebrowsingList> BOTH = new List<SafebrowsingList> {SafebrowsingList.PhishingList, SafebrowsingList.MalwareList};

        private readonly string m_Database = Path.Combine(Path.GetTempPath(), "sb-dao-" + Guid.NewGuid().ToString("N") + ".db");

        /// <summary>
        /// HOST is the 4-byte prefix of the hash of "example.com/", and its int value is the host
        /// key under which entries are stored. LOGIN and PAY are prefixes of two pages on that
        /// host.
        /// </summary>
        private static readonly byte[] HOST = Sha256("example.com/").Take(4).ToArray();
        private static readonly int HOST_KEY = Utils.ToInt(HOST, 0);
        private static readonly byte[] LOGIN = Sha256("example.com/login.html").Take(4).ToArray();
        private static readonly byte[] PAY = Sha256("example.com/pay.html").Take(4).ToArray();

        public void Dispose()
        {
            File.Delete(m_Database);
        }

        /// <summary>
        /// Add chunk 1: the host key with two prefixes and the host key alone; sub chunk 5 takes
        /// the second prefix back out of add chunk 1.
        /// </summary>
        private static void SaveSample(SafebrowsingDao dao)
        {
            // The add body is host key, count 2, LOGIN, PAY, then host key with count 0 for the
            // host-only entry. The sub body is host key, count 1, add chunk number 1 as four
            // big-endian bytes, then PAY. Header lengths come from the arrays themselves.
            byte[] add = Body(HOST, new byte[] {2}, LOGIN, PAY, HOST, new byte[] {0});
            byte[] sub = Body(HOST, new byte[] {1, 0, 0, 0, 1}, PAY);
            var redirect = new RedirectResponse(Body("a:1:4:" + add.Length + "\n", add, "s:5:4:" + sub.Length + "\n", sub));
            // The response names the phishing list with no deletes, and the redirect's chunks are
            // stored under it.
            dao.SaveApiResponse(Response("i:googpub-phish-shavar\n"), new[] {redirect});
        }

        private static DataListResponse Response(string text)
        {
            return new DataResponse(Bytes(text)).DataLists.Single();
        }

        private void Execute(string sql, params SQLiteParameter[] parameters)
        {
            using (var connection = new SQLiteConnection("Data Source=" + m_Database))
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Parameters.AddRange(parameters);
                    command.ExecuteNonQuery();
                }
            }
        }

        private DateTime[] ReadMaintenanceTimes()
        {
            using (var connection = new SQLiteConnection("Data Source=" + m_Database))
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT last_reindex_time, last_vacuum_time FROM status";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        reader.Read();
                        return new[] {reader.GetDateTime(0), reader.GetDateTime(1)};
                    }
                }
            }
        }

        [Fact]
        public void SavedChunksAreFoundByHostKeyLessWhatASubChunkTakesBack()
        {
            using (var dao = new SafebrowsingDao(m_Database))
            {
                SaveSample(dao);

                // Ordering puts the null prefix of the host-only entry first, then LOGIN. PAY is
                // gone because sub chunk 5 took it back, and no full hash has been stored yet.
                UrlHashEntry[] entries = dao.FindUrlHashes(HOST_KEY, PHISHING).OrderBy(e => e.Prefix).ToArray();
                Assert.Equal(new[] {null, Utils.ByteToHex(LOGIN)}, entries.Select(e => e.Prefix));
                Assert.All(entries, e => Assert.Equal(1, e.ChunkNumber));
                Assert.All(entries, e => Assert.Null(e.FullHash));

                // The overload taking several lists fills in each entry's list. Asking for malware
                // alone, in either form, finds nothing.
                List<UrlHashEntry> inLists = dao.FindUrlHashes(HOST_KEY, BOTH);
                Assert.Equal(entries.Select(e => e.Prefix), inLists.OrderBy(e => e.Prefix).Select(e => e.Prefix));
                Assert.All(inLists, e => Assert.Same(PHISHING, e.List));
                Assert.Empty(dao.FindUrlHashes(HOST_KEY, SafebrowsingList.MalwareList));
                Assert.Empty(dao.FindUrlHashes(HOST_KEY, new List<SafebrowsingList> {SafebrowsingList.MalwareList}));

                Assert.Equal(new[] {1}, dao.GetAddChunksNumbers(PHISHING));
                Assert.Equal(new[] {5}, dao.GetSubChunksNumbers(PHISHING));
                Assert.Empty(dao.GetAddChunksNumbers(SafebrowsingList.MalwareList));
            }
        }

        [Fact]
        public void AWholeHostSubChunkTakesBackEveryPrefix()
        {
            using (var dao = new SafebrowsingDao(m_Database))
            {
                SaveSample(dao);
                // Count 0 followed by add chunk 1 is a sub entry with no prefix. It removes
                // everything under this host key in add chunk 1, including the host-only entry.
                byte[] sub = Body(HOST, new byte[] {0, 0, 0, 0, 1});
                dao.SaveApiResponse(Response("i:googpub-phish-shavar\n"), new[] {new RedirectResponse(Body("s:6:4:" + sub.Length + "\n", sub))});

                Assert.Empty(dao.FindUrlHashes(HOST_KEY, PHISHING));
            }
        }

        [Fact]
        public void DeletesRemoveChunksAndTheirData()
        {
            using (var dao = new SafebrowsingDao(m_Database))
            {
                SaveSample(dao);
                // "ad:1" and "sd:5" delete both chunks and their data, and no redirects are given.
                dao.SaveApiResponse(Response("i:googpub-phish-shavar\nad:1\nsd:5\n"), new RedirectResponse[0]);

                Assert.Empty(dao.GetAddChunksNumbers(PHISHING));
                Assert.Empty(dao.GetSubChunksNumbers(PHISHING));
                Assert.Empty(dao.FindUrlHashes(HOST_KEY, BOTH));
            }
        }

        [Fact]
        public void ASavedFullHashComesBackAndTheListTimeMoves()
        {
            using (var dao = new SafebrowsingDao(m_Database))
            {
                // A list never updated reports 2000-01-01. Saving a response moves its time to
                // now, checked within one second either side.
                Assert.Equal(new DateTime(2000, 1, 1), dao.GetTimeUpdated(PHISHING));
                DateTime before = DateTime.Now.AddSeconds(-1);
                SaveSample(dao);
                Assert.InRange(dao.GetTimeUpdated(PHISHING), before, DateTime.Now.AddSeconds(1));

                string loginHash = Utils.ComputeSha256Hash("example.com/login.html");
                string hostHash = Utils.ComputeSha256Hash("example.com/");
                // A full hash is attached by list, add chunk, host key and prefix, with null for
                // the host-only entry. ToDictionary below maps that null prefix to "".
                dao.SaveHash(PHISHING, 1, HOST_KEY, Utils.ByteToHex(LOGIN), loginHash);
                dao.SaveHash(PHISHING, 1, HOST_KEY, null, hostHash);

                Dictionary<string, string> hashes = dao.FindUrlHashes(HOST_KEY, PHISHING).ToDictionary(e => e.Prefix ?? "", e => e.FullHash);
                Assert.Equal(loginHash, hashes[Utils.ByteToHex(LOGIN)]);
                Assert.Equal(hostHash, hashes[""]);
            }
        }

        [Fact]
        public void ResetEmptiesTheDatabase()
        {
            using (var dao = new SafebrowsingDao(m_Database))
            {
                SaveSample(dao);
                dao.Reset();

                Assert.Empty(dao.GetAddChunksNumbers(PHISHING));
                Assert.Empty(dao.FindUrlHashes(HOST_KEY, PHISHING));
            }
        }

        [Fact]
        public void ASchema30DatabaseIsUpgradedKeepingItsChunks()
        {
            using (var dao = new SafebrowsingDao(m_Database))
            {
                SaveSample(dao);
            }
            // Makes the file look like a schema 3.0 database by dropping the hash column and
            // setting the version back. The reopened DAO keeps chunk 1 and can store and return
            // full hashes again.
            Execute("ALTER TABLE add_chunk_data DROP COLUMN hash; UPDATE status SET schema_version = @version",
                new SQLiteParameter("version", "3.0"));

            using (var dao = new SafebrowsingDao(m_Database))
            {
                Assert.Equal(new[] {1}, dao.GetAddChunksNumbers(PHISHING));
                dao.SaveHash(PHISHING, 1, HOST_KEY, null, Utils.ComputeSha256Hash("example.com/"));
                Assert.Contains(dao.FindUrlHashes(HOST_KEY, PHISHING), e => e.FullHash == Utils.ComputeSha256Hash("example.com/"));
            }
        }

        [Fact]
        public void AFileWithAnEmptyStatusTableIsRecreated()
        {
            using (var dao = new SafebrowsingDao(m_Database))
            {
                SaveSample(dao);
            }
            // Without a status row the file is recreated empty. Reading both maintenance times
            // succeeds only if a fresh status row exists, since GetDateTime throws when Read found
            // no row.
            Execute("DELETE FROM status");

            using (var dao = new SafebrowsingDao(m_Database))
            {
                Assert.Empty(dao.GetAddChunksNumbers(PHISHING));
                Assert.Equal(2, ReadMaintenanceTimes().Length);
            }
        }

        [Fact]
        public void MaintenanceReindexesAndVacuumsOnEachOwnSchedule()
        {
            // Opening and disposing a DAO once creates the schema and the status row that the
            // update below changes.
            new SafebrowsingDao(m_Database).Dispose();
            // The reindex time is set long ago and the vacuum time an hour ago. With one-day
            // periods and zero idle time, only the reindex is due while the DAO runs with its
            // 100-period timer.
            DateTime old = new DateTime(2001, 1, 1), recent = DateTime.Now.AddHours(-1);
            Execute("UPDATE status SET last_reindex_time = @old, last_vacuum_time = @recent",
                new SQLiteParameter("old", old), new SQLiteParameter("recent", recent));
            var policy = new DbMaintenancePolicy
            {
                DbMaintenanceTimerPeriod = 100,
                IdleTimeBeforeReindex = TimeSpan.Zero,
                IdleTimeBeforeVacuum = TimeSpan.Zero,
                ReindexPeriod = TimeSpan.FromDays(1),
                VacuumPeriod = TimeSpan.FromDays(1)
            };

            using (new SafebrowsingDao(m_Database, policy))
            {
                Thread.Sleep(1500);
            }

            DateTime[] times = ReadMaintenanceTimes();
            Assert.True(times[0] > recent, "reindexed");
            // The vacuum time must stay as set; comparing in "s" format checks it to the second.
            Assert.Equal(recent.ToString("s"), times[1].ToString("s"));
        }
    }
}
