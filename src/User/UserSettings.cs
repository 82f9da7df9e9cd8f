/*
 * Holds a locale string and an auto-push flag, which start as null and false.
 */
using System.Windows;
using AlvoNex.Util;

namespace TelveTec.User {
    public class UserSettings {
        public string Locale { get; set; }
        public bool AutoPush { get; set; }

        public UserSettings() { }
    }
}
