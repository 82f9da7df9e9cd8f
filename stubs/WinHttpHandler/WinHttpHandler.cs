// Stand-in for System.Net.Http.WinHttpHandler on builds off Windows (WinHTTP is Windows-only): it
// sends through HttpClientHandler and reports a refused or unresolvable connection as the real
// handler does, an HttpRequestException whose inner WinHttpException carries the WinHTTP code.
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http
{
    public class WinHttpException : Win32Exception
    {
        public WinHttpException(int error, string message) : base(error, message) { }
    }

    public class WinHttpHandler : HttpClientHandler
    {
        private const int ERROR_WINHTTP_NAME_NOT_RESOLVED = 12007;
        private const int ERROR_WINHTTP_CANNOT_CONNECT = 12029;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException e) when (ConnectivityError(e) != 0)
            {
                throw new HttpRequestException(e.Message, new WinHttpException(ConnectivityError(e), e.Message));
            }
        }

        /// <summary>
        /// Only these two kinds of failure get a WinHTTP code here, and anything else passes
        /// through as HttpClientHandler raised it. The real WinHttpHandler reports its own failures
        /// with an inner WinHttpException, and it derives from HttpMessageHandler rather than
        /// HttpClientHandler.
        /// </summary>
        private static int ConnectivityError(Exception exception)
        {
            for (Exception inner = exception; inner != null; inner = inner.InnerException)
            {
                if (inner is WebException webException && webException.Status == WebExceptionStatus.NameResolutionFailure
                    || inner is SocketException socketException && socketException.SocketErrorCode == SocketError.HostNotFound)
                {
                    return ERROR_WINHTTP_NAME_NOT_RESOLVED;
                }
                if (inner is WebException connectException && connectException.Status == WebExceptionStatus.ConnectFailure
                    || inner is SocketException refusedException && refusedException.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    return ERROR_WINHTTP_CANNOT_CONNECT;
                }
            }
            return 0;
        }
    }
}
