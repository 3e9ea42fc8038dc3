/*
 * Points the Safebrowsing client at the server named on the command line and waits up to a minute
 * until both the phishing and the malware list have reported an update. It then looks up each
 * remaining argument in those lists and prints the list that holds it, or "not listed". It returns
 * 2 for too few arguments, 1 when the wait times out and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Safebrowsing;

namespace SafebrowsingExample
{
    /// <summary>
    /// Usage: SafebrowsingExample.exe DATABASE SERVER URL...
    /// Updates the phishing and malware lists from SERVER (a base address such as
    /// http://127.0.0.1:8080/safebrowsing/) into DATABASE, then prints the list that holds each URL.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: SafebrowsingExample.exe DATABASE SERVER URL...");
                return 2;
            }

            SafebrowsingApiServicePoint.DefaultBaseAddress = args[1];
            var lists = new List<SafebrowsingList> {SafebrowsingList.PhishingList, SafebrowsingList.MalwareList};
            var updated = new HashSet<SafebrowsingList>();
            var bothUpdated = new ManualResetEvent(false);

            // A zero FirstRequestDelay lets the first list update start right after Start instead
            // of after the policy's usual delay.
            using (var api = new SafebrowsingApi(args[0], string.Empty, "1.0", lists,
                new MaintenancePolicy {FirstRequestDelay = TimeSpan.Zero}, null, new DbMaintenancePolicy()))
            {
                // The handler may run on another thread, so the set is locked. Because it is a
                // set, repeated updates of one list count once, and the event fires only when both
                // distinct lists have been seen.
                api.SafebrowsingListUpdated += (sender, e) =>
                {
                    lock (updated)
                    {
                        updated.Add(e.List);
                        if (updated.Count == lists.Count) bothUpdated.Set();
                    }
                };
                api.Start();

                if (!bothUpdated.WaitOne(TimeSpan.FromMinutes(1)))
                {
                    Console.WriteLine("The lists were not updated within a minute.");
                    return 1;
                }

                // Arguments from index 2 on are URLs; an argument that is not an absolute URI
                // makes the Uri constructor throw.
                for (int i = 2; i < args.Length; i++)
                {
                    SafebrowsingList list = api.LookupUrl(new Uri(args[i]), lists);
                    Console.WriteLine("{0} {1}", args[i], list != null ? list.Name : "not listed");
                }
            }
            return 0;
        }
    }
}
