/*
 * Resolves host names to IP addresses with Dns.GetHostAddresses and keeps up to 100 results in a
 * shared least-recently-used Cache, so repeated names skip the resolver. Resolve throws on a null
 * name or a failed lookup. ResolveQuetly logs the failure and returns null instead.
 * GetHostEndpoint turns a "host[:port]" string into an IPv4 endpoint.
 */
#region

using System;
using System.Net;
using System.Net.Sockets;
using Safebrowsing.Commons.Collections;

#endregion

namespace Safebrowsing.Commons
{
    public static class DnsUtils
    {
        #region Constants

        private const int DNS_CACHE_SIZE = 100;

        #endregion

        #region Fields

        private static readonly Cache<string, IPAddress[]> DNS_CACHE = new Cache<string, IPAddress[]>(DNS_CACHE_SIZE);

        #endregion

        #region Static methods

        public static IPAddress[] Resolve(string hostNameOrAddress)
        {
            // The lock covers lookup, resolve and insert together, so two threads cannot resolve
            // and add the same name at once. It also means every resolution, including slow
            // network lookups, runs one at a time.
            lock (DNS_CACHE)
            {
                if (hostNameOrAddress == null)
                {
                    throw new ArgumentNullException("hostNameOrAddress");
                }
                IPAddress[] ipAddresses = DNS_CACHE.TryGetValue(hostNameOrAddress);
                if (ipAddresses == null)
                {
                    ipAddresses = Dns.GetHostAddresses(hostNameOrAddress);
                    if (ipAddresses != null)
                    {
                        DNS_CACHE.Add(hostNameOrAddress, ipAddresses);
                    }
                }
                return ipAddresses;
            }
        }

        public static IPAddress[] ResolveQuetly(string hostNameOrAddress)
        {
            try
            {
                return Resolve(hostNameOrAddress);
            }
            catch (Exception ex)
            {
                Logger.Verbose("Error on resolve host: {0}", ex);
                return null;
            }
        }

        public static IPEndPoint GetHostEndpoint(string host)
        {
            try
            {
                string[] splittedHost = host.Split(':');
                string hostName = splittedHost[0];
                int port;
                // The port defaults to 80 when it is missing or not numeric. "host:8080" gives
                // 8080, while "host" and "host:x" give 80.
                if (splittedHost.Length <= 1 || !int.TryParse(splittedHost[1], out port))
                {
                    port = 80;
                }
                IPAddress[] ipAddresses = Resolve(hostName);
                // Only the first IPv4 address is used. A host with only IPv6 addresses falls
                // through to null, and any exception is logged as a warning and also ends in null.
                foreach (IPAddress ipAddress in ipAddresses)
                {
                    if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return new IPEndPoint(ipAddress, port);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(string.Format("Error on try to get endpoint for host {0}:", host), ex);
            }
            return null;
        }

        #endregion
    }
}
