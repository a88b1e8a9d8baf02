/*
 * Detects Windows version details, pending-reboot state and which bundled prerequisite installers
 * still need to run, mostly by reading HKLM registry values. TryGetRegistryKey is the shared read
 * primitive; an empty value name turns it into a key-existence test, which RequiresReboot uses.
 * IsInstalled builds on it to compare a registry value against an expected version, and
 * RequiresInstall calls IsInstalled for each installer file found under the Redist folders
 * relative to the current directory. The Try helpers and GetRegistrySubKeyNames swallow exceptions
 * and report failure as false or an empty list rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PackageRuntimeTool
{
    public class Utils
    {
        /// <summary>
        /// Imports the shlwapi function by ordinal export rather than by name, so the entry point
        /// must stay exactly as written for the call to bind.
        /// </summary>
        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        private static extern bool IsOS(int os);

        /// <summary>
        /// Passed unchanged to IsOS; the value is the argument that selects the server test.
        /// </summary>
        private const int OS_ANYSERVER = 29;

        /// <summary>
        /// Returns whatever IsOS reports for the server flag and does no registry lookup, unlike
        /// IsServer below.
        /// </summary>
        public static bool IsWindowsServer()
        {
            return IsOS(OS_ANYSERVER);
        }

        /// <summary>
        /// Get a list of value names in the given registry key, registry key is a path without a prefix (i.e SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion)
        /// </summary>
        /// <param name="key">The registry key path</param>
        /// <param name="use64BitRegistry">True for 64 bit registry, false for 32 bit</param>
        /// <param name="hive">Local / Current user</param>
        public static List<string> GetRegistrySubKeyNames(string key, bool use64BitRegistry = true, RegistryHive hive = RegistryHive.LocalMachine)
        {
            // The view decides whether a 64-bit process sees redirected 32-bit keys; with
            // Registry64 a WOW6432Node path must be spelled out explicitly.
            RegistryView view = use64BitRegistry ? RegistryView.Registry64 : RegistryView.Registry32;
            List<string> list = new List<string>();
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                {
                    // Despite the method name, the code collects value names of this key, not the
                    // names of its subkeys; callers such as the .NET Core check depend on that.
                    RegistryKey subKey = baseKey.OpenSubKey(key);
                    // A missing key yields an empty list rather than null, so callers can
                    // enumerate the result without a null check.
                    if (subKey == null)
                        return list;
                    string[] valueNames = subKey.GetValueNames();
                    list.AddRange(valueNames);
                }
            }
            catch
            {
            }
            return list;
        }
        
        /// <summary>
        /// Check if the registry key exists, its a path without a prefix (i.e SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion).
        /// If key is non-null and the value does not exist returns false.
        /// </summary>
        /// <param name="path">The registry key path</param>
        /// <param name="key">The key to retrieve</param>
        /// <param name="value">The key's value</param>
        /// <param name="use64BitRegistry">True for 64 bit registry, false for 32 bit</param>
        public static bool TryGetRegistryKey(string path, string key, out dynamic value, bool use64BitRegistry = true, RegistryHive hive = RegistryHive.LocalMachine)
        {
            RegistryView view = use64BitRegistry ? RegistryView.Registry64 : RegistryView.Registry32;
            value = null;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                {
                    RegistryKey regkey = baseKey.OpenSubKey(path);
                    if (regkey == null)
                        return false;
                    // An empty or null value name makes this a pure existence test: true as soon
                    // as the key opens, with value still null.
                    if (string.IsNullOrEmpty(key))
                        return true;
                    // GetValue returns null for an absent value, so a missing value and an
                    // unreadable key both come back as false with value left null.
                    value = regkey.GetValue(key);
                    return value != null;
                }
            }
            catch
            {
                // Any registry exception is reported as "not found", so callers cannot tell denied
                // access from absence.
                return false;
            }
        }
        
        /// <summary>
        /// Attempts to write a reg value under HKEY_LOCAL_MACHINE, creating the key if needed
        /// </summary>
        public static bool TryWriteRegKey(string path, string key, string value, bool use64BitRegistry = true)
        {
            RegistryView view = use64BitRegistry ? RegistryView.Registry64 : RegistryView.Registry32;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    // CreateSubKey opens the key if it exists and creates it otherwise; writing
                    // needs write access to HKLM, and a failure there lands in the catch.
                    var rKey = baseKey.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (rKey != null)
                        rKey.SetValue(key, value);
                }
            }
            catch
            {
                return false;
            }
            
            // Also reached when CreateSubKey returned null and nothing was written, so true does
            // not guarantee that the value now exists.
            return true;
        }

        /// <summary>
        /// Attempts to delete a reg key, if it exists
        /// </summary>
        /// <returns>True if registry was deleted successfully.</returns>
        public static bool TryDeleteRegKey(string path, string key, bool use64BitRegistry = true)
        {
            var view = use64BitRegistry ? RegistryView.Registry64 : RegistryView.Registry32;
            try
            {
                using (RegistryKey HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    // An empty value name means "delete the whole key": DeleteSubKeyTree removes
                    // it with all its children and throws if it does not exist, which is reported
                    // as false.
                    if (string.IsNullOrEmpty(key))
                    {
                        HKLM.DeleteSubKeyTree(path);
                        return true;
                    }
                    else
                    {
                        // CreateSubKey is used here only to get a writable handle, so a missing
                        // path is created as a side effect before the value check.
                        using (RegistryKey rKey = HKLM.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree))
                        {
                            // Deleting only when the value is present avoids DeleteValue's
                            // exception for a missing name, so an absent value still returns true.
                            if (rKey != null && rKey.GetValue(key) != null)
                                rKey.DeleteValue(key);
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines if a reboot is required to continue installation
        /// </summary>
        /// <param name="debug">True sends debug info to output console</param>
        /// <param name="checkForPendingFileRename">Checks for a pending file rename, which may not indicate a reboot is required.</param>
        /// <returns>True requires a reboot</returns>
        public static bool RequiresReboot(bool debug = false, bool checkForPendingFileRename = false)
        {
            // The first four checks pass an empty value name, so each only tests whether a known
            // pending-reboot marker key exists.
            dynamic obj;
            if (TryGetRegistryKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending", "", out obj, true, RegistryHive.LocalMachine))
            {
                return true;
            }
            if (TryGetRegistryKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired", "", out obj, true, RegistryHive.LocalMachine))
                return true;
            if (TryGetRegistryKey("SYSTEM\\CurrentControlSet\\Services\\Netlogon\\JoinDomain", "", out obj, true, RegistryHive.LocalMachine))
                return true;
            if (TryGetRegistryKey("SYSTEM\\CurrentControlSet\\Services\\Netlogon\\AvoidSpnSet", "", out obj, true, RegistryHive.LocalMachine))
                return true;
            dynamic obj2;
            TryGetRegistryKey("SYSTEM\\CurrentControlSet\\Control\\ComputerName\\ActiveComputerName", "ComputerName", out obj2, true, RegistryHive.LocalMachine);
            dynamic obj3;
            TryGetRegistryKey("SYSTEM\\CurrentControlSet\\Control\\ComputerName\\ComputerName", "ComputerName", out obj3, true, RegistryHive.LocalMachine);
            // Both values are strings read through dynamic, so this compares their text; a pending
            // computer rename leaves the active and configured names different and so requests a
            // reboot. If both reads fail, both are null and the check passes.
            if (obj2 != obj3)
                return true;
            // Pending file renames are opt-in because many systems carry entries there without
            // needing a restart before setup.
            if (checkForPendingFileRename)
            {
                obj = null;
                TryGetRegistryKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager", "PendingFileRenameOperations", out obj, true, RegistryHive.LocalMachine);
                if (obj != null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks to see if a version is installed
        /// </summary>
        /// <param name="versionToCheck">Current version to check for</param>
        /// <param name="regPath">Registry path</param>
        /// <param name="regKey">Registry key path</param>
        /// <param name="use64BitRegistry">Use the 64 bit or 32 bit registry</param>
        /// <param name="hive">Registry hive</param>
        public static bool IsInstalled(string versionToCheck, string regPath, string regKey, bool use64BitRegistry = true, RegistryHive hive = RegistryHive.LocalMachine)
        {
            Version v1 = null;
            Version v2 = null;
            bool errored = false;
            // Nothing is installed unless the value can be read; a missing key or value falls
            // through to false.
            if (TryGetRegistryKey(regPath, regKey, out var obj, use64BitRegistry, hive))
            {
                try
                {
                    string version = obj.ToString();
                    // Single-character values are compared as text, so an install flag of "1"
                    // matches only "1"; for example, a stored "2" against an expected "1" returns
                    // false, not true.
                    if (versionToCheck.Length == 1 && version.Length == 1)
                        return versionToCheck == version;
                    // Bare integers such as release numbers become major-only versions: expected
                    // "528000" and stored 528040 become 528000.0 and 528040.0, and 528040.0 >=
                    // 528000.0 returns true.
                    if (!versionToCheck.Contains(".") && !version.Contains("."))
                    {
                        v1 = new Version(int.Parse(version), 0);
                        v2 = new Version(int.Parse(versionToCheck), 0);
                    }
                    else
                    {
                        // Dotted strings go through Version parsing, which needs two to four
                        // numeric parts; text such as "v1.2" throws and is caught below.
                        v1 = new Version(version);
                        v2 = new Version(versionToCheck);
                    }
                }
                catch
                {
                    // A parse failure on either side counts as not installed, so RequiresInstall
                    // treats a malformed value as a missing prerequisite.
                    errored = true;
                }

                if (!errored && v1 >= v2)
                    return true;
            }

            return false;
        }

        public static class ComputerInfo
        {
            public enum OsVersionType
            {
                Win2000,
                WinXp,
                Win2003,
                Vista,
                Win2008,
                Win2008R2,
                Win7,
                Win8,
                Win8p1,
                Win2012,
                Win2012R2,
                Win10,
                Win2016,
                Win2019
            }

            /// <summary>
            /// Reads the CurrentVersion key on every access; each missing value gets a placeholder
            /// ("NULL", or "0" for the build), so the comparisons below fall through instead of
            /// failing on null.
            /// </summary>
            public static OsVersionType OsVersion
            {
                get
                {
                    if (!TryGetRegistryKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentVersion", out var currentVersion, true, RegistryHive.LocalMachine))
                        currentVersion = "NULL";
                    if (!TryGetRegistryKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", out var productName, true, RegistryHive.LocalMachine))
                        productName = "NULL";
                    if (!TryGetRegistryKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentMajorVersionNumber", out var currentMajorVersion, true, RegistryHive.LocalMachine))
                        currentMajorVersion = "NULL";
                    //Needed for server detection.
                    if (!TryGetRegistryKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "InstallationType", out var winInstallType, true, RegistryHive.LocalMachine))
                        winInstallType = "NULL";
                    if (!TryGetRegistryKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuild", out var buildNum, true, RegistryHive.LocalMachine))
                        buildNum = "0";
                    // An unparsable or missing build number leaves winBuildNum at 0.
                    int.TryParse(buildNum, out int winBuildNum);
                    // Checks run top to bottom and the first match wins, so for the same
                    // CurrentVersion the client name tests come before the server ones; reordering
                    // changes the result for product names that contain more than one of the
                    // searched substrings.
                    if (currentVersion == "6.0" && productName.Contains("Vista"))
                        return OsVersionType.Vista;
                    if (currentVersion == "6.0" && productName.Contains("2008"))
                        return OsVersionType.Win2008;
                    if (currentVersion == "6.1" && productName.Contains("7"))
                        return OsVersionType.Win7;
                    if (currentVersion == "6.1" && productName.Contains("Embedded"))
                        return OsVersionType.Win7;
                    if (currentVersion == "6.1" && productName.Contains("2008"))
                        return OsVersionType.Win2008R2;
                    if (currentVersion == "6.2" && productName.Contains("8"))
                        return OsVersionType.Win8;
                    if (currentVersion == "6.2" && productName.Contains("Embedded"))
                        return OsVersionType.Win8;
                    if (currentVersion == "6.2" && productName.Contains("2012"))
                        return OsVersionType.Win2012;
                    if (currentVersion == "6.3" && productName.Contains("8"))
                        return OsVersionType.Win8p1;
                    if (currentVersion == "6.3" && productName.Contains("Embedded"))
                        return OsVersionType.Win8p1;
                    if (currentVersion == "6.3" && productName.Contains("2012"))
                        return OsVersionType.Win2012R2;
                    // Windows 10 era systems also report CurrentVersion 6.3, so
                    // CurrentMajorVersionNumber separates them from 8.1 and 2012 R2; its stored
                    // number is turned into text for the comparison.
                    if (currentVersion == "6.3"
                        && currentMajorVersion.ToString() == "10")
                    {
                        // Any installation type other than "Client", including the "NULL"
                        // placeholder, is treated as a server, and the build number splits 2016
                        // from 2019: build 14393 gives Win2016, while 17763 or higher gives
                        // Win2019.
                        if (winInstallType == "Client")
                            return OsVersionType.Win10;
                        if (winBuildNum < 17763)
                            return OsVersionType.Win2016;
                        return OsVersionType.Win2019;
                    }
                    string WinOSCaption = "";
                    if (WinOSCaption.Contains(" 2000"))
                        return OsVersionType.Win2000;
                    if (WinOSCaption.Contains(" XP"))
                        return OsVersionType.WinXp;
                    if (WinOSCaption.Contains(" 2003"))
                        return OsVersionType.Win2003;

                    // Reached when no combination matched; callers such as WinVer get this
                    // exception rather than a fallback value.
                    throw new ArgumentException(string.Format("Unexpected current version '{0}', product name '{1}', os caption {2}, current major version '{3}'.",
                        currentVersion, productName, WinOSCaption, currentMajorVersion));
                }
            }

            /// <summary>
            /// Delegates to Utilities.RegistryManager, which takes a full path including the hive
            /// name, and maps a null result to an empty string.
            /// </summary>
            public static string OsReleaseId
            {
                get
                {
                    Utilities.RegistryManager winreg = new Utilities.RegistryManager();
                    return winreg.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId") ?? "";
                }
            }
            
            public static uint WinMajorVersion
            {
                get
                {
                    // Prefers the numeric CurrentMajorVersionNumber value; if it is absent, the
                    // major part is taken from the dotted CurrentVersion string, so "6.3" gives 6.
                    if (TryGetRegistryKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber", out var obj))
                        return (uint)obj;
                    if (!TryGetRegistryKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentVersion", out var obj2))
                        return 0;
                    string[] array = ((string)obj2).Split('.');
                    // Anything other than exactly two dot-separated parts, such as "6" or "6.3.1",
                    // gives 0, and so does a non-numeric first part.
                    if (array.Length != 2)
                        return 0;
                    return uint.TryParse(array[0], out var result) ? result : 0u;
                }
            }

            public static uint WinMinorVersion
            {
                get
                {
                    // Same fallback as WinMajorVersion but takes the second part, so "6.3" gives
                    // 3; a failed TryParse leaves result at 0.
                    if (TryGetRegistryKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMinorVersionNumber", out var obj))
                        return (uint)obj;
                    if (!TryGetRegistryKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentVersion", out var obj2))
                        return 0;
                    string[] array = ((string)obj2).Split('.');
                    if (array.Length != 2)
                        return 0;
                    uint.TryParse(array[1], out var result);
                    return result;
                }
            }
            
            /// <summary>
            /// Returns 1 for any installation type other than "Client" and 0 when the value is
            /// missing, so an unreadable registry reads as a client.
            /// </summary>
            public static uint IsServer
            {
                get
                {
                    // InstallationType is read as a string, so Equals compares text.
                    if (TryGetRegistryKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", out var obj))
                        return obj.Equals("Client") ? 0u : 1u;
                    return 0u;
                }
            }

            /// <summary>
            /// Gets the users windows version, x64 or x86, Build, etc
            /// </summary>
            public static string WinVer
            {
                // Builds a one-line description from registry values read through
                // Utilities.RegistryManager; the product name falls back to the OsVersion enum
                // name when ProductName is missing.
                get
                {
                    bool is64bit = Environment.Is64BitOperatingSystem;
                    var winreg = new Utilities.RegistryManager();
                    var OSName = winreg.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
                    if (OSName == null)
                        OSName = OsVersion.ToString();
                    var OSBuild = winreg.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
                    // Each mention of OsVersion re-reads the registry and can throw
                    // ArgumentException on an unrecognised system, which propagates out of WinVer.
                    if (OsVersion == OsVersionType.Win10 || OsVersion == OsVersionType.Win2019 || OsVersion == OsVersionType.Win2016)
                    {
                        var winMajor = winreg.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber");
                        var winMinor = winreg.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMinorVersionNumber");
                        var releaseId = winreg.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId");
                        var UBR = winreg.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
                        // Without a ReleaseId the version is shown as major.minor, for example "64
                        // bit <name> Version 10.0 (Build 123)".
                        if (string.IsNullOrEmpty(releaseId))
                        {
                            string OSVersionNumber = winMajor + "." + winMinor;
                            return string.Format("{0} {1} Version {2} (Build {3})", is64bit ? "64 bit" : "32 bit",
                            OSName, OSVersionNumber, OSBuild);
                        }
                        // With ReleaseId "X", build 123 and UBR 4 the result is "... Version X (OS
                        // Build 123.4)"; an empty UBR drops the dot suffix.
                        return string.Format("{0} {1} Version {2} (OS Build {3}{4})", is64bit ? "64 bit" : "32 bit",
                            OSName, releaseId, OSBuild, string.IsNullOrEmpty(UBR) ? "" : "." + UBR);
                    }
                    else
                    {
                        // Older systems use the dotted CurrentVersion and append the service pack
                        // text from CSDVersion after ": " when it is present.
                        var OSVersionNumber = winreg.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentVersion");
                        var OSSP = winreg.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");

                        return string.Format("{0} {1} Version {2} (Build {3}{4})", is64bit ? "64 bit" : "32 bit",
                            OSName, OSVersionNumber, OSBuild, string.IsNullOrEmpty(OSSP) ? "" : ": " + OSSP);
                    }
                }
            }
        }

        /// <summary>
        /// Determines if a prereq needs to be installed for the product using this library.
        /// </summary>
        /// <returns>A true requires the prereq be installed.</returns>
        public static bool RequiresInstall(bool debug = false)
        {
            // Records a "0" PreReqRun flag under the product's HKLM key on first use; the write
            // result is ignored, so the check continues even without write access.
            if (!TryGetRegistryKey(@"Software\Renvetor Labs", "PreReqRun", out var rObj, true, RegistryHive.LocalMachine))
            {
                TryWriteRegKey(@"Software\Renvetor Labs", "PreReqRun", "0");
            }
            var is64bit = Environment.Is64BitOperatingSystem;
            bool needsInstall = false;
            
            // Sorting file paths in descending text order puts later year prefixes first within
            // the folder; in non-debug mode the first missing package ends the search, so the
            // order decides which one is reported first.
            var cppFiles = Directory.EnumerateFiles(".\\Redist\\cpp").OrderByDescending(filename => filename).ToList();
            // For a path ending in "vcredist2015-2019_x64_14.29.30133.exe", group 2 is
            // "2015-2019", group 3 is "x64" and group 4 is "14.29.30133", because the lazy version
            // group stops before the final dot-extension or at the end of the name.
            var cppFileExpr = new Regex(@"(vcredist)(\d{4}|\d{4}-\d{4})_(\w*)_(.+?)(\.[^.]*$|$)");
            
            //Visual C++ redistributable
            foreach (var file in cppFiles)
            {
                var version = "";
                var arch = "";
                string year = null;
                
                var cppMatch = cppFileExpr.Match(file);
                if (cppMatch.Success)
                {
                    year = cppMatch.Groups[2].Value;
                    arch = cppMatch.Groups[3].Value;
                    version = cppMatch.Groups[4].Value;
                }
                
                // Files whose names do not match the pattern leave year null and are skipped.
                if (string.IsNullOrEmpty(year))
                {
                    continue;
                }

                // On a 64-bit OS, x86 packages are looked up under WOW6432Node, while x64 packages
                // use the native path; a 32-bit OS cannot run x64 packages, so those files are
                // skipped.
                var baseRegFolder = "";
                if (is64bit)
                {
                    baseRegFolder = arch == "x64" ? "" : "WOW6432Node\\";
                }
                else
                {
                    if (arch == "x64")
                    {
                        continue;
                    }
                }

                switch (year)
                {
                    case "2005":
                        // The 2005 runtime has no version value here, only an install flag, so the
                        // check is the single-character "1" comparison in IsInstalled.
                        if (IsInstalled("1", $@"SOFTWARE\{baseRegFolder}Microsoft\DevDiv\vc\Servicing\8.0\RED\1033", "install"))
                        {
                            if (debug)
                                Console.Out.WriteLine($"Microsoft Visual C++ {year} Redistributable ({arch}) is already installed.");
                        }
                        else
                        {
                            if (debug)
                                Console.Out.WriteLine($"Microsoft Visual C++ {year} Redistributable ({arch}) is not installed.");
                            needsInstall = true; //We need to install, overriding a previous check from another file.
                            if (!debug)
                                return true;
                        }
                        break;
                    case "2008":
                        // Substring(4) drops the first four characters of the file's version group
                        // before comparing, so a group such as "9.0.30729.6161" is checked as
                        // "30729.6161"; a group shorter than four characters would throw here.
                        if (IsInstalled(version.Substring(4), $@"SOFTWARE\{baseRegFolder}Microsoft\DevDiv\vc\Servicing\9.0\RED\1033", "version"))
                        {
                            if (debug)
                                Console.Out.WriteLine($"Microsoft Visual C++ {year} Redistributable ({arch}) - {version} or newer is already installed.");
                        }
                        else
                        {
                            if (debug)
                                Console.Out.WriteLine($"Microsoft Visual C++ {year} Redistributable ({arch}) - {version} is not installed.");
                            needsInstall = true; //We need to install, overriding a previous check from another file.
                            if (!debug)
                                return true;
                        }
                        break;
                    case "2010":
                        if (arch == "x64")
                        {
                            // The 2010 x64 check reads a fixed WOW6432Node path with an amd64
                            // segment instead of using baseRegFolder.
                            if (IsInstalled(version, @"SOFTWARE\WOW6432Node\Microsoft\DevDiv\vc\Servicing\10.0\RED\amd64\1033", "version"))
                            {
                                if (debug)
                                    Console.Out.WriteLine($"Microsoft Visual C++ {year} Redistributable ({arch}) - {version} or newer is already installed.");
                            }
                            else
                            {
                                if (debug)
                                    Console.Out.WriteLine($"Microsoft Visual C++ {year} Redistributable ({arch}) - {version} is not installed.");
                                needsInstall = true; //We need to install, overriding a previous check from another file.
                                if (!debug)
                                    return true;
                            }
                        }
                        else
                        {
                            if (IsInstalled(version, $@"SOFTWARE\{baseRegFolder}Microsoft\DevDiv\vc\Servicing\10.0\RED\x86\1033", "version"))
                            {
                                if (debug)
                                    Console.Out.WriteLine($"Microsoft Visual C++ {year} Redistributable ({arch}) - {version} or newer is already installed.");
                            }
                            else
                            {
                                if (debug)
                                    Console.Out.WriteLine($"Microsoft Visual C++ {year} Redistributable ({arch}) - {version} is not installed.");
                                needsInstall = true; //We need to install, overriding a previous check from another file.
                                if (!debug)
                                    return true;
                            }
                        }
                        break;
                    case "2012":
                    case "2013":
                    case "2015-2019":
                    case "2017":
                    // Years not listed in the outer switch, such as "2017-2026", also land here,
                    // and the inner switch still maps that year to the 14.0 servicing key; any
                    // other unknown year gets an empty version segment in the path.
                    default:
                        string subVersion;
                        switch (year)
                        {
                            case "2012":
                                subVersion = "11.0";
                                break;
                            case "2013":
                                subVersion = "12.0";
                                break;
                            case "2017":
                            case "2015-2019":
                            case "2017-2026":
                                subVersion = "14.0";
                                break;
                            default:
                                subVersion = "";
                                break;
                        }

                        // All runtimes from 2012 onward share the RuntimeMinimum layout and differ
                        // only in the servicing version folder.
                        if (IsInstalled(version,
                            $@"SOFTWARE\{baseRegFolder}Microsoft\DevDiv\vc\Servicing\{subVersion}\RuntimeMinimum",
                            "version"))
                        {
                            if (debug)
                                Console.Out.WriteLine(
                                    $"Microsoft Visual C++ {year} Redistributable ({arch}) - {version} or newer is already installed.");
                        }
                        else
                        {
                            if (debug)
                                Console.Out.WriteLine(
                                    $"Microsoft Visual C++ {year} Redistributable ({arch}) - {version} is not installed.");
                            needsInstall = true; //We need to install, overriding a previous check from another file.
                            if (!debug)
                                return true;
                        }
                        break;
                }
            }
            
            // Unlike the C++ list, these files are processed in enumeration order, and a single
            // file name can match more than one of the substring tests below.
            var netFiles = Directory.EnumerateFiles(".\\Redist\\net").ToList();
            for (var fileIdx = 0; fileIdx < netFiles.Count; fileIdx++)
            {
                var file = netFiles[fileIdx];
                if (file.Contains("netfx3-"))
                {
                    var name = "Microsoft .NET Framework 3.5.1";
                    // Both the install flag and the sp flag under v3.5 must read "1" for 3.5 to
                    // count as present.
                    if (IsInstalled("1", @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", "install") &&
                        IsInstalled("1", @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", "sp"))
                    {
                        if (debug)
                            Console.Out.WriteLine($"{name} is already installed.");
                    }
                    else
                    {
                        if (debug)
                            Console.Out.WriteLine($"{name} is not installed.");

                        needsInstall = true; //We need to install, overriding a previous check from another file.
                        if (!debug)
                            return true;
                    }
                }

                if (file.Contains("48"))
                {
                    var name = "Microsoft .NET Framework 4.8";
                    // Compares the v4 Full release number against 528000 as a bare integer, using
                    // the integer path in IsInstalled.
                    if (IsInstalled("528000", @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "release"))
                    {
                        if (debug)
                            Console.Out.WriteLine($"{name} is already installed.");
                    }
                    else
                    {
                        if (debug)
                            Console.Out.WriteLine($"{name} is not installed.");

                        needsInstall = true; //We need to install, overriding a previous check from another file.
                        if (!debug)
                            return true;
                    }
                }

                if (file.Contains("5.0.8"))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(file);
                    var name = "";
                    // The minimum version comes from the installer's own file version resource.
                    var minVersion = versionInfo.FileVersion != null ? new Version(versionInfo.FileVersion) : null;
                    List<string> subKeyNames = null;
                    if (file.Contains("x64"))
                    {
                        name = "Microsoft .NET Core 5.0.8 (x64)";
                        // Both architectures are looked up under the WOW6432Node dotnet setup key,
                        // and the value names there are treated as installed runtime versions.
                        subKeyNames = GetRegistrySubKeyNames("SOFTWARE\\WOW6432Node\\dotnet\\Setup\\InstalledVersions\\x64\\sharedfx\\Microsoft.NETCore.App");
                    }
                    else if (file.Contains("x86"))
                    {
                        name = "Microsoft .NET Core 5.0.8 (x86)";
                        subKeyNames = GetRegistrySubKeyNames("SOFTWARE\\WOW6432Node\\dotnet\\Setup\\InstalledVersions\\x86\\sharedfx\\Microsoft.NETCore.App");
                    }

                    var notInstalled = true;
                    // Value names that are not valid version strings are skipped; any one at or
                    // above the installer's file version marks the runtime as present.
                    foreach (var subKey in subKeyNames)
                    {
                        try
                        {
                            var subVersion = new Version(subKey);
                            if (subVersion >= minVersion)
                            {
                                notInstalled = false;
                                if (debug)
                                    Console.Out.WriteLine($"{name} or newer is already installed.");
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // OR-ing keeps needsInstall true once an earlier package was found missing.
                    needsInstall |= notInstalled;
                    if (notInstalled & debug)
                        Console.Out.WriteLine($"{name} is not installed.");
                    if (notInstalled && !debug)
                        return true;
                }
            }

            // J# presence is judged only by whether its host DLL exists at a fixed Windows folder
            // path that depends on OS bitness, not by the registry.
            var vjSharpName = "Microsoft Visual J# 2.0";
            if (is64bit)
            {
                if (File.Exists(@"C:\Windows\Microsoft.NET\Framework64\VJSharp\vjshost.dll"))
                {
                    if (debug)
                        Console.Out.WriteLine($"{vjSharpName} (x64) is already installed.");
                }
                else
                {
                    if (debug)
                        Console.Out.WriteLine($"{vjSharpName} (x64) is not installed.");
                    needsInstall = true; //We need to install, overriding a previous check from another file.
                    if (!debug)
                        return true;
                }
            }
            else
            {
                if (File.Exists(@"C:\Windows\Microsoft.NET\Framework\VJSharp\vjshost.dll"))
                {
                    if (debug)
                        Console.Out.WriteLine($"{vjSharpName} (x86) is already installed.");
                }
                else
                {
                    if (debug)
                        Console.Out.WriteLine($"{vjSharpName} (x86) is not installed.");
                    needsInstall = true; //We need to install, overriding a previous check from another file.
                    if (!debug)
                        return true;
                }
            }

            // Only reached in debug mode with something missing, or when every check passed; in
            // non-debug mode any missing item has already returned true.
            return needsInstall;
        }
        
        /// <summary>
        /// Writes the .Net Versions and Service Packs to the output stream (Console)
        /// </summary>
        public static void GetDotnetVersion()
        {
            // An empty machine name opens the local machine's HKLM; if the NDP key is missing,
            // ndpKey is null and GetSubKeyNames throws.
            using (RegistryKey ndpKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "").OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                string[] versionNames = ndpKey.GetSubKeyNames();
                foreach (string versionName in versionNames)
                {
                    // Only subkeys starting with "v" are version entries.
                    if (versionName.StartsWith("v"))
                    {
                        RegistryKey versionKey = ndpKey.OpenSubKey(versionName);
                        string version = (string)versionKey.GetValue("Version", "");
                        string sp = versionKey.GetValue("SP", "").ToString();
                        string install = versionKey.GetValue("Install", "").ToString();
                        if (install == "") //No install info; must be later.
                            Console.WriteLine(versionName + "  " + version);
                        else
                        {
                            if (sp != "" && install == "1")
                                Console.WriteLine(versionName + "  " + version + "  SP" + sp);
                        }
                        // A version key with its own Version value is printed once; keys without
                        // one, such as v4, are described by their child keys instead.
                        if (version != "")
                            continue;
                        foreach (string subKeyName in versionKey.GetSubKeyNames())
                        {
                            RegistryKey subKey = versionKey.OpenSubKey(subKeyName);
                            version = (string)subKey.GetValue("Version", "");
                            // SP is re-read only when the child has a Version, so otherwise the
                            // parent's SP text carries over into the printed line.
                            if (version != "")
                                sp = subKey.GetValue("SP", "").ToString();
                            install = subKey.GetValue("Install", "").ToString();
                            if (install == "") //No install info; must be later.
                                Console.WriteLine(versionName + "  " + version);
                            else
                            {
                                if (sp != "" && install == "1")
                                    Console.WriteLine("  " + subKeyName + "  " + version + "  SP" + sp);
                                else if (install == "1")
                                    Console.WriteLine("  " + subKeyName + "  " + version);
                            }
                        }
                    }
                }
            }
        }
        
        private static bool IsDotNet472Installed()
        {
            // Reads the 32-bit registry view explicitly; Release is cast directly to int, so it
            // must be stored as a DWORD.
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    // Only the top bucket of CheckFor45PlusVersion starts with "4.7.2", so this is
                    // true for any release of 461808 or above, including 528040.
                    if (CheckFor45PlusVersion((int)ndpKey.GetValue("Release")).StartsWith("4.7.2"))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Thresholds are tested from highest to lowest and the first one met wins, so 461308 gives
        /// "4.7.1" and 378675 gives "4.5.1"; anything below 378389 gets the "not detected" text.
        /// </summary>
        private static string CheckFor45PlusVersion(int releaseKey)
        {
            if (releaseKey >= 461808)
                return "4.7.2 or later";
            if (releaseKey >= 461308)
                return "4.7.1";
            if (releaseKey >= 460798)
                return "4.7";
            if (releaseKey >= 394802)
                return "4.6.2";
            if (releaseKey >= 394254)
                return "4.6.1";
            if (releaseKey >= 393295)
                return "4.6";
            if (releaseKey >= 379893)
                return "4.5.2";
            if (releaseKey >= 378675)
                return "4.5.1";
            return releaseKey >= 378389 ? "4.5" : "No 4.5 or later version detected";
        }
    }
}
