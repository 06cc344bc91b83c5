/*
 * Holds the per-user auto-start helper and the plain data shapes for devices, ping reports and
 * discovered devices. RegistryHelper reads and writes a single named value under the current
 * user's Run key. It swallows every exception, so callers never see registry failures. Install and
 * Uninstall return nothing, so IsInstalled is the only way to learn whether a change took effect.
 */
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace BeldeLix
{
    // Registry auto-start helper
    public static class RegistryHelper
    {
        private const string AppName = "BeldeLix";
        private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool IsInstalled()
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false))
                {
                    // A missing Run key gives null through the ?. operator, so this returns false
                    // instead of throwing.
                    return key?.GetValue(AppName) != null;
                }
            }
            catch { return false; }
        }

        public static void Install(string exePath)
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true))
                {
                    // Wraps the path in quotes so that a path containing spaces is read as one
                    // command at logon. If the key is missing, nothing is written and no error is
                    // raised.
                    key?.SetValue(AppName, $"\"{exePath}\"");
                }
            }
            catch { }
        }

        public static void Uninstall()
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true))
                {
                    if (key?.GetValue(AppName) != null)
                    {
                        // Passing false means a value removed between the check and this call does
                        // not throw.
                        key.DeleteValue(AppName, false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes only when no value exists yet. An existing entry that points to a different path
        /// is left unchanged.
        /// </summary>
        public static void EnsureAutoStart(string exePath)
        {
            if (!IsInstalled())
            {
                Install(exePath);
            }
        }
    }

    public class DeviceTask
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Ip { get; set; }
        public string Mac { get; set; }
    }

    public class PingReport
    {
        public int Id { get; set; }
        public string Status { get; set; }
        public double? Latency { get; set; }
    }

    public class DiscoveredDevice
    {
        public string Ip { get; set; }
        public string Mac { get; set; }
    }
}
