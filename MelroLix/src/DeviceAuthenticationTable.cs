/*
 * Keeps a table from one-byte device ids to passwords, loaded from a text file of lines
 * "id<TAB>password" when that file exists. ObtainAuthentication only proposes the lowest free id
 * with a new password; the caller must pass that pair to AddAuthentication and then call Save,
 * which rewrites the whole file from the table.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelroLix
{
    public class DeviceAuthenticationTable : Dictionary<byte,string> 
    {
        private string authFilePath;

        public void AddAuthentication(KeyValuePair<byte,string> auth)
        {
            Add(auth.Key, auth.Value);
        }

        /// <summary>
        /// Scans ids upward from 0, so ids freed earlier get reused first; the returned pair is not
        /// added to the table.
        /// </summary>
        public KeyValuePair<byte, string> ObtainAuthentication()
        {
            var b = (byte)0;
            while (ContainsKey(b))
            {
                // With all 256 ids taken the byte would wrap round to 0 and search for ever.
                if (b == byte.MaxValue) throw new InvalidOperationException("No free device id is left.");
                b++;
            }
            
            return new KeyValuePair<byte, string>(b, Utilities.GeneratePassword());
        }

        public DeviceAuthenticationTable(string filePath)
        {
            authFilePath = filePath;
            if (File.Exists(filePath))
            {
                StreamReader sr = new StreamReader(filePath);
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    string[] parts = line.Split('\t');
                    // A line with no tab or a non-numeric id throws here, and so does a repeated
                    // id, because Add rejects a duplicate key.
                    this.Add(byte.Parse(parts[0]), parts[1]);
                }
                sr.Close();
            }
        }
        public DeviceAuthenticationTable() { }

        public void Save(string filePath)
        {
            // The false argument overwrites the file instead of appending to it.
            StreamWriter sw = new StreamWriter(filePath, false);

            foreach(var id in Keys)
                sw.WriteLine(id + "\t" + this[id]);
            sw.Close();
        }

        public void Save()
        {
            this.Save(authFilePath);
        }
    }
}
