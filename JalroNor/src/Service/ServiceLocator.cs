using System;
using System.Configuration;
using System.IO;
using Safebrowsing;

namespace Sollenix.Service
{
    /// <summary>
    /// Holds the engine of the service: the Safebrowsing API with its list updates.
    /// </summary>
    public class ServiceLocator
    {
        private static readonly ServiceLocator INSTANCE = new ServiceLocator();

        private SafebrowsingApi m_SafebrowsingApi;

        public static ServiceLocator Instance
        {
            get { return INSTANCE; }
        }

        /// <summary>
        /// Creates the Safebrowsing API on safebrowsing.db beside the binaries and starts its list
        /// updates. A non-empty SafebrowsingServer setting replaces the default server address.
        /// </summary>
        public void Start()
        {
            string server = ConfigurationManager.AppSettings["SafebrowsingServer"];
            if (!string.IsNullOrEmpty(server))
            {
                SafebrowsingApiServicePoint.DefaultBaseAddress = server;
            }

            m_SafebrowsingApi = new SafebrowsingApi(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "safebrowsing.db"),
                ConfigurationManager.AppSettings["SafebrowsingApiKey"],
                "5.7.916.4775",
                new[] {SafebrowsingList.PhishingList, SafebrowsingList.MalwareList});
            m_SafebrowsingApi.Start();

            Logger.Info("Safebrowsing API started.");
            Logger.Flush();
        }

        public void Stop()
        {
            m_SafebrowsingApi.Stop();
            m_SafebrowsingApi.Dispose();

            Logger.Info("Safebrowsing API stopped.");
            Logger.Flush();
        }
    }
}
