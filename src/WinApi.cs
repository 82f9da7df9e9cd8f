/*
 * Wraps the Windows Terminal Services calls that register and unregister a window for
 * session-change messages. It also names the message id and the disconnect and logoff codes that a
 * window procedure compares against.
 */
using System;
using System.Runtime.InteropServices;

namespace TelveTec
{
    class WinApi
    {
        private const int NOTIFY_FOR_THIS_SESSION = 0;
        private const int NOTIFY_FOR_ALL_SESSIONS = 1;

        public const int WM_WTSSESSION_CHANGE = 689;
        public const int WTS_CONSOLE_DISCONNECT = 0x2;
        public const int WTS_REMOTE_DISCONNECT = 0x4;
        public const int WTS_SESSION_LOGOFF = 0x6;

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSRegisterSessionNotification(IntPtr windowHandle, uint flags);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSUnRegisterSessionNotification(IntPtr windowHandle);

        /// <summary>
        /// Registers with the this-session flag, so only changes to the caller's own session are
        /// reported. A false return means failure, with the reason left in the last Win32 error.
        /// </summary>
        public static bool RegisterForCurrentRemoteSessionNotifications(IntPtr windowHandle)
        {
            return WTSRegisterSessionNotification(windowHandle, NOTIFY_FOR_THIS_SESSION);
        }

        public static bool UnRegisterRemoteSessionNotifications(IntPtr windowHandle)
        {
            return WTSUnRegisterSessionNotification(windowHandle);
        }
    }
}
