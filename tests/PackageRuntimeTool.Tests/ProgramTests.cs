using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Microsoft.Win32;
using Utilities;
using Xunit;

// The tests share the machine's registry (Mono keeps it under /etc/mono/registry), so they run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PackageRuntimeTool.Tests
{
    /// <summary>
    /// One test a job: each runs the built program as a user does, through stubs/run.sh in a run folder of its own
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string RebootPending = @"hklm\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
        private const string ProductKey = @"hklm\Software\Renvetor Labs";
        private const string VcKey = @"hklm\SOFTWARE\Microsoft\DevDiv";
        private const string NdpKey = @"hklm\SOFTWARE\Microsoft\NET Framework Setup";

        private readonly RegistryManager _reg = new RegistryManager();
        private readonly string _runDir = Path.Combine(Path.GetTempPath(), "PackageRuntimeTool.Tests." + Guid.NewGuid().ToString("N"));
        private string _output;

        public void Dispose()
        {
            foreach (string key in new[] { RebootPending, ProductKey, VcKey, NdpKey })
                _reg.DeleteSubKeyTree(key);
            if (Directory.Exists(_runDir))
                Directory.Delete(_runDir, true);
        }

        private string LogPath => Path.Combine(_runDir, "PackageRuntimeTool.log");

        /// <summary>
        /// The programs that ran, by the lines that the stand-ins print to the log: their file name and arguments
        /// </summary>
        private string[] Started => File.ReadAllLines(LogPath).Select(line => line.Substring(line.IndexOf("] ") + 2))
            .Where(message => Regex.IsMatch(message, @"^[\w.-]+\.exe( |$)")).ToArray();

        /// <returns>The exit code; the console output is in _output, the log of this run in LogPath</returns>
        private int Run(string args)
        {
            if (File.Exists(LogPath))
                File.Delete(LogPath);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "run.sh")))
                root = Path.GetDirectoryName(root);
            ProcessStartInfo startInfo = new ProcessStartInfo("bash", "\"" + Path.Combine(root, "stubs", "run.sh") + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["RUN_DIR"] = _runDir;
            using (Process process = Process.Start(startInfo))
            {
                _output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Removes the installers in Redist\folder whose names do not hold keep
        /// </summary>
        private void Keep(string folder, string keep)
        {
            foreach (string file in Directory.GetFiles(Path.Combine(_runDir, "Redist", folder)).Where(file => !file.Contains(keep)))
                File.Delete(file);
        }

        [Fact]
        public void Help_PrintsTheUsageWithTheRuntimeIds()
        {
            Assert.Equal(0, Run("/?"));
            Assert.Contains("-n  Check if ANY of the included runtimes are NOT installed", _output);
            Assert.Contains("dotnet10x86", _output);
        }

        [Fact]
        public void RestartCheck_ExitsOneOnlyWithARestartPending()
        {
            Assert.Equal(0, Run("-o"));
            Assert.Contains("False : The system does not require a restart.", _output);
            _reg.SetValue(RebootPending, "Test", "1", RegistryValueKind.String);
            Assert.Equal(1, Run("-o"));
            Assert.Contains("True : The system requires a restart.", _output);
        }

        [Fact]
        public void MissingCheck_NamesWhatIsMissingUntilTheRegistryHasIt()
        {
            Assert.Equal(1, Run("-n -d"));
            Assert.Contains("Microsoft Visual C++ 2017-2026 Redistributable (x64) - 14.44.35211 is not installed.", _output);
            Assert.Contains("Microsoft .NET Framework 4.8 is not installed.", _output);
            Assert.Contains("Microsoft Visual J# 2.0 (x64) is not installed.", _output);

            Keep("cpp", "2017-2026_x64");
            Keep("net", "ndp48");
            _reg.SetValue(VcKey + @"\vc\Servicing\14.0\RuntimeMinimum", "version", "14.44.35211", RegistryValueKind.String);
            _reg.SetValue(NdpKey + @"\NDP\v4\Full", "release", 528040, RegistryValueKind.DWord);
            File.WriteAllText(Path.Combine(_runDir, @"C:\Windows\Microsoft.NET\Framework64\VJSharp\vjshost.dll"), "");
            Assert.Equal(0, Run("-n -d"));
            Assert.Contains("Microsoft Visual C++ 2017-2026 Redistributable (x64) - 14.44.35211 or newer is already installed.", _output);
            Assert.Contains("False : All runtime installs are up to date; no installations are required.", _output);
        }

        [Fact]
        public void Install_StartsEachInstallerNotInstalledAndRecordsTheRun()
        {
            _reg.SetValue(VcKey + @"\vc\Servicing\8.0\RED\1033", "install", "1", RegistryValueKind.String);
            Assert.Equal(0, Run(""));
            Assert.Contains("Microsoft Visual C++ 2005 Redistributable (x64) is already installed.", _output);
            Assert.Equal(new[]
                {
                    "MicrosoftEdgeWebView2Runtime_x64_131.0.2903.70.exe /silent /install",
                    "MicrosoftEdgeWebView2Runtime_x86_131.0.2903.70.exe /silent /install",
                    "ndp48-x86-x64-allos-enu.exe /q /norestart",
                    "vcredist2008_x86_9.0.30729.6161.exe /q",
                    "vcredist2017-2026_x64_14.44.35211.exe /quiet /norestart",
                    "vcredist2017-2026_x86_14.44.35211.exe /quiet /norestart",
                    "vjredist64.exe /q:a /c:install.exe /q",
                    "windowsdesktop-runtime-10.0.0-win-x64.exe /q /norestart",
                    "windowsdesktop-runtime-8.0.11-win-x64.exe /q /norestart",
                    "windowsdesktop-runtime-8.0.11-win-x86.exe /q /norestart"
                },
                Started.OrderBy(line => line, StringComparer.Ordinal));
            Assert.Equal("1", _reg.GetValue(ProductKey, "RunTimeInst"));
            Assert.Equal("2", _reg.GetValue(ProductKey, "PreReqRun"));
        }

        [Fact]
        public void Install_WithAList_StartsOnlyTheListedRuntimes()
        {
            Run("-h");
            // Only the x64 .NET 8 installer: an x86 selection must not take it for the x86 one
            Keep("net", "8.0.11-win-x64");
            Assert.Equal(0, Run("-i \"vs20172026x64, dotnet8x64\""));
            Assert.Equal(new[] { "windowsdesktop-runtime-8.0.11-win-x64.exe /q /norestart", "vcredist2017-2026_x64_14.44.35211.exe /quiet /norestart" }, Started);
            Assert.Equal(0, Run("-i dotnet8x86"));
            Assert.Empty(Started);
        }

        [Fact]
        public void Install_DotNet10AndVisualCpp2005_AreSelectedApart()
        {
            Assert.Equal(0, Run("-i dotnet10x64"));
            Assert.Equal(new[] { "windowsdesktop-runtime-10.0.0-win-x64.exe /q /norestart" }, Started);
            Assert.Equal(0, Run("-i vs2005x64"));
            Assert.Equal(new[] { "vcredist2005_x64_8.0.61000.exe /Q" }, Started);
        }

        [Fact]
        public void RuntimeIds_AreDistinctSingleFlags()
        {
            var ids = Enum.GetValues(typeof(Program.RuntimeId)).Cast<Program.RuntimeId>()
                .Where(id => id != Program.RuntimeId.all).Select(id => (long)id).ToList();
            Assert.All(ids, id => Assert.True(id > 0 && (id & (id - 1)) == 0, id.ToString()));
            Assert.Equal(ids.Count, ids.Distinct().Count());
        }

        [Fact]
        public void Install_WithAnInvalidList_ExitsTenAndSaysWhy()
        {
            Assert.Equal(10, Run("-i \"vs2005x64, dotnet99\""));
            Assert.Contains("The list of runtimes to install that was provided (vs2005x64, dotnet99) is invalid", File.ReadAllText(LogPath));
            Assert.Empty(Started);
        }

        [Fact]
        public void RemoveOlderCpp_RunsCppAuditBeforeTheCppInstallers()
        {
            Assert.Equal(0, Run("-u -i vs2005x64"));
            string log = File.ReadAllText(LogPath);
            int audit = log.IndexOf("] cppAudit.cmd ran");
            Assert.InRange(audit, 0, log.IndexOf("] vcredist2005_x64_8.0.61000.exe /Q"));
        }

        [Fact]
        public void Restart_WithARestartPending_StartsTheRestart()
        {
            _reg.SetValue(RebootPending, "Test", "1", RegistryValueKind.String);
            Assert.Equal(0, Run("-r -i vs2005x64"));
            Assert.Contains("shutdown.exe /r /t 0", Started);
        }

        [Fact]
        public void RemoveKey_DeletesTheProductKey()
        {
            _reg.SetValue(ProductKey, "PreReqRun", "2", RegistryValueKind.String);
            Assert.Equal(0, Run("-k"));
            Assert.False(Utils.TryGetRegistryKey(@"Software\Renvetor Labs", "", out _));
        }

        [Fact]
        public void LogOptions_WriteTheLogWhereAsked_DebugOnlyUnderDebug_NothingOnTheConsoleWhenQuiet()
        {
            string logPath = Path.Combine(_runDir, "logs", "tool.log");
            Assert.Equal(0, Run("-k -l \"" + logPath + "\""));
            Assert.Contains("[Info] PackageRuntimeTool started...", File.ReadAllText(logPath));
            Assert.DoesNotContain("[Debug]", File.ReadAllText(logPath));
            Assert.Equal(0, Run("-k -d -q -l \"" + logPath + "\""));
            Assert.Contains("[Debug] Attempt to remove key", File.ReadAllText(logPath));
            Assert.Empty(_output);
        }
    }
}
