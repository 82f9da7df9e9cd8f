using AlvoNex.Util.Logger;
using System;
using System.Runtime.InteropServices;
using static TelveTec.Utils.ProxyHelper;

namespace TelveTec.Utils
{
    /**
     * <summary>
     * A static class to provide wrapper access to WinHTTP APIs
     * </summary>
     */
    internal class ProxyHelper
    {

        // Define the necessary structures
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_PROXY_INFO
        {
            public WINHTTP_ACCESS_TYPES dwAccessType;
            public string lpszProxy;
            public string lpszProxyBypass;
        }

        /// <summary>
        /// These values must match the native WinHTTP access type constants. There is no value 2.
        /// </summary>
        private enum WINHTTP_ACCESS_TYPES
        {
            WINHTTP_ACCESS_TYPE_DEFAULT_PROXY = 0,
            WINHTTP_ACCESS_TYPE_NO_PROXY = 1,
            WINHTTP_ACCESS_TYPE_NAMED_PROXY = 3
        }

        // Define the necessary methods
        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WinHttpGetDefaultProxyConfiguration(ref WINHTTP_PROXY_INFO info);

        private const int INTERNET_OPTION_PROXY = 38;
        private const int INTERNET_OPEN_TYPE_PROXY = 3;

        /// <summary>
        /// Gets the server proxy value configured for WINHTTP in machine context.
        /// </summary>
        /// <returns>The configured proxy else null.</returns>
        public static string GetWinHttpProxy()
        {
            // Get WinHTTP proxy settings
            var proxyInfo = new WINHTTP_PROXY_INFO();
            // If this call fails, the struct stays zeroed. Access type 0 is not the named proxy,
            // so null is returned.
            WinHttpGetDefaultProxyConfiguration(ref proxyInfo);

            // We only want the explicit proxy server path
            if ((proxyInfo.dwAccessType != WINHTTP_ACCESS_TYPES.WINHTTP_ACCESS_TYPE_NAMED_PROXY) ||
                String.IsNullOrEmpty(proxyInfo.lpszProxy))
            {
                // Default or no-proxy access, or an empty proxy string, all return null.
                return null;
            }

            return proxyInfo.lpszProxy;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct INTERNET_PROXY_INFO
        {
            public int dwAccessType;
            public IntPtr proxy;
            public IntPtr proxyBypass;
        }

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Sets the server proxy value configured for Internet Explorer in machine context.
        /// </summary>
        /// <param name="proxy"></param>
        /// <returns>True if the operation was successful else false.</returns>
        public static bool SetInternetExplorerProxy(string proxy)
        {
            var proxyInfo = new INTERNET_PROXY_INFO();
            proxyInfo.dwAccessType = INTERNET_OPEN_TYPE_PROXY;
            proxyInfo.proxy = Marshal.StringToHGlobalAnsi(proxy);
            // An empty bypass list means no host is exempt from the proxy.
            proxyInfo.proxyBypass = Marshal.StringToHGlobalAnsi("");

            // The struct is copied into unmanaged memory because InternetSetOption takes a pointer
            // and a byte length.
            IntPtr buffer = Marshal.AllocCoTaskMem(Marshal.SizeOf(proxyInfo));
            Marshal.StructureToPtr(proxyInfo, buffer, true);

            // IntPtr.Zero is passed, so no session handle is supplied.
            bool success = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_PROXY, buffer, Marshal.SizeOf(proxyInfo));
            // The buffer and both strings are freed whether or not the call succeeded, and only
            // the result is returned.
            Marshal.FreeCoTaskMem(buffer);
            Marshal.FreeHGlobal(proxyInfo.proxy);
            Marshal.FreeHGlobal(proxyInfo.proxyBypass);

            return success;
        }
    }
}
