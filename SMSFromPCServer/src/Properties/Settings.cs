/*
 * Keeps the program's per-user preferences in ApplicationSettingsBase through one shared,
 * synchronized instance reached via Default. Each property reads and writes the store under a key
 * equal to its own name. A user with no saved value gets the DefaultSettingValue text, converted
 * to the property's type.
 */
using System.Configuration;

namespace SMSFromPC_Server.Properties
{
    /// <summary>
    /// The user's settings, kept per user and written by Save().
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the new instance so that calls from different threads are serialized
        /// on it, and every caller of Default shares this one object.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// A LanguageEnum member name; empty keeps the culture of the system.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Language
        {
            // The indexer key must match the property name exactly, and the cast expects the
            // stored object to have the property's type.
            get { return (string)this["Language"]; }
            set { this["Language"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("5")]
        public int MinDigits
        {
            get { return (int)this["MinDigits"]; }
            set { this["MinDigits"] = value; }
        }

        /// <summary>
        /// How long a toast stays, in milliseconds.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("5000")]
        public int ToastDuration
        {
            get { return (int)this["ToastDuration"]; }
            set { this["ToastDuration"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool MinimizeToTray
        {
            get { return (bool)this["MinimizeToTray"]; }
            set { this["MinimizeToTray"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool CheckUpdatesOnLoad
        {
            get { return (bool)this["CheckUpdatesOnLoad"]; }
            set { this["CheckUpdatesOnLoad"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool FirstLoad
        {
            // True for a user who has never saved a value; a change outlives the run only after
            // Save().
            get { return (bool)this["FirstLoad"]; }
            set { this["FirstLoad"] = value; }
        }
    }
}
