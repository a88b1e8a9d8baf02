using System;

using Microsoft.Win32;
using Utilities;
using Xunit;

using OsVersionType = PackageRuntimeTool.Utils.ComputerInfo.OsVersionType;

namespace PackageRuntimeTool.Tests
{
    /// <summary>
    /// The registry and version rules that the checks and installs rest on
    /// </summary>
    public class UtilsTests : IDisposable
    {
        private const string TestKey = @"SOFTWARE\PackageRuntimeTool.Tests";
        private const string CurrentVersion = @"hklm\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string ComputerName = @"hklm\SYSTEM\CurrentControlSet\Control\ComputerName";
        private const string SessionManager = @"hklm\SYSTEM\CurrentControlSet\Control\Session Manager";

        private static readonly string[] RebootKeys =
        {
            @"hklm\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
            @"hklm\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
            @"hklm\SYSTEM\CurrentControlSet\Services\Netlogon\JoinDomain",
            @"hklm\SYSTEM\CurrentControlSet\Services\Netlogon\AvoidSpnSet"
        };

        private readonly RegistryManager _reg = new RegistryManager();

        public void Dispose()
        {
            foreach (string key in RebootKeys)
                _reg.DeleteSubKeyTree(key);
            foreach (string key in new[] { @"hklm\" + TestKey, CurrentVersion, ComputerName, SessionManager })
                _reg.DeleteSubKeyTree(key);
        }

        [Fact]
        public void IsInstalled_ComparesTheRegistryVersionWithTheOneRequired()
        {
            _reg.SetValue(@"hklm\" + TestKey, "install", "2", RegistryValueKind.String);
            _reg.SetValue(@"hklm\" + TestKey, "release", 528040, RegistryValueKind.DWord);
            _reg.SetValue(@"hklm\" + TestKey, "version", "14.44.35211", RegistryValueKind.String);
            _reg.SetValue(@"hklm\" + TestKey, "broken", "14.x", RegistryValueKind.String);

            // single characters must be equal
            Assert.True(Utils.IsInstalled("2", TestKey, "install"));
            Assert.False(Utils.IsInstalled("1", TestKey, "install"));
            // numbers without a dot, and dotted versions, must be the same or newer
            Assert.True(Utils.IsInstalled("528000", TestKey, "release"));
            Assert.False(Utils.IsInstalled("533325", TestKey, "release"));
            Assert.True(Utils.IsInstalled("14.40.33810", TestKey, "version"));
            Assert.True(Utils.IsInstalled("14.44.35211", TestKey, "version"));
            Assert.False(Utils.IsInstalled("14.50.35719", TestKey, "version"));
            // a missing value, or one that is no version, is not installed
            Assert.False(Utils.IsInstalled("1", TestKey, "missing"));
            Assert.False(Utils.IsInstalled("14.0", TestKey, "broken"));
        }

        [Fact]
        public void RequiresReboot_IsTrueForEachMarkOfAPendingRestart()
        {
            Assert.False(Utils.RequiresReboot());
            foreach (string key in RebootKeys)
            {
                _reg.SetValue(key, "Test", "1", RegistryValueKind.String);
                Assert.True(Utils.RequiresReboot(), key);
                _reg.DeleteSubKeyTree(key);
            }

            _reg.SetValue(ComputerName + @"\ActiveComputerName", "ComputerName", "OLDNAME", RegistryValueKind.String);
            _reg.SetValue(ComputerName + @"\ComputerName", "ComputerName", "NEWNAME", RegistryValueKind.String);
            Assert.True(Utils.RequiresReboot());
            _reg.SetValue(ComputerName + @"\ComputerName", "ComputerName", "OLDNAME", RegistryValueKind.String);
            Assert.False(Utils.RequiresReboot());

            _reg.SetValue(SessionManager, "PendingFileRenameOperations", new[] { @"\??\C:\file.tmp" }, RegistryValueKind.MultiString);
            Assert.False(Utils.RequiresReboot());
            Assert.True(Utils.RequiresReboot(false, true));
        }

        private void SetWindows(string currentVersion, string productName, string installationType, string currentBuild)
        {
            _reg.DeleteSubKeyTree(CurrentVersion);
            _reg.SetValue(CurrentVersion, "CurrentVersion", currentVersion, RegistryValueKind.String);
            if (productName != null)
                _reg.SetValue(CurrentVersion, "ProductName", productName, RegistryValueKind.String);
            _reg.SetValue(CurrentVersion, "InstallationType", installationType, RegistryValueKind.String);
            _reg.SetValue(CurrentVersion, "CurrentBuild", currentBuild, RegistryValueKind.String);
            _reg.SetValue(CurrentVersion, "CurrentMajorVersionNumber", 10, RegistryValueKind.DWord);
            _reg.SetValue(CurrentVersion, "CurrentMinorVersionNumber", 0, RegistryValueKind.DWord);
        }

        [Fact]
        public void OsVersionAndWinVer_NameTheWindowsThatTheRegistryDescribes()
        {
            string bits = Environment.Is64BitOperatingSystem ? "64 bit" : "32 bit";
            SetWindows("6.3", "Windows 10 Pro", "Client", "19045");
            _reg.SetValue(CurrentVersion, "ReleaseId", "2009", RegistryValueKind.String);
            _reg.SetValue(CurrentVersion, "UBR", 3803, RegistryValueKind.DWord);
            Assert.Equal(OsVersionType.Win10, Utils.ComputerInfo.OsVersion);
            Assert.Equal(bits + " Windows 10 Pro Version 2009 (OS Build 19045.3803)", Utils.ComputerInfo.WinVer);

            SetWindows("6.3", "Windows Server 2016 Standard", "Server", "14393");
            Assert.Equal(OsVersionType.Win2016, Utils.ComputerInfo.OsVersion);
            Assert.Equal(bits + " Windows Server 2016 Standard Version 10.0 (Build 14393)", Utils.ComputerInfo.WinVer);
            SetWindows("6.3", "Windows Server 2019 Standard", "Server", "17763");
            Assert.Equal(OsVersionType.Win2019, Utils.ComputerInfo.OsVersion);

            SetWindows("6.1", "Windows 7 Professional", "Client", "7601");
            _reg.SetValue(CurrentVersion, "CSDVersion", "Service Pack 1", RegistryValueKind.String);
            Assert.Equal(OsVersionType.Win7, Utils.ComputerInfo.OsVersion);
            Assert.Equal(bits + " Windows 7 Professional Version 6.1 (Build 7601: Service Pack 1)", Utils.ComputerInfo.WinVer);

            SetWindows("5.2", null, "Client", "3790");
            Assert.Throws<ArgumentException>(() => Utils.ComputerInfo.WinVer);
        }
    }
}
