using System.Collections.Generic;
using Microsoft.Win32;

namespace RalneTec {
    // Starting with the computer: the sign-in entry, Windows' own switch for it, and the user's
    // choice.
    internal static class StartupSetting {
        private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        private const string Entry = "RalneTec";

        public static void Register(string command) {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Run)) {
                key.SetValue(Entry, command);
            }
        }

        public static void Unregister() {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Run, true)) {
                if (key != null) key.DeleteValue(Entry, false);
            }
        }

        // The startup apps page keeps its switch as a binary value: an odd first byte is off.
        public static bool BlockedByWindows() {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Approved)) {
                byte[] value = key == null ? null : key.GetValue(Entry) as byte[];
                return value != null && value.Length > 0 && value[0] % 2 == 1;
            }
        }

        public static void Set(Config c, bool on) {
            Json.Write(c.State("startup.json"), new Dictionary<string, object> { { "startWithComputer", on } });
        }

        // On until the user turns it off.
        public static bool Wanted(Config c) {
            return Json.Flag(Json.Read(c.State("startup.json")), "startWithComputer", true);
        }
    }
}
