using System;
using System.IO;

using Microsoft.Win32;
using Utilities;
using Xunit;

namespace PackageRuntimeTool.Tests
{
    /// <summary>
    /// The Utilities library that Program and Utils are built on
    /// </summary>
    public class UtilitiesTests : IDisposable
    {
        private readonly string _logPath = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_logPath);
        }

        [Fact]
        public void RegistryManager_TakesShortAndLongHiveNames()
        {
            RegistryManager reg = new RegistryManager();
            reg.SetValue(@"hklm\Software\PackageRuntimeTool.Tests", "Name", "value", RegistryValueKind.String);
            Assert.Equal("value", reg.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\PackageRuntimeTool.Tests", "Name"));
            Assert.Null(reg.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\PackageRuntimeTool.Tests", "Missing"));
            reg.DeleteSubKeyTree(@"HKEY_LOCAL_MACHINE\SOFTWARE\PackageRuntimeTool.Tests");
            Assert.Null(reg.GetValue(@"hklm\Software\PackageRuntimeTool.Tests", "Name"));
            reg.DeleteSubKeyTree(@"hklm\Software\PackageRuntimeTool.Tests");
        }

        [Fact]
        public void LogManager_WritesDebugLinesOnlyAtLevelDebug()
        {
            new LogManager("Info", _logPath, false).WriteDebug("hidden");
            new LogManager("Debug", _logPath, false).WriteDebug("shown");
            string log = File.ReadAllText(_logPath);
            Assert.DoesNotContain("hidden", log);
            Assert.Contains("[Debug] shown", log);
        }

        [Fact]
        public void CommandLineRunner_ReturnsTheExitCodeAndLogsTheOutput()
        {
            CommandLineRunner runner = new CommandLineRunner(new LogManager("Info", _logPath, false));
            Assert.Equal(3, runner.Run("/bin/sh", "-c \"echo from the program; exit 3\""));
            Assert.Contains("[Info] from the program", File.ReadAllText(_logPath));
        }
    }
}
