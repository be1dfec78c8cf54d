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
                // A quoted path is all that stands within its quotes; for "C:\A\b.exe" /x -y the
                // result is C:\A\b.exe.
                int closingQuote = this.ClosingQuoteIndex();
                if (closingQuote > 0)
                {
                    return this.FullPath.Substring(1, closingQuote - 1);
                }

                // An unquoted path is cut at the first space of its file name.
                string sPath = this.FullPath.Replace("\"", "");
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
            // The arguments of a quoted path are all that follows its closing quote, trimmed; for
            // "C:\A\b.exe" /x C:\Logs they are /x C:\Logs.
            int closingQuote = this.ClosingQuoteIndex();
            if (closingQuote > 0)
            {
                return this.FullPath.Substring(closingQuote + 1).Trim();
            }

            // For an unquoted path they are what follows the first space of the file name.
            string fName = System.IO.Path.GetFileName(this.FullPath.Replace("\"", " "));
            int indexOfSpace = fName.IndexOf(" ");
            bool hasArguments = indexOfSpace > -1;

            if (hasArguments)
            {
                return fName.Substring(indexOfSpace).Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// The index of the quote that closes a quoted path, or -1 for a path that is not quoted.
        /// </summary>
        private int ClosingQuoteIndex()
        {
            string fullPath = this.FullPath;
            return fullPath.StartsWith("\"") ? fullPath.IndexOf('"', 1) : -1;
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
