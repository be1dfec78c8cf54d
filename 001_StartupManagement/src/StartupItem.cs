using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace StartupManagement
{
    /// <summary>
    /// Wraps one named value under a startup Run key; every member reads or writes that value live
    /// through the key it was given, so nothing is cached.
    /// </summary>
    public class StartupItem
    {
        private RegistryKey startupKey;
        private string itemName;

        public StartupItem(RegistryKey regKey, string name)
        {
            startupKey = regKey;
            itemName = name;
        }

        public bool Exists
        {
            get
            {
                // A missing value reads back as null, so this is false once the value is deleted.
                return !Conversions.ToBoolean(Operators.CompareObjectEqual(startupKey.GetValue(itemName), null, false));
            }
        }

        public string Name
        {
            get
            {
                return itemName;
            }
        }

        public string Path
        {
            get
            {
                // Quotes are stripped first so a quoted path with trailing arguments splits
                // cleanly; for "C:\A\b.exe" -x the result is C:\A\b.exe.
                string sPath = Conversions.ToString(NewLateBinding.LateGet(startupKey.GetValue(itemName), null, "Replace", new object[]
                {
                            '"',
                            ""
                }, null, null, null));
                string fName = System.IO.Path.GetFileName(sPath);
                // Only the file-name part is searched for a space, so spaces inside directory
                // names are kept.
                int indexOfSpace = fName.IndexOf(" ");
                bool hasArguments = indexOfSpace > -1;

                if (hasArguments)
                {
                    fName = fName.Remove(indexOfSpace);
                }
                string dName = System.IO.Path.GetDirectoryName(sPath);
                sPath = System.IO.Path.Combine(dName, fName);

                return sPath;
            }
            set
            {
                // Writing here wraps the value in quotes and drops any arguments the entry had.
                startupKey.SetValue(itemName, "\"" + value + "\"");
            }
        }

        public string FullPath
        {
            get
            {
                return Conversions.ToString(startupKey.GetValue(itemName));
            }
            set
            {
                startupKey.SetValue(itemName, value);
            }
        }

        public string GetArguments()
        {
            // Quotes become spaces, so for "C:\A\b.exe" -x -y the file part is b.exe  -x -y and
            // the arguments come back trimmed as -x -y.
            string baseFile = System.IO.Path.GetFileName(this.FullPath.Replace("\"", " "));
            string fName = System.IO.Path.GetFileName(baseFile);
            int indexOfSpace = fName.IndexOf(" ");
            bool hasArguments = indexOfSpace > -1;

            if (hasArguments)
            {
                return fName.Substring(indexOfSpace).Trim();
            }

            return string.Empty;
        }

        public string RegistryPath
        {
            get
            {
                return startupKey.ToString() + "\\" + itemName;
            }
        }

        public void Delete()
        {
            // Throws if the value is already gone.
            startupKey.DeleteValue(itemName);
        }

        public void Create(string path)
        {
            startupKey.SetValue(itemName, path);
        }
    }
}
