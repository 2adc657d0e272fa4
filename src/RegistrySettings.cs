/*
 * Reads and writes one wheel's named values in a per-user registry key whose path joins the
 * company name from Utils with the wheel id. Reads open the key only when it exists and otherwise
 * fall back to the caller's default; writes create the key. The same key holds a reminder record
 * of hardware, version and UTC time for a declined firmware update. UpdateIntermittentReminder
 * writes that record, ShouldRemind compares against it and ResetReminder deletes it.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace USB.FilterWheel.Controller
{
    /// <summary>
    /// One wheel's values under HKEY_CURRENT_USER\Software\&lt;company&gt;\&lt;wheelId&gt;, and the record of
    /// the firmware update the user last declined for it.
    /// </summary>
    internal class RegistrySettings
    {
        private const string ReminderHardware = "ReminderHardware";
        private const string ReminderVersion = "ReminderVersion";
        private const string ReminderDate = "ReminderDate";
        /// <summary>
        /// Seven days: once this much time has passed since the recorded moment, a declined version
        /// is offered again.
        /// </summary>
        private static readonly TimeSpan ReminderInterval = TimeSpan.FromDays(7);

        private readonly string _keyPath;

        public RegistrySettings(string wheelId)
        {
            WheelId = wheelId;
            _keyPath = String.Format(@"Software\{0}\{1}", Utils.GetCompanyName(), wheelId);
        }

        public string WheelId { get; private set; }

        public string GetStringValue(string name, string defaultValue)
        {
            var value = GetValue(name);
            return value == null ? defaultValue : value.ToString();
        }

        public int GetIntValue(string name, int defaultValue)
        {
            var value = GetValue(name);
            // Convert.ToInt32 turns a stored DWord or numeric string into an int; other stored
            // text makes it throw rather than return the default.
            return value == null ? defaultValue : Convert.ToInt32(value);
        }

        public void SetStringValue(string name, string value)
        {
            // A null value is stored as an empty string, so a later read returns "" rather than
            // the default.
            SetValue(name, value ?? "", RegistryValueKind.String);
        }

        public void SetIntValue(string name, int value)
        {
            SetValue(name, value, RegistryValueKind.DWord);
        }

        private object GetValue(string name)
        {
            // The key is opened read-only; a missing key or a missing value both give null, and so
            // the caller's default.
            using (var key = Registry.CurrentUser.OpenSubKey(_keyPath))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        private void SetValue(string name, object value, RegistryValueKind kind)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(_keyPath))
            {
                key.SetValue(name, value, kind);
            }
        }

        /// <summary>
        /// Records that the user declined this firmware version for this hardware, and when.
        /// </summary>
        public void UpdateIntermittentReminder(string hardware, string version)
        {
            SetStringValue(ReminderHardware, hardware);
            SetStringValue(ReminderVersion, version);
            // The round-trip "o" format keeps the UTC kind, which ShouldRemind parses back with
            // RoundtripKind.
            SetStringValue(ReminderDate, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// False while the same hardware and version was declined less than a week ago.
        /// </summary>
        public bool ShouldRemind(string hardware, string version)
        {
            DateTime declined;
            // Any mismatch in hardware or version, or a date that cannot be read, means a reminder
            // is due. For example, after 3.4.0 is declined, asking about 3.5.0 returns true at
            // once.
            if (GetStringValue(ReminderHardware, null) != hardware || GetStringValue(ReminderVersion, null) != version
                || !DateTime.TryParse(GetStringValue(ReminderDate, ""), CultureInfo.InvariantCulture,
                                      DateTimeStyles.RoundtripKind, out declined))
            {
                return true;
            }
            // A decline 3 days ago gives false; one exactly 7 or 8 days ago gives true.
            return DateTime.UtcNow - declined >= ReminderInterval;
        }

        public void ResetReminder()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(_keyPath, true))
            {
                if (key == null)
                    return;
                key.DeleteValue(ReminderHardware, false);
                key.DeleteValue(ReminderVersion, false);
                key.DeleteValue(ReminderDate, false);
            }
        }
    }
}
