/*
 * Holds the pair of addresses used for data and hash requests, builds a default pair from
 * DefaultBaseAddress, and compares instances by value on both addresses.
 */
using System;

namespace Safebrowsing
{
	public class SafebrowsingApiServicePoint
	{
		public SafebrowsingApiServicePoint(Uri dataRequestUri, Uri hashRequestUri)
		{
			DataRequestUri = dataRequestUri;
			HashRequestUri = hashRequestUri;
		}

		public Uri DataRequestUri { get; private set; }
		public Uri HashRequestUri { get; private set; }

		/// <summary>
		/// Base address of the default service point, ending in "/"; both request addresses are
		/// built on it.
		/// </summary>
		public static string DefaultBaseAddress { get; set; } = "https://safebrowsing.clients.google.com/safebrowsing/";

		/// <summary>
		/// The key and version are inserted into the query unescaped. The base address is read at
		/// call time, so changing it affects only service points created afterwards.
		/// </summary>
		public static SafebrowsingApiServicePoint CreateDefaultServicePoint(string apiKey, string applicationVersion)
		{
			return new SafebrowsingApiServicePoint(new Uri($"{DefaultBaseAddress}downloads?client=api&apikey={apiKey}&appver={applicationVersion}&pver={Constants.API_VERSION}"),
				new Uri($"{DefaultBaseAddress}gethash?client=api&apikey={apiKey}&appver={applicationVersion}&pver={Constants.API_VERSION}"));
		}

		#region Object overrides

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj))
				return false;
			if (ReferenceEquals(this, obj))
				return true;
			// This is an exact type check, so an instance of a derived type never equals this one.
			if (obj.GetType() != typeof (SafebrowsingApiServicePoint))
				return false;
			return Equals((SafebrowsingApiServicePoint) obj);
		}

		public override string ToString()
		{
			return $"Service point. Data request uri: {DataRequestUri}. Hash request uri: {HashRequestUri}";
		}

		#endregion

		public bool Equals(SafebrowsingApiServicePoint other)
		{
			if (ReferenceEquals(null, other))
				return false;
			if (ReferenceEquals(this, other))
				return true;
			return Equals(other.DataRequestUri, DataRequestUri) && Equals(other.HashRequestUri, HashRequestUri);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Mixes both address hashes, with a null address counting as 0, so service points
				// that are equal on both addresses get equal hashes.
				return ((DataRequestUri != null ? DataRequestUri.GetHashCode() : 0)*397) ^
				       (HashRequestUri != null ? HashRequestUri.GetHashCode() : 0);
			}
		}
	}
}
