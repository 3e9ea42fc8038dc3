/*
 * Wraps HTTP POST calls to the two service addresses and to redirect addresses, turning each reply
 * body into a response object. Every public request method goes through the byte-array Post. That
 * method sends the body and returns the bytes of a 200 reply, or null for any other status that
 * does not throw. A WebException is logged, its response is closed, and it is rethrown as
 * SafebrowsingApiException with a code from GetErrorCode; any other failure is wrapped with the
 * Unknown code. The Proxy property is read on every request, so setting it affects later calls.
 */
using System;
using System.IO;
using System.Net;

namespace Safebrowsing
{
	public class SafebrowsingApiClient
	{
		private readonly SafebrowsingApiServicePoint m_ApiServicePoint;

		public SafebrowsingApiClient(SafebrowsingApiServicePoint apiServicePoint)
		{
			Logger.Verbose("Initializing SafebrowsingApiClient. Service point is {0}.", apiServicePoint);
			m_ApiServicePoint = apiServicePoint;
			Logger.Verbose("SafebrowsingApiClient has been initialized successfully.");
		}

		public IWebProxy Proxy { get; set; }

		public DataResponse RequestData(DataRequest dataRequest)
		{
			try
			{
				var response = Post(m_ApiServicePoint.DataRequestUri, dataRequest.ToString());
				// An empty body is treated like a non-200 reply: the caller gets null rather than
				// a DataResponse built from nothing.
				if (response == null || response.Length == 0)
					return null;
				return new DataResponse(response);
			}
			catch (WebException ex)
			{
				Logger.Warn("Error thrown while requesting data. Data request is {0}. Exception is {1}.", dataRequest, ex);
				// Closing keeps the status readable and releases the connection.
				if (ex.Response != null) ex.Response.Close();
				throw new SafebrowsingApiException("Error while requesting data", ex, GetErrorCode(ex));
			}
			catch (Exception ex)
			{
				throw new SafebrowsingApiException(String.Format("Unexpected exception while requesting data. Data request is: {0}", dataRequest), ex);
			}
		}

		public RedirectResponse RequestRedirectData(Uri redirectUrl)
		{
			try
			{
			    var response = Post(redirectUrl, String.Empty);
			    // Unlike RequestData, an empty body still produces a RedirectResponse; only a null
			    // reply yields null.
			    return response != null ? new RedirectResponse(response) : null;
			}
			catch (WebException ex)
			{
				Logger.Warn("Error thrown while requesting chunks data from redirect url {0}. Exception is {1}.", redirectUrl, ex);
				if (ex.Response != null) ex.Response.Close();
				throw new SafebrowsingApiException("Error while requesting data", ex, GetErrorCode(ex));
			}
			catch (Exception ex)
			{
				Logger.Warn("Error thrown while requesting chunks data from redirect url {0}. Exception is {1}.", redirectUrl, ex);
				throw new SafebrowsingApiException(String.Format("Unexpected exception while requesting chunks data from redirect url: {0}", redirectUrl), ex);
			}
		}

		public HashResponse RequestHash(HashRequest hashRequest)
		{
			try
			{
				var response = Post(m_ApiServicePoint.HashRequestUri, hashRequest.ToBytes());
				if (response == null)
					return null;
				return new HashResponse(response);
			}
			catch (WebException ex)
			{
				Logger.Warn("Error thrown while requesting hashes. Hash request: {0}. Exception: {1}.", hashRequest, ex);
				if (ex.Response != null) ex.Response.Close();
				throw new SafebrowsingApiException("Error while requesting hashes", ex, GetErrorCode(ex));
			}
			catch (Exception ex)
			{
				Logger.Warn("Error while requesting full hashes. Hash request: {0}. Exception: {1}", hashRequest, ex);
				throw new SafebrowsingApiException("Unexpected exception while requesting full hashes", ex);
			}
		}

		private byte[] Post(Uri uri, string postdata)
		{
			// GetLeftPart(UriPartial.Path) keeps the scheme, host and path, so the query string is
			// left out of the log.
			Logger.Verbose("POST {0}. Post data: {1}", uri.GetLeftPart(UriPartial.Path), postdata);
			return Post(uri, Utils.DefaultEncoding.GetBytes(postdata));
		}

		private byte[] Post(Uri uri, byte[] postdata)
		{
			var request = (HttpWebRequest) WebRequest.Create(uri);
			request.Method = "POST";
			// With chunking off, the length must be set before GetRequestStream and must match the
			// number of bytes written.
			request.ContentLength = postdata.Length;
			request.UseDefaultCredentials = true;
			// A null Proxy, which is the property's default, makes the request connect directly
			// instead of going through the system proxy.
			request.Proxy = Proxy;
			request.SendChunked = false;
			// Redirects are not followed, so a 3xx reply comes back as a non-200 status and Post
			// returns null.
			request.AllowAutoRedirect = false;
			using (var stream = request.GetRequestStream())
			{
				stream.Write(postdata, 0, postdata.Length);
				stream.Flush();
                using (var response = (HttpWebResponse)request.GetResponse())
			    {
			        if (response.StatusCode == HttpStatusCode.OK)
			        {
						using (var rstream = response.GetResponseStream())
						{
							return Utils.ReadToEnd(rstream);
						}
					}
			        return null;
			    }
			}
		}

		/// <summary>
		/// Only these five HTTP statuses get their own code. For example, 503 maps to
		/// ServiceUnavailable, while 404, 500, a null exception or a response that is not HTTP all
		/// give Unknown.
		/// </summary>
		public static SafebrowsingErrorCode GetErrorCode(WebException exception)
		{
			if (exception != null && exception.Response != null && exception.Response is HttpWebResponse)
			{
				var response = (HttpWebResponse) exception.Response;
				switch (response.StatusCode)
				{
					case HttpStatusCode.BadRequest:
						return SafebrowsingErrorCode.BadRequest;
					case HttpStatusCode.Unauthorized:
						return SafebrowsingErrorCode.NotAuthorized;
					case HttpStatusCode.Forbidden:
						return SafebrowsingErrorCode.Forbidden;
					case HttpStatusCode.ServiceUnavailable:
						return SafebrowsingErrorCode.ServiceUnavailable;
					case HttpStatusCode.HttpVersionNotSupported:
						return SafebrowsingErrorCode.HttpVersionNotSupported;
				}
			}
			return SafebrowsingErrorCode.Unknown;
		}
	}
}
