using System;

using Microsoft.Win32;

namespace Utilities
{
    /// <summary>
    /// Reads and writes the 64 bit registry, by keys that start with their hive (i.e hklm\Software or HKEY_LOCAL_MACHINE\SOFTWARE)
    /// </summary>
    public class RegistryManager
    {
        public void SetValue(string key, string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey baseKey = OpenBaseKey(key, out string path))
            using (RegistryKey subKey = baseKey.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                subKey.SetValue(name, value, kind);
            }
        }

        /// <summary>
        /// Deletes the key and all below it; a key that is not there is left as it is
        /// </summary>
        public void DeleteSubKeyTree(string key)
        {
            using (RegistryKey baseKey = OpenBaseKey(key, out string path))
            {
                baseKey.DeleteSubKeyTree(path, false);
            }
        }

        /// <returns>The value as a string, or null where the key or the value is missing</returns>
        public string GetValue(string key, string name)
        {
            using (RegistryKey baseKey = OpenBaseKey(key, out string path))
            using (RegistryKey subKey = baseKey.OpenSubKey(path))
            {
                return subKey?.GetValue(name)?.ToString();
            }
        }

        private static RegistryKey OpenBaseKey(string key, out string path)
        {
            int index = key.IndexOf('\\');
            string hiveName = index < 0 ? key : key.Substring(0, index);
            path = index < 0 ? "" : key.Substring(index + 1);
            RegistryHive hive;
            switch (hiveName.ToUpperInvariant())
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    hive = RegistryHive.LocalMachine;
                    break;
                default:
                    throw new ArgumentException("Unknown registry hive '" + hiveName + "' in key " + key);
            }
            return RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        }
    }
}
