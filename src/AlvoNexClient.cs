/*
 * Provides host failover for API calls. Derived clients build one HttpClient per configured host,
 * and SendRequest tries the hosts in order, starting with the host that last answered. A 5xx
 * reply, a timeout or a listed WinHTTP connectivity error moves on to the next host. Any other
 * reply is returned, and that host becomes preferred for all clients in the process. Derived
 * constructors must call Initialize before SendRequest is used.
 */
using AlvoNex.Util.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace TelveTec
{
	public abstract class AlvoNexClient
	{
		protected const int HttpTimeoutMillis = 10000;
		protected const string DefaultContentType = "application/vnd.alvonex.v1+json";

		/// <summary>
		/// PreferredApiHost is static, so it is shared by every client instance; the lock guards
		/// its reads and writes across threads.
		/// </summary>
		private static readonly object preferredApiHostLock = new object();
		private static readonly HashSet<int> ConnectivityErrorCodes = new HashSet<int> { 12007, 12029, 12030 };
		private static string _preferredApiHost;

		public static string PreferredApiHost
		{
			get { lock (preferredApiHostLock) { return _preferredApiHost; } }
			internal set { lock (preferredApiHostLock) { _preferredApiHost = value; } }
		}
		private readonly List<string> apiHosts;
		protected readonly Logger logger;

		public class AllApiHostsUnavailableException : Exception
		{
			public AllApiHostsUnavailableException(Exception innerException)
				: base("All configured AlvoNex API hosts are unavailable.", innerException) { }
		}

		protected abstract HttpClient CreateHttpClientForHost(string host);
		private Dictionary<string, HttpClient> httpClients;

		protected AlvoNexClient(List<string> apiHosts, Logger logger)
		{
			this.apiHosts = apiHosts;
			this.logger = logger;
		}

		protected void Initialize()
		{
			httpClients = new Dictionary<string, HttpClient>();
			foreach (string host in apiHosts)
			{
				// A duplicate host name reuses the same key, so the earlier client for it is
				// replaced.
				httpClients[host] = CreateHttpClientForHost(host);
				httpClients[host].DefaultRequestHeaders.Accept.Clear();
				httpClients[host].DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(DefaultContentType));
			}
		}

		protected HttpResponseMessage SendRequest(Func<HttpRequestMessage> requestFactory)
		{
			// The order is computed once per call, so a preferred host set by another thread
			// mid-loop does not change it.
			List<string> hostOrder = BuildHostOrder();
			Exception lastException = null;

			foreach (string host in hostOrder)
			{
				try
				{
					// A fresh message is created per host, since one HttpRequestMessage cannot be
					// sent twice.
					HttpRequestMessage request = requestFactory.Invoke();
					HttpResponseMessage response = httpClients[host].SendAsync(request).Result;

					// Any 5xx status counts as a host failure, e.g. 503 gives 503/100 = 5; 4xx and
					// other statuses are returned to the caller as a successful contact.
					if (((int)response.StatusCode / 100) == 5)
					{
						logger.Log(String.Format("AlvoNex API host {0} returned {1}, replaying on next host", host, response.StatusCode), SeverityLevel.Information);
						lastException = new Exception(host + " returned HTTP 500");
						continue;
					}

					PreferredApiHost = host;
					return response;
				}
				catch (AggregateException ae) when (ae.GetBaseException() is System.Threading.Tasks.TaskCanceledException)
				{
					// Only timeouts and the listed connectivity errors fall through to the next
					// host; any other exception leaves SendRequest at once without trying the
					// remaining hosts.
					logger.Log(String.Format("AlvoNex API host {0} timed out, replaying on next host", host), SeverityLevel.Information);
					lastException = ae;
				}
				catch (AggregateException ae) when (IsWinHttpConnectivityError(ae))
				{
					logger.Log(String.Format("AlvoNex API host {0} is unreachable (network error), replaying on next host", host), SeverityLevel.Information);
					lastException = ae;
				}
			}

			logger.Log("All configured AlvoNex API hosts are unavailable", SeverityLevel.Warning);
			// With an empty host list the loop never runs and the inner exception is null.
			throw new AllApiHostsUnavailableException(lastException);
		}

		private List<string> BuildHostOrder()
		{
			// Example: hosts [a, b, c] with preferred b give [b, a, c]; a preferred host missing
			// from this client's list is ignored and the configured order is kept.
			string preferred = PreferredApiHost;
			if (preferred != null && apiHosts.Contains(preferred))
			{
				List<string> order = new List<string> { preferred };
				order.AddRange(apiHosts.Where(h => h != preferred));
				return order;
			}
			return new List<string>(apiHosts);
		}

		private bool IsWinHttpConnectivityError(AggregateException ae)
		{
			foreach (Exception inner in ae.Flatten().InnerExceptions)
			{
				if (inner is HttpRequestException hre && hre.InnerException != null)
				{
					Exception winEx = hre.InnerException;
					// The type is matched by name and NativeErrorCode is read by reflection; a
					// missing property or a value that is not an int in the listed set yields
					// false.
					if (winEx.GetType().Name == "WinHttpException")
					{
						object code = winEx.GetType().GetProperty("NativeErrorCode")?.GetValue(winEx);
						if (code is int nativeCode && ConnectivityErrorCodes.Contains(nativeCode))
							return true;
					}
				}
			}
			return false;
		}
	}
}
