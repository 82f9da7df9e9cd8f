using System;
using System.Security.Principal;

namespace TelveTec.User
{
    /**
     * <summary>
     * A class for containing user data such as language and autopush preference.
     * </summary>
     */
    public class UserData
    {
        /**
         * <summary>
         * The user's locale preference.
         * </summary>
         */
        public string Locale { get; set; }
        /**
         * <summary>
         * Whether the user prefers to automatically send push notifications.
         * </summary>
         */
        public bool AutoPush { get; set; }
        /**
         * <summary>
         * The user's desktop session id when performing the previous remembered device request keystroke.
         * </summary>
         */
        public string RememberedDeviceSessionId { get; set; }
        /**
         * <summary>
         * A salt value used when hashing the device hash for the online case.
         * </summary>
         */
        public string RememberedDevicesOnlineSalt { get; set; }
        /**
         * <summary>
         * A salt value used when hashing the device hash for the offline case.
         * </summary>
         */
        public string RememberedDevicesOfflineSalt { get; set; }
        /**
         * <summary>
         * The datetime of the previous remembered Offline Device hash.
         * </summary>
         */
        public DateTime? RememberedDevicesOfflineDeviceHashDateTime { get; set; }
        /**
         * <summary>
         * The previous remembered Offline Device hash.
         * </summary>
         */
        public string RememberedDevicesOfflineDeviceHash { get; set; }
    }
}
