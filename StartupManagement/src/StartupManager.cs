/*
 * Reads, adds, checks and removes Windows startup entries, which are named string values under the
 * Run subkey of either the current user's or the local machine's registry hive. Create, check and
 * remove each open the key through one of the two key getters, writable only when they change a
 * value, and dispose it after one call. Enumeration instead opens a writable key and leaves it
 * open, shared by every StartupItem it returns. Writes quote the path so that StartupItem can
 * later split path from arguments at the closing quote.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using System.Collections;

namespace StartupManagement
{
    public class StartupManager
    {
        public enum RegistryPath
        {
            CurrentUser,
            LocalMachine
        }

        /// <summary>
        /// Both hives use this same subkey path.
        /// </summary>
        public const string StartupDirection = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static Hashtable GetUserStartupApplications()
        {
            return StartupManager.GetStartupApplication(StartupManager.GetUserStartupRegistryKey(true));
        }

        public static Hashtable GetComputerStartupApplications()
        {
            return StartupManager.GetStartupApplication(StartupManager.GetComputerStartupRegistryKey(true));
        }

        /// <summary>
        /// OpenSubKey returns null when the subkey is absent, so callers here would fail on the
        /// next call into the key.
        /// </summary>
        public static RegistryKey GetComputerStartupRegistryKey(bool Writeable = false)
        {
            return Registry.LocalMachine.OpenSubKey(StartupManager.StartupDirection, Writeable);
        }

        public static RegistryKey GetUserStartupRegistryKey(bool Writeable = false)
        {
            return Registry.CurrentUser.OpenSubKey(StartupManager.StartupDirection, Writeable);
        }

        public static void CreateComputerStartupApplication(string name, string path, string arguments = null)
        {
            // The path is always quoted; arguments follow after one space only when they are
            // neither null nor empty, giving "C:\A\b.exe" -x.
            using (RegistryKey runKey = StartupManager.GetComputerStartupRegistryKey(true))
                runKey.SetValue(name, "\"" + path + "\"" + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments));
        }

        /// <summary>
        /// Builds the value the same way as the machine-wide version, only under the current user's
        /// hive.
        /// </summary>
        public static void CreateUserStartupApplication(string name, string path, string arguments = null)
        {
            using (RegistryKey runKey = StartupManager.GetUserStartupRegistryKey(true))
                runKey.SetValue(name, "\"" + path + "\"" + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments));
        }

        /// <summary>
        /// Any RegistryPath value other than the two listed falls through and returns false without
        /// opening a key.
        /// </summary>
        public static bool StartupApplicationExists(string name, StartupManager.RegistryPath path)
        {
            switch (path)
            {
                case StartupManager.RegistryPath.CurrentUser:
                    using (RegistryKey runKey = StartupManager.GetUserStartupRegistryKey(false))
                        return !Conversions.ToBoolean(Operators.CompareObjectEqual(runKey.GetValue(name), null, false));

                case StartupManager.RegistryPath.LocalMachine:
                    using (RegistryKey runKey = StartupManager.GetComputerStartupRegistryKey(false))
                        return !Conversions.ToBoolean(Operators.CompareObjectEqual(runKey.GetValue(name), null, false));

            }
            return false;
        }

        /// <summary>
        /// The one-argument DeleteValue throws when no value has this name;
        /// RemoveStartupApplication does not check for that first.
        /// </summary>
        public static void RemoveStartupApplication(string name, StartupManager.RegistryPath path)
        {
            switch (path)
            {
                case StartupManager.RegistryPath.CurrentUser:
                    using (RegistryKey runKey = StartupManager.GetUserStartupRegistryKey(true))
                        runKey.DeleteValue(name);
                    break;

                case StartupManager.RegistryPath.LocalMachine:
                    using (RegistryKey runKey = StartupManager.GetComputerStartupRegistryKey(true))
                        runKey.DeleteValue(name);
                    break;

                default:

                    break;
            }
        }

        /// <summary>
        /// Value names are unique within a key, so Add never meets a duplicate. Each StartupItem
        /// reads the shared key when accessed, so it shows the registry at that moment, and the key
        /// must stay open while the items are in use.
        /// </summary>
        public static Hashtable GetStartupApplication(RegistryKey regKey)
        {
            Hashtable ht = new Hashtable();

            string[] valueNames = regKey.GetValueNames();

            foreach (string valueName in valueNames)
            {
                ht.Add(valueName, new StartupItem(regKey, valueName));
            }

            return ht;
        }
    }
}
