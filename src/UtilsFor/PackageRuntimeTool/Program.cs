using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Utilities;
using Utilities.Interfaces;

using Microsoft.Win32;

namespace PackageRuntimeTool
{


    public class Program
    {
        /// <summary>
        /// 0 and 1 double as the boolean answers for -n and -o. 10 marks a failed parse or stage.
        /// </summary>
        private enum ExitCode : int
        {
            False = 0,
            True = 1,
            UnknownError = 10
        }

        /// <summary>
        /// Flags enum backed by long, so each runtime owns one bit and a selection is a bitwise OR
        /// of them. From bit 31 up the shift must be written on a long (1L). As an int, 1 &lt;&lt;
        /// 31 is -2147483648, which sign-extends to set bits 31 through 63. And 1 &lt;&lt; 32 on an
        /// int is just 1, because the shift count is masked to five bits.
        /// </summary>
        [Flags]
        public enum RuntimeId : long
        {
            vs2005x64 = 1 << 0,
            vs2005x86 = 1 << 1,
            vs2008x64 = 1 << 2,
            vs2008x86 = 1 << 3,
            vs2010x64 = 1 << 4,
            vs2010x86 = 1 << 5,
            vs2012x64 = 1 << 6,
            vs2012x86 = 1 << 7,
            vs2013x64 = 1 << 8,
            vs2013x86 = 1 << 9,
            vs20152019x64 = 1 << 10,
            vs20152019x86 = 1 << 11,
            jsharpx64 = 1 << 12,
            jsharpx86 = 1 << 13,
            dotnet48 = 1 << 14,
            dotnet3 = 1 << 15,
            dotnetcore5x86 = 1 << 16,
            dotnetcore5x64 = 1 << 17,
            dotnet5x86 = 1 << 18,
            dotnet5x64 = 1 << 19,
            dotnet6x86 = 1 << 20,
            dotnet6x64 = 1 << 21,
            vs20172026x64 = 1 << 22,
            vs20172026x86 = 1 << 23,
            dotnet7x64 = 1 << 24,
            dotnet7x86 = 1 << 25,
            dotnet8x64 = 1 << 26,
            dotnet8x86 = 1 << 27,
            webview2x86 = 1 << 28,
            webview2x64 = 1 << 29,
            dotnet9x64 = 1 << 30,
            dotnet9x86 = 1L << 31,
            dotnet10x64 = 1L << 32,
            dotnet10x86 = 1L << 33,
            /// <summary>
            /// -1 sets all 64 bits, including ones no runtime uses. ShouldInstall against it is
            /// true only for a selection of exactly -1.
            /// </summary>
            all = -1
        }

        /// <summary>
        /// Leaves out dotnet3, dotnetcore5, dotnet5, dotnet6 and dotnet7, which matches the -i help
        /// text.
        /// </summary>
        private const RuntimeId DefaultMask =
            RuntimeId.vs2005x64 |
            RuntimeId.vs2005x86 |
            RuntimeId.vs2008x64 |
            RuntimeId.vs2008x86 |
            RuntimeId.vs2010x64 |
            RuntimeId.vs2010x86 |
            RuntimeId.vs2012x64 |
            RuntimeId.vs2012x86 |
            RuntimeId.vs2013x64 |
            RuntimeId.vs2013x86 |
            RuntimeId.vs20152019x64 |
            RuntimeId.vs20152019x86 |
            RuntimeId.jsharpx64 |
            RuntimeId.jsharpx86 |
            RuntimeId.dotnet48 |
            RuntimeId.vs20172026x64 |
            RuntimeId.vs20172026x86 |
            RuntimeId.dotnet8x64 |
            RuntimeId.dotnet8x86 |
            RuntimeId.webview2x86 |
            RuntimeId.webview2x64 |
            RuntimeId.dotnet9x64 |
            RuntimeId.dotnet9x86 |
            RuntimeId.dotnet10x64 |
            RuntimeId.dotnet10x86
        ;

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private static bool ShouldInstall(RuntimeId selections, RuntimeId runtime)
        {
            // True only when every bit of runtime is also set in selections. For example,
            // selections = vs2005x64 | vs2005x86 (3) and runtime = vs2005x64 (1) gives 3 & 1 = 1,
            // so true. With runtime = RuntimeId.all (-1), the result is true only if selections is
            // exactly -1.
            return ((selections & runtime) == runtime);
        }

        private static int Main(string[] args)
        {
            string[] helpParams = new string[] { "-h", "--h", "/h", "/?" };
            // Checked before the logger exists, so asking for help writes no log file and returns
            // 0.
            if (args.Any(s => helpParams.Contains(s, StringComparer.InvariantCultureIgnoreCase)))
            {
                Console.Out.WriteLine(@"
Installs Microsoft runtimes.

" + Assembly.GetExecutingAssembly().GetName().Name + @" [-d] [-h] [-i 'runtimeId1, runtimeId2'] [-l 'logfilepath'] [-n] [-o] [-q] [-r] 

-d  Set logging level to Debug
-h  This help information
-i  Install only the specified runtimes (by default: all except dotnet3, dotnet5/6/7)
        include any of the following values, separated by a comma and surrounded by quotes
             vs2005x64
             vs2005x86
             vs2008x64
             vs2008x86
             vs2010x64
             vs2010x86
             vs2012x64
             vs2012x86
             vs2013x64
             vs2013x86
             vs20172026x64
             vs20172026x86
             jsharpx64
             jsharpx86
             webview2x86
             webview2x64
             dotnet10x64
             dotnet10x86
             dotnet9x64
             dotnet9x86
             dotnet8x64
             dotnet8x86
             dotnet7x64
             dotnet7x86
             dotnet6x64
             dotnet6x86
             dotnet5x64
             dotnet5x86
             dotnet48
             dotnet3
-l  The filename and path to use for logging
-n  Check if ANY of the included runtimes are NOT installed
        Returns 1 for true, 0 for false
        Combine this with -d to see which runtimes are installed
-o  Check if the OS requires a reboot
        Returns 1 for true, 0 for false
-q  Hide command line logging output
-r  Restart the machine if any of the runtimes require it
");
                return (int)ExitCode.False;
            }

            bool quietMode = args.Contains("-q", StringComparer.InvariantCultureIgnoreCase);
            if (quietMode)
            {
                ShowWindow(Process.GetCurrentProcess().MainWindowHandle, 0); // SW_HIDE
            }

            bool debugLevel = args.Contains("-d", StringComparer.InvariantCultureIgnoreCase);
            string logPath;
            // The logger cannot exist until the path is settled, so a path error is kept here and
            // written once logging starts.
            string logError = null;
            string defaultLogFilePath = Path.Combine(Environment.ExpandEnvironmentVariables("%temp%"), Assembly.GetExecutingAssembly().GetName().Name + ".log");
            if (args.Contains("-l", StringComparer.InvariantCultureIgnoreCase))
            {
                // Contains matched case-insensitively, while IndexOf is exact. "-l" and "-L" are
                // the only two casings, so one of them is found.
                int index = Array.IndexOf<string>(args, "-l");
                if (index < 0) { index = Array.IndexOf<string>(args, "-L"); }

                if (index >= 0 && index + 1 < args.Length)
                {
                    string candidatePath = args[index + 1];
                    // A value starting with "-" is taken to be the next option, so the default
                    // path is used.
                    if (!candidatePath.StartsWith("-"))
                    {
                        // Determine if that path is invalid
                        try
                        {
                            // For a bare file name, GetDirectoryName returns an empty string.
                            // CreateDirectory then throws, and the default path is used.
                            string path = Path.GetDirectoryName(candidatePath);
                            if (!Directory.Exists(path))
                            {
                                Directory.CreateDirectory(path);
                            }
                            logPath = candidatePath;
                        }
                        catch (Exception e)
                        {
                            logError = "The log path provided (" + candidatePath + ") was invalid (" + e.Message + "); using default path.";
                            logPath = defaultLogFilePath;
                        }
                    }
                    else
                    {
                        logPath = defaultLogFilePath;
                    }
                }
                else
                {
                    logPath = defaultLogFilePath;
                }
            }
            else
            {
                logPath = defaultLogFilePath;
            }
            // Console output is turned off in quiet mode, and the log file is still written.
            ILogManager log = new LogManager(debugLevel ? "Debug" : "Info", logPath, !quietMode);

            log.WriteInfo("PackageRuntimeTool started...");

            RegistryManager reg = new RegistryManager();

            // The finally block logs completion on every return below, including early exits and
            // stage failures.
            try
            {
                // Log if there was an error parsing the -l option
                if (!string.IsNullOrEmpty(logError))
                {
                    log.WriteError(logError);
                }

                CommandLineRunner runner = new Utilities.CommandLineRunner(log);

                // Deletes the whole key that the install run writes its markers to, then exits
                // with 0 without installing anything.
                if (args.Contains("-k", StringComparer.InvariantCultureIgnoreCase))
                {
                    log.WriteDebug("Attempt to remove key");
                    reg.DeleteSubKeyTree(@"hklm\Software\Renvetor Labs");
                    log.WriteDebug("result: " + ExitCode.False);
                    return (int)ExitCode.False;
                }
            
                // -k is tested first, then -o, then -n. Each returns before any installation, so
                // with both -o and -n only -o answers.
                if (args.Contains("-o", StringComparer.InvariantCultureIgnoreCase))
                {
                    log.WriteInfo("Checking if the system requires a restart...");
                    if (Utils.RequiresReboot(false))
                    {                    
                        log.WriteInfo("True : The system requires a restart.");
                        return (int)ExitCode.True;
                    }
                    else
                    {
                        log.WriteInfo("False : The system does not require a restart.");
                        return (int)ExitCode.False;
                    }
                }

                if (args.Contains("-n", StringComparer.InvariantCultureIgnoreCase))
                {
                    log.WriteInfo("Checking if any runtime installs are required...");
                    if (Utils.RequiresInstall(debugLevel))
                    {
                        log.WriteInfo("True : At least one runtime needs to be installed.");
                        return (int)ExitCode.True;
                    }
                    else
                    {
                        log.WriteInfo("False : All runtime installs are up to date; no installations are required.");
                        return (int)ExitCode.False;
                    }
                }

                // Written only when installation actually proceeds, after the -k, -o and -n early
                // exits.
                reg.SetValue(@"hklm\Software\Renvetor Labs", "RunTimeInst", "1", RegistryValueKind.String);

                RuntimeId selections;
                if (args.Contains("-i", StringComparer.InvariantCultureIgnoreCase))
                {
                    int index = Array.IndexOf<string>(args, "-i");
                    if (index < 0) { index = Array.IndexOf<string>(args, "-I"); }
                    if (index >= 0 && index + 1 < args.Length)
                    {
                        string iString = args[index + 1];
                        // An option after -i instead of a list falls back to DefaultMask rather
                        // than failing.
                        if (iString.StartsWith("-"))
                        {
                            selections = DefaultMask;
                        }
                        else
                        {
                            try
                            {
                                // Enum.Parse accepts a comma-separated list of names
                                // (case-insensitive here) and ORs them together. For example,
                                // "vs2005x64, dotnet48" gives 1 | 16384 = 16385, and "all" gives
                                // -1. A numeric string is taken as a raw mask. An unknown name
                                // throws, and the run stops with UnknownError before anything is
                                // installed.
                                selections = (RuntimeId)Enum.Parse(typeof(RuntimeId), iString, true);
                            }
                            catch (Exception e)
                            {
                                log.WriteError(e, "The list of runtimes to install that was provided (" + iString + ") is invalid (" + e.Message + "); cancelling.");
                                return (int)ExitCode.UnknownError;
                            }
                        }
                    }
                    else
                    {
                        selections = DefaultMask;
                    }
                }
                else
                {
                    selections = DefaultMask;
                }



                // Scan for and execute the installers
                try
                {
                    // This relative path resolves against the working directory, not the
                    // executable's folder. If it is missing, the exception is caught below and the
                    // run ends with UnknownError before the C++, J# and WebView2 stages.
                    List<string> files = Directory.EnumerateFiles(@".\Redist\net").ToList();
                    foreach (string file in files)
                    {
                        // The branches are tested in this order against the full path. Any path
                        // containing "48" that is not a netfx3 file is taken by the dotnet48
                        // branch and never reaches the windowsdesktop-runtime branch.
                        if (file.Contains("netfx3-") && ShouldInstall(selections, RuntimeId.dotnet3))
                        {
                            string runtime = "Microsoft .NET Framework 3.5.1";

                            // Both the install and sp values must report "1" before 3.5 counts as
                            // installed.
                            if (Utils.IsInstalled("1", @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", "install", true, RegistryHive.LocalMachine) &&
                                Utils.IsInstalled("1", @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", "sp", true, RegistryHive.LocalMachine))
                            {
                                log.WriteInfo(runtime + " is already installed.");
                            }
                            else
                            {
                                string dismExe;
                                // A 32-bit process on 64-bit Windows has system32 redirected to
                                // SysWOW64. The sysnative alias reaches the real 64-bit dism.
                                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                                {
                                    // Ensure we're pointing 64-bit dism for 64-bit installs (if we're running as a 32-bit process)
                                    dismExe = Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), @"sysnative\dism.exe");
                                }
                                else
                                {
                                    dismExe = Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), @"system32\dism.exe");
                                }

                                try
                                {
                                    log.WriteInfo("Installing " + runtime + "...");
                                    if (!quietMode)
                                    {
                                        ConsoleSpinAnimation.Start(50);
                                    }
                                    // The feature source is the same relative Redist folder, so
                                    // the working directory must be the tool's folder.
                                    runner.Run(dismExe, "/online /Enable-Feature /FeatureName:NetFx3 /All /Source:.\\redist\\net", 0);
                                }
                                finally
                                {
                                    // Stop runs even in quiet mode, where Start was never called.
                                    ConsoleSpinAnimation.Stop();
                                }

                                log.WriteInfo("Installing " + runtime + "...Complete.");
                            }
                        }

                        else if (file.Contains("48") && ShouldInstall(selections, RuntimeId.dotnet48))
                        {
                            //Get the files fileVersion
                            System.Diagnostics.FileVersionInfo versionInfo =
                                System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                            string runtime = versionInfo.FileDescription;
                            if (Utils.IsInstalled("533325", @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "release", true, RegistryHive.LocalMachine))
                            {
                                log.WriteInfo(runtime + " is already installed.");
                            }
                            else
                            {
                                try
                                {
                                    log.WriteInfo("Installing " + runtime + "...");
                                    if (!quietMode)
                                    {
                                        ConsoleSpinAnimation.Start(50);
                                    }
                                    runner.Run(file, "/q /norestart", 0);
                                }
                                finally
                                {
                                    ConsoleSpinAnimation.Stop();
                                }
                                log.WriteInfo("Installing " + runtime + "...Complete.");
                            }
                        }

                        else if (file.Contains("windowsdesktop-runtime-"))
                        {
                            System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                            string runtime = versionInfo.FileDescription;
                            Version _version = (versionInfo.FileVersion != null) ? new Version(versionInfo.FileVersion) : null;
                            List<string> versions=new List<string>();
                            // Stays true unless a branch rejects the file's architecture or
                            // selection, or an installed version matches.
                            bool install = true;
                            // Majors 5 through 10 each have a branch. For any other major, install
                            // stays true and versions stays empty, so the file runs with no
                            // selection or registry check.
                            if (_version.Major == 5)
                            {
                                if ((ShouldInstall(selections, RuntimeId.dotnetcore5x64) ||
                                    ShouldInstall(selections, RuntimeId.dotnet5x64)) && file.Contains("x64"))
                                {
                                    // Clears this runtime's own bits so later files of the same
                                    // major version and architecture fall to install = false, and
                                    // only the first one enumerated is considered. The bits are
                                    // cleared before the version check, so they stay cleared even
                                    // when that file is already installed. The mask lists only
                                    // named runtimes, so any unnamed high bits from "all" are
                                    // dropped too.
                                    selections &= (RuntimeId.vs2005x64 | RuntimeId.vs2005x86 | RuntimeId.vs2008x64 |
                                                    RuntimeId.vs2008x86 | RuntimeId.vs2010x64 | RuntimeId.vs2010x86 |
                                                    RuntimeId.vs2012x64 | RuntimeId.vs2012x86 | RuntimeId.vs2013x64 |
                                                    RuntimeId.vs2013x86 | RuntimeId.vs20152019x64 | RuntimeId.vs20152019x86 |
                                                    RuntimeId.jsharpx64 | RuntimeId.jsharpx86 | RuntimeId.dotnet48 |
                                                    RuntimeId.dotnet3 | RuntimeId.dotnetcore5x86 | RuntimeId.dotnet5x86 |
                                                    RuntimeId.dotnet6x86 | RuntimeId.dotnet6x64 | RuntimeId.vs20172026x64 |
                                                    RuntimeId.vs20172026x86 | RuntimeId.dotnet7x64 | RuntimeId.dotnet7x86 |
                                                    RuntimeId.dotnet8x64 | RuntimeId.dotnet8x86 | RuntimeId.webview2x86 |
                                                    RuntimeId.webview2x64 | RuntimeId.dotnet9x64 | RuntimeId.dotnet9x86 | RuntimeId.dotnet10x64 | RuntimeId.dotnet10x86);
                                    versions = Utils.GetRegistrySubKeyNames(@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App", true, RegistryHive.LocalMachine);
                                }
                                else if ((ShouldInstall(selections, RuntimeId.dotnetcore5x86) ||
                                         ShouldInstall(selections, RuntimeId.dotnet5x86)) && file.Contains("x86"))
                                {
                                    selections &= (RuntimeId.vs2005x64 | RuntimeId.vs2005x86 | RuntimeId.vs2008x64 |
                                                    RuntimeId.vs2008x86 | RuntimeId.vs2010x64 | RuntimeId.vs2010x86 |
                                                    RuntimeId.vs2012x64 | RuntimeId.vs2012x86 | RuntimeId.vs2013x64 |
                                                    RuntimeId.vs2013x86 | RuntimeId.vs20152019x64 | RuntimeId.vs20152019x86 |
                                                    RuntimeId.jsharpx64 | RuntimeId.jsharpx86 | RuntimeId.dotnet48 |
                                                    RuntimeId.dotnet3 | RuntimeId.dotnetcore5x64 | RuntimeId.dotnet5x64 |
                                                    RuntimeId.dotnet6x86 | RuntimeId.dotnet6x64 | RuntimeId.vs20172026x64 |
                                                    RuntimeId.vs20172026x86 | RuntimeId.dotnet7x64 | RuntimeId.dotnet7x86 |
                                                    RuntimeId.dotnet8x64 | RuntimeId.dotnet8x86 | RuntimeId.webview2x86 |
                                                    RuntimeId.webview2x64 | RuntimeId.dotnet9x64 | RuntimeId.dotnet9x86 | RuntimeId.dotnet10x64 | RuntimeId.dotnet10x86);
                                    versions = Utils.GetRegistrySubKeyNames(@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App", true, RegistryHive.LocalMachine);
                                }
                                else install = false;
                            }
                            else if (_version.Major == 6)
                            {

                                if (ShouldInstall(selections, RuntimeId.dotnet6x64) && file.Contains("x64"))
                                {
                                    selections &= (RuntimeId.vs2005x64 | RuntimeId.vs2005x86 | RuntimeId.vs2008x64 |
                                                    RuntimeId.vs2008x86 | RuntimeId.vs2010x64 | RuntimeId.vs2010x86 |
                                                    RuntimeId.vs2012x64 | RuntimeId.vs2012x86 | RuntimeId.vs2013x64 |
                                                    RuntimeId.vs2013x86 | RuntimeId.vs20152019x64 | RuntimeId.vs20152019x86 |
                                                    RuntimeId.jsharpx64 | RuntimeId.jsharpx86 | RuntimeId.dotnet48 |
                                                    RuntimeId.dotnet3 | RuntimeId.dotnetcore5x86 | RuntimeId.dotnetcore5x64 |
                                                    RuntimeId.dotnet5x86 | RuntimeId.dotnet5x64 | RuntimeId.dotnet6x86 | RuntimeId.vs20172026x64 |
                                                    RuntimeId.vs20172026x86 | RuntimeId.dotnet7x64 | RuntimeId.dotnet7x86 |
                                                    RuntimeId.dotnet8x64 | RuntimeId.dotnet8x86 | RuntimeId.webview2x86 |
                                                    RuntimeId.webview2x64 | RuntimeId.dotnet9x64 | RuntimeId.dotnet9x86 | RuntimeId.dotnet10x64 | RuntimeId.dotnet10x86);
                                    versions = Utils.GetRegistrySubKeyNames(@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App", true, RegistryHive.LocalMachine);
                                }
                                else if (ShouldInstall(selections, RuntimeId.dotnet6x86) && file.Contains("x86"))
                                {
                                    selections &= (RuntimeId.vs2005x64 | RuntimeId.vs2005x86 | RuntimeId.vs2008x64 |
                                                    RuntimeId.vs2008x86 | RuntimeId.vs2010x64 | RuntimeId.vs2010x86 |
                                                    RuntimeId.vs2012x64 | RuntimeId.vs2012x86 | RuntimeId.vs2013x64 |
                                                    RuntimeId.vs2013x86 | RuntimeId.vs20152019x64 | RuntimeId.vs20152019x86 |
                                                    RuntimeId.jsharpx64 | RuntimeId.jsharpx86 | RuntimeId.dotnet48 |
                                                    RuntimeId.dotnet3 | RuntimeId.dotnetcore5x86 | RuntimeId.dotnetcore5x64 |
                                                    RuntimeId.dotnet5x86 | RuntimeId.dotnet5x64 | RuntimeId.dotnet6x64 |
                                                    RuntimeId.vs20172026x64 |
                                                    RuntimeId.vs20172026x86 | RuntimeId.dotnet7x64 | RuntimeId.dotnet7x86 |
                                                    RuntimeId.dotnet8x64 | RuntimeId.dotnet8x86 | RuntimeId.webview2x86 |
                                                    RuntimeId.webview2x64 | RuntimeId.dotnet9x64 | RuntimeId.dotnet9x86 | RuntimeId.dotnet10x64 | RuntimeId.dotnet10x86);
                                    versions = Utils.GetRegistrySubKeyNames(@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App", true, RegistryHive.LocalMachine);
                                }
                                else install = false;
                            }
                            else if (_version.Major == 7)
                            {

                                if (ShouldInstall(selections, RuntimeId.dotnet7x64) && file.Contains("x64"))
                                {
                                    selections &= (RuntimeId.vs2005x64 | RuntimeId.vs2005x86 | RuntimeId.vs2008x64 |
                                                    RuntimeId.vs2008x86 | RuntimeId.vs2010x64 | RuntimeId.vs2010x86 |
                                                    RuntimeId.vs2012x64 | RuntimeId.vs2012x86 | RuntimeId.vs2013x64 |
                                                    RuntimeId.vs2013x86 | RuntimeId.vs20152019x64 | RuntimeId.vs20152019x86 |
                                                    RuntimeId.jsharpx64 | RuntimeId.jsharpx86 | RuntimeId.dotnet48 |
                                                    RuntimeId.dotnet3 | RuntimeId.dotnetcore5x86 | RuntimeId.dotnetcore5x64 |
                                                    RuntimeId.dotnet5x86 | RuntimeId.dotnet5x64 | RuntimeId.dotnet6x86 |
                                                    RuntimeId.dotnet6x64 | RuntimeId.vs20172026x64 |
                                                    RuntimeId.vs20172026x86 | RuntimeId.dotnet7x86 | RuntimeId.dotnet8x64 | RuntimeId.dotnet8x86 | RuntimeId.webview2x86 |
                                                    RuntimeId.webview2x64 | RuntimeId.dotnet9x64 | RuntimeId.dotnet9x86 | RuntimeId.dotnet10x64 | RuntimeId.dotnet10x86);
                                    versions = Utils.GetRegistrySubKeyNames(@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App", true, RegistryHive.LocalMachine);
                                }
                                else if (ShouldInstall(selections, RuntimeId.dotnet7x86) && file.Contains("x86"))
                                {
                                    selections &= (RuntimeId.vs2005x64 | RuntimeId.vs2005x86 | RuntimeId.vs2008x64 |
                                                    RuntimeId.vs2008x86 | RuntimeId.vs2010x64 | RuntimeId.vs2010x86 |
                                                    RuntimeId.vs2012x64 | RuntimeId.vs2012x86 | RuntimeId.vs2013x64 |
                                                    RuntimeId.vs2013x86 | RuntimeId.vs20152019x64 | RuntimeId.vs20152019x86 |
                                                    RuntimeId.jsharpx64 | RuntimeId.jsharpx86 | RuntimeId.dotnet48 |
                                                    RuntimeId.dotnet3 | RuntimeId.dotnetcore5x86 | RuntimeId.dotnetcore5x64 |
                                                    RuntimeId.dotnet5x86 | RuntimeId.dotnet5x64 | RuntimeId.dotnet6x86 |
                                                    RuntimeId.dotnet6x64 | RuntimeId.vs20172026x64 |
                                                    RuntimeId.vs20172026x86 | RuntimeId.dotnet7x64 | RuntimeId.dotnet8x64 | RuntimeId.dotnet8x86 | RuntimeId.webview2x86 |
                                                    RuntimeId.webview2x64 | RuntimeId.dotnet9x64 | RuntimeId.dotnet9x86 | RuntimeId.dotnet10x64 | RuntimeId.dotnet10x86);
                                    versions = Utils.GetRegistrySubKeyNames(@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App", true, RegistryHive.LocalMachine);
                                }
                                else install = false;
                            }
                            else if (_version.Major == 8)
                            {
                                if (ShouldInstall(selections, RuntimeId.dotnet8x64) && file.Contains("x64"))
                                {
                                    selections &= (RuntimeId.vs2005x64 | RuntimeId.vs2005x86 | RuntimeId.vs2008x64 |
                                                    RuntimeId.vs2008x86 | RuntimeId.vs2010x64 | RuntimeId.vs2010x86 |
                                                    RuntimeId.vs2012x64 | RuntimeId.vs2012x86 | RuntimeId.vs2013x64 |
                                                    RuntimeId.vs2013x86 | RuntimeId.vs20152019x64 | RuntimeId.vs20152019x86 |
                                                    RuntimeId.jsharpx64 | RuntimeId.jsharpx86 | RuntimeId.dotnet48 |
                                                    RuntimeId.dotnet3 | RuntimeId.dotnetcore5x86 | RuntimeId.dotnetcore5x64 |
                                                    RuntimeId.dotnet5x86 | RuntimeId.dotnet5x64 | RuntimeId.dotnet6x86 |
                                                    RuntimeId.dotnet6x64 | RuntimeId.vs20172026x64 |
                                                    RuntimeId.vs20172026x86 | RuntimeId.dotnet7x64 | RuntimeId.dotnet7x86 |
                                                    RuntimeId.dotnet8x86 | RuntimeId.webview2x86 |
                                                    RuntimeId.webview2x64 | RuntimeId.dotnet9x64 | RuntimeId.dotnet9x86 | RuntimeId.dotnet10x64 | RuntimeId.dotnet10x86);
                                    versions = Utils.GetRegistrySubKeyNames(@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App", true, RegistryHive.LocalMachine);
                                }
                                else if (ShouldInstall(selections, RuntimeId.dotnet8x86) && file.Contains("x86"))
                                {
                                    selections &= (RuntimeId.vs2005x64 | RuntimeId.vs2005x86 | RuntimeId.vs2008x64 |
                                                    RuntimeId.vs2008x86 | RuntimeId.vs2010x64 | RuntimeId.vs2010x86 |
                                                    RuntimeId.vs2012x64 | RuntimeId.vs2012x86 | RuntimeId.vs2013x64 |
                                                    RuntimeId.vs2013x86 | RuntimeId.vs20152019x64 | RuntimeId.vs20152019x86 |
                                                    RuntimeId.jsharpx64 | RuntimeId.jsharpx86 | RuntimeId.dotnet48 |
                                                    RuntimeId.dotnet3 | RuntimeId.dotnetcore5x86 | RuntimeId.dotnetcore5x64 |
                                                    RuntimeId.dotnet5x86 | RuntimeId.dotnet5x64 | RuntimeId.dotnet6x86 |
                                                    RuntimeId.dotnet6x64 | RuntimeId.vs20172026x64 |
                                                    RuntimeId.vs20172026x86 | RuntimeId.dotnet7x64 | RuntimeId.dotnet7x86 |
                                                    RuntimeId.dotnet8x64 | RuntimeId.webview2x86 |
                                                    RuntimeId.webview2x64 | RuntimeId.dotnet9x64 | RuntimeId.dotnet9x86 | RuntimeId.dotnet10x64 | RuntimeId.dotnet10x86);
                                    versions = Utils.GetRegistrySubKeyNames(@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App", true, RegistryHive.LocalMachine);
                                }
                                else install = false;
                            }

                            else if (_version.Major == 9)
                            {
                                if (ShouldInstall(selections, RuntimeId.dotnet9x64) && file.Contains("x64"))
                                {
                                    selections &= (RuntimeId.vs2005x64 | RuntimeId.vs2005x86 | RuntimeId.vs2008x64 |
                                                    RuntimeId.vs2008x86 | RuntimeId.vs2010x64 | RuntimeId.vs2010x86 |
                                                    RuntimeId.vs2012x64 | RuntimeId.vs2012x86 | RuntimeId.vs2013x64 |
                                                    RuntimeId.vs2013x86 | RuntimeId.vs20152019x64 | RuntimeId.vs20152019x86 |
                                                    RuntimeId.jsharpx64 | RuntimeId.jsharpx86 | RuntimeId.dotnet48 |
                                                    RuntimeId.dotnet3 | RuntimeId.dotnetcore5x86 | RuntimeId.dotnetcore5x64 |
                                                    RuntimeId.dotnet5x86 | RuntimeId.dotnet5x64 | RuntimeId.dotnet6x86 |
                                                    RuntimeId.dotnet6x64 | RuntimeId.vs20172026x64 |
                                                    RuntimeId.vs20172026x86 | RuntimeId.dotnet7x64 | RuntimeId.dotnet7x86 |
                                                    RuntimeId.dotnet8x64 | RuntimeId.dotnet8x86 | RuntimeId.webview2x86 |
                                                    RuntimeId.webview2x64 | RuntimeId.dotnet9x86 | RuntimeId.dotnet10x64 | RuntimeId.dotnet10x86);
                                    versions = Utils.GetRegistrySubKeyNames(@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App", true, RegistryHive.LocalMachine);
                                }
                                else if (ShouldInstall(selections, RuntimeId.dotnet9x86) && file.Contains("x86"))
                                {
                                    selections &= (RuntimeId.vs2005x64 | RuntimeId.vs2005x86 | RuntimeId.vs2008x64 |
                                                    RuntimeId.vs2008x86 | RuntimeId.vs2010x64 | RuntimeId.vs2010x86 |
                                                    RuntimeId.vs2012x64 | RuntimeId.vs2012x86 | RuntimeId.vs2013x64 |
                                                    RuntimeId.vs2013x86 | RuntimeId.vs20152019x64 | RuntimeId.vs20152019x86 |
                                                    RuntimeId.jsharpx64 | RuntimeId.jsharpx86 | RuntimeId.dotnet48 |
                                                    RuntimeId.dotnet3 | RuntimeId.dotnetcore5x86 | RuntimeId.dotnetcore5x64 |
                                                    RuntimeId.dotnet5x86 | RuntimeId.dotnet5x64 | RuntimeId.dotnet6x86 |
                                                    RuntimeId.dotnet6x64 | RuntimeId.vs20172026x64 |
                                                    RuntimeId.vs20172026x86 | RuntimeId.dotnet7x64 | RuntimeId.dotnet7x86 |
                                                    RuntimeId.dotnet8x64 | RuntimeId.dotnet8x86 | RuntimeId.webview2x86 |
                                                    RuntimeId.webview2x64 | RuntimeId.dotnet9x64 | RuntimeId.dotnet10x64 | RuntimeId.dotnet10x86);
                                    versions = Utils.GetRegistrySubKeyNames(@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App", true, RegistryHive.LocalMachine);
                                }
                                else install = false;
                            }
                            else if (_version.Major == 10)
                            {
                                if (ShouldInstall(selections, RuntimeId.dotnet10x64) && file.Contains("x64"))
                                {
                                    selections &= (RuntimeId.vs2005x64 | RuntimeId.vs2005x86 | RuntimeId.vs2008x64 |
                                                    RuntimeId.vs2008x86 | RuntimeId.vs2010x64 | RuntimeId.vs2010x86 |
                                                    RuntimeId.vs2012x64 | RuntimeId.vs2012x86 | RuntimeId.vs2013x64 |
                                                    RuntimeId.vs2013x86 | RuntimeId.vs20152019x64 | RuntimeId.vs20152019x86 |
                                                    RuntimeId.jsharpx64 | RuntimeId.jsharpx86 | RuntimeId.dotnet48 |
                                                    RuntimeId.dotnet3 | RuntimeId.dotnetcore5x86 | RuntimeId.dotnetcore5x64 |
                                                    RuntimeId.dotnet5x86 | RuntimeId.dotnet5x64 | RuntimeId.dotnet6x86 |
                                                    RuntimeId.dotnet6x64 | RuntimeId.vs20172026x64 |
                                                    RuntimeId.vs20172026x86 | RuntimeId.dotnet7x64 | RuntimeId.dotnet7x86 |
                                                    RuntimeId.dotnet8x64 | RuntimeId.dotnet8x86 | RuntimeId.webview2x86 |
                                                    RuntimeId.webview2x64 | RuntimeId.dotnet9x64 | RuntimeId.dotnet9x86 | RuntimeId.dotnet10x86);
                                    versions = Utils.GetRegistrySubKeyNames(@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App", true, RegistryHive.LocalMachine);
                                }
                                else if (ShouldInstall(selections, RuntimeId.dotnet10x86) && file.Contains("x86"))
                                {
                                    selections &= (RuntimeId.vs2005x64 | RuntimeId.vs2005x86 | RuntimeId.vs2008x64 |
                                                    RuntimeId.vs2008x86 | RuntimeId.vs2010x64 | RuntimeId.vs2010x86 |
                                                    RuntimeId.vs2012x64 | RuntimeId.vs2012x86 | RuntimeId.vs2013x64 |
                                                    RuntimeId.vs2013x86 | RuntimeId.vs20152019x64 | RuntimeId.vs20152019x86 |
                                                    RuntimeId.jsharpx64 | RuntimeId.jsharpx86 | RuntimeId.dotnet48 |
                                                    RuntimeId.dotnet3 | RuntimeId.dotnetcore5x86 | RuntimeId.dotnetcore5x64 |
                                                    RuntimeId.dotnet5x86 | RuntimeId.dotnet5x64 | RuntimeId.dotnet6x86 |
                                                    RuntimeId.dotnet6x64 | RuntimeId.vs20172026x64 |
                                                    RuntimeId.vs20172026x86 | RuntimeId.dotnet7x64 | RuntimeId.dotnet7x86 |
                                                    RuntimeId.dotnet8x64 | RuntimeId.dotnet8x86 | RuntimeId.webview2x86 |
                                                    RuntimeId.webview2x64 | RuntimeId.dotnet9x64 | RuntimeId.dotnet9x86 | RuntimeId.dotnet10x64);
                                    versions = Utils.GetRegistrySubKeyNames(@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App", true, RegistryHive.LocalMachine);
                                }
                                else install = false;
                            }

                            // versions is empty when a branch rejected the file, so this loop does
                            // nothing.
                            foreach (var ver in versions)
                            {
                                try
                                {
                                    var ver1 = new Version(ver);
                                    // Only an installed version with the same major number counts,
                                    // and it must be equal or newer. For a file versioned 8.0.11,
                                    // an installed 8.0.12 suppresses the install, but an installed
                                    // 9.0.0 does not. Subkey names that Version cannot parse, such
                                    // as ones with a prerelease suffix, throw and are skipped.
                                    if (ver1.Major == _version.Major && ver1 >= _version)
                                    {
                                        install = false;
                                        log.WriteInfo(runtime + " or newer is already installed.");
                                        break;
                                    }
                                }
                                catch
                                {
                                    //not a valid semantic version
                                }
                            } // checking versions here

                            if (install) // install
                            {
                                try
                                {
                                    log.WriteInfo("Installing " + runtime + "...");
                                    if (!quietMode)
                                    {
                                        ConsoleSpinAnimation.Start(50);
                                    }
                                    runner.Run(file, "/q /norestart", 0);
                                }
                                finally
                                {
                                    ConsoleSpinAnimation.Stop();
                                }

                                log.WriteInfo("Installing " + runtime + "...Complete.");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    log.WriteError(e, "Error encountered deploying .Net runtime.");
                    return (int)ExitCode.UnknownError;
                }


                // Runs between the .NET and C++ stages. No stage handler wraps this call, so an
                // exception here leaves Main after the finally block logs completion.
                if (args.Contains("-u", StringComparer.InvariantCultureIgnoreCase))
                {
                    log.WriteInfo("Removing older cpp installs...");
                    runner.Run(@".\Redist\cppAudit.cmd", "");
                    log.WriteInfo("Complete");
                }

                // install visual c++ runtimes
                log.WriteInfo(" ");
                // Unlike the other stages, a failure here is logged without returning. The J# and
                // WebView2 stages still run, and the exit code stays 0.
                try
                {
                    bool _64bitOS = Environment.Is64BitOperatingSystem;
                    // Descending string order puts later years first, because the four-digit year
                    // sits at the same position in every vcredist name. Within one year and
                    // architecture, versions are ordered character by character, not numerically.
                    List<string> files = Directory.EnumerateFiles(@".\Redist\cpp").OrderByDescending(filename => filename).ToList();
                    // Group 2 is the year or year range, group 3 the architecture, and group 4 the
                    // version, with the extension excluded. For
                    // ".\Redist\cpp\vcredist2015-2019_x64_14.29.30133.exe" this gives "2015-2019",
                    // "x64" and "14.29.30133". \w* first takes "x64_14" and backtracks to "x64" so
                    // the following underscore can match.
                    Regex cppRegex = new Regex(@"(vcredist)(\d{4}\-\d{4}|\d{4})_(\w*)_(.+?)(\.[^.]*$|$)");
                    foreach (string file in files)
                    {
                        string version = "";
                        string arch = "";
                        string year = null;
                        Match cppmatch = cppRegex.Match(file);
                        if (cppmatch.Success)
                        {
                            year = cppmatch.Groups[2].Value;
                            arch = cppmatch.Groups[3].Value;
                            version = cppmatch.Groups[4].Value;                            
                        }

                        // year stays null when the regex does not match, and the file then falls
                        // to the RuntimeId.all branch.
                        if (!string.IsNullOrEmpty(year))
                        {
                            string wow6432Node;

                            if (_64bitOS)
                            {
                                // On a 64-bit OS, the registry data for 32-bit packages lives
                                // under WOW6432Node. On a 32-bit OS there is no such node, so the
                                // plain path is used.
                                wow6432Node = (arch == "x64") ? "" : @"WOW6432Node\";
                            }
                            else if (arch == "x64")
                            {
                                // Don't install 64-bit versions on 32-bit systems
                                continue;
                            }
                            else
                            {
                                wow6432Node = "";
                            }
                            string versionParams = "";

                            string vcVersion = null;
                            switch (year)
                            {
                                case "2005":
                                    // An architecture other than x64 or x86 passes this switch
                                    // without any selection check.
                                    switch (arch)
                                    {
                                        case "x64":
                                            if (!ShouldInstall(selections, RuntimeId.vs2005x64)) { continue; }
                                            break;
                                        case "x86":
                                            if (!ShouldInstall(selections, RuntimeId.vs2005x86)) { continue; }
                                            break;
                                    }

                                    // For 2005 only the install flag is checked, with no version
                                    // comparison.
                                    if (Utils.IsInstalled("1", @"SOFTWARE\" + wow6432Node + @"Microsoft\DevDiv\vc\Servicing\8.0\RED\1033", "install", true, RegistryHive.LocalMachine))
                                    {
                                        log.WriteInfo("Microsoft Visual C++ " + year + " Redistributable (" + arch + ") is already installed.");
                                        continue;
                                    }
                                    else
                                    {
                                        versionParams = "/Q";
                                    }
                                    break;

                                case "2008":
                                    switch (arch)
                                    {
                                        case "x64":
                                            if (!ShouldInstall(selections, RuntimeId.vs2008x64)) { continue; }
                                            break;
                                        case "x86":
                                            if (!ShouldInstall(selections, RuntimeId.vs2008x86)) { continue; }
                                            break;
                                    }

                                    // The 2008 registry check compares the captured version
                                    // without its first four characters. For example, a captured
                                    // "abcd1234" is compared as "1234". A version shorter than
                                    // four characters throws here, and the stage handler below
                                    // then ends the whole C++ loop.
                                    if (Utils.IsInstalled(version.Substring(4), @"SOFTWARE\" + wow6432Node + @"Microsoft\DevDiv\vc\Servicing\9.0\RED\1033", "version", true, RegistryHive.LocalMachine))
                                    {
                                        log.WriteInfo("Microsoft Visual C++ " + year + " Redistributable (" + arch + ") - " + version + " or newer is already installed.");
                                        continue;
                                    }
                                    else
                                    {
                                        versionParams = "/q";
                                    }
                                    break;

                                case "2010":
                                    switch (arch)
                                    {
                                        case "x64":
                                            if (!ShouldInstall(selections, RuntimeId.vs2010x64)) { continue; }
                                            break;
                                        case "x86":
                                            if (!ShouldInstall(selections, RuntimeId.vs2010x86)) { continue; }
                                            break;
                                    }

                                    if (arch == "x64")
                                    {
                                        // The 2010 x64 check always reads the WOW6432Node amd64
                                        // key, whatever wow6432Node holds.
                                        if (Utils.IsInstalled(version, @"SOFTWARE\WOW6432Node\Microsoft\DevDiv\vc\Servicing\10.0\RED\amd64\1033", "version", true, RegistryHive.LocalMachine))
                                        {
                                            log.WriteInfo("Microsoft Visual C++ " + year + " Redistributable (" + arch + ") - " + version + " or newer is already installed.");
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        if (Utils.IsInstalled(version, @"SOFTWARE\" + wow6432Node + @"Microsoft\DevDiv\vc\Servicing\10.0\RED\x86\1033", "version", true, RegistryHive.LocalMachine))
                                        {
                                            log.WriteInfo("Microsoft Visual C++ " + year + " Redistributable (" + arch + ") - " + version + " or newer is already installed.");
                                            continue;
                                        }
                                    }
                                    versionParams = "/q /norestart";
                                    break;

                                case "2012":
                                    switch (arch)
                                    {
                                        case "x64":
                                            if (!ShouldInstall(selections, RuntimeId.vs2012x64)) { continue; }
                                            break;
                                        case "x86":
                                            if (!ShouldInstall(selections, RuntimeId.vs2012x86)) { continue; }
                                            break;
                                    }

                                    vcVersion = "11.0";
                                    versionParams = "/quiet /norestart";
                                    break;

                                case "2013":
                                    switch (arch)
                                    {
                                        case "x64":
                                            if (!ShouldInstall(selections, RuntimeId.vs2013x64)) { continue; }
                                            break;
                                        case "x86":
                                            if (!ShouldInstall(selections, RuntimeId.vs2013x86)) { continue; }
                                            break;
                                    }

                                    vcVersion = "12.0";
                                    versionParams = "/quiet /norestart";
                                    break;

                                case "2015-2019":
                                    switch (arch)
                                    {
                                        case "x64":
                                            if (!ShouldInstall(selections, RuntimeId.vs20152019x64)) { continue; }
                                            break;
                                        case "x86":
                                            if (!ShouldInstall(selections, RuntimeId.vs20152019x86)) { continue; }
                                            break;
                                    }

                                    vcVersion = "14.0";
                                    versionParams = "/quiet /norestart";
                                    break;

                                case "2017-2026":                                   
                                    switch (arch)
                                    {
                                        case "x64":
                                            if (!ShouldInstall(selections, RuntimeId.vs20172026x64)) { continue; }
                                            break;
                                        case "x86":
                                            if (!ShouldInstall(selections, RuntimeId.vs20172026x86)) { continue; }
                                            break;
                                    }

                                    vcVersion = "14.0";
                                    versionParams = "/quiet /norestart";
                                    break;

                                // A year the regex accepts but this switch does not list skips the
                                // selection check. It installs with no arguments unless a
                                // RuntimeMinimum key directly under Servicing reports the version.
                                default:
                                    vcVersion = "";
                                    break;
                            }

                            // vcVersion is left null for 2005, 2008 and 2010, which check their
                            // own keys above. The 2015-2019 and 2017-2026 packages share the 14.0
                            // RuntimeMinimum key, so one installed build can satisfy both.
                            if (vcVersion != null && Utils.IsInstalled(version, @"SOFTWARE\" + wow6432Node + @"Microsoft\DevDiv\vc\Servicing\" + vcVersion + @"\RuntimeMinimum", "version", true, RegistryHive.LocalMachine))
                            {
                                log.WriteInfo("Microsoft Visual C++ " + year + " Redistributable (" + arch + ") - " + version + " or newer is already installed.");
                                continue;
                            }

                            try
                            {
                                log.WriteInfo("Installing Microsoft Visual C++ " + year + " Redistributable (" + arch + ") - " + version + "...");
                                if (!quietMode)
                                {
                                    ConsoleSpinAnimation.Start(50);
                                }
                                runner.Run(file, versionParams, 0);
                            }
                            finally
                            {
                                ConsoleSpinAnimation.Stop();
                            }
                            
                            log.WriteInfo("Installing Microsoft Visual C++ " + year + " Redistributable (" + arch + ") - " + version + " Complete");
                        }
                        else if (ShouldInstall(selections, RuntimeId.all))
                        {
                            System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                            string filever = versionInfo.FileDescription;

                            if (file.Contains("2005"))
                            {
                                log.WriteInfo("Installing Microsoft Visual C++ 2005 Redistributable - " + versionInfo.ProductVersion);
                                runner.Run(file, "/Q");
                            }
                            else if (file.Contains("2008"))
                            {
                                log.WriteInfo("Installing " + filever + " - " + versionInfo.ProductVersion);
                                runner.Run(file, "/q");
                            }
                            else if (file.Contains("2010"))
                            {
                                log.WriteInfo("Installing " + filever + " - " + versionInfo.ProductVersion);
                                runner.Run(file, "/q /norestart");
                            }
                            else
                            {
                                log.WriteInfo("Installing " + filever);
                                runner.Run(file, "/quiet /norestart");
                            }
                        }

                    }

                }
                catch (Exception e)
                {
                    log.WriteError(e, "Error encountered deploying c++ runtime.");
                }


                // install visual j#
                log.WriteInfo(" ");
                try
                {
                    string runtime = "Microsoft Visual J# 2.0";
                    List<string> files = Directory.EnumerateFiles(@".\Redist\jsharp").ToList();
                    foreach (string file in files)
                    {
                        // On a 64-bit OS, only files whose path contains "64" are considered, and
                        // x86 packages are ignored.
                        if (Environment.Is64BitOperatingSystem)
                        {
                            if (file.Contains("64") && ShouldInstall(selections, RuntimeId.jsharpx64))
                            {
                                if (File.Exists(@"C:\Windows\Microsoft.NET\Framework64\VJSharp\vjshost.dll"))
                                {
                                    log.WriteInfo(runtime + " (x64) is already installed.");
                                    continue;
                                }
                                else
                                {
                                    // An existing x86 copy is removed by its MSI product code
                                    // before the x64 package is installed.
                                    bool oldx86Found = File.Exists(@"C:\Windows\Microsoft.NET\Framework\VJSharp\vjshost.dll");

                                    if (oldx86Found)
                                    {
                                        try
                                        {
                                            log.WriteInfo("Uninstalling " + runtime + " (x86)...");
                                            if (!quietMode)
                                            {
                                                ConsoleSpinAnimation.Start(50);
                                            }
                                            runner.Run("MsiExec.exe", @"/X {68A35043-C55A-4237-88C9-37EE1C63ED71} /QN");
                                        }
                                        finally
                                        {
                                            ConsoleSpinAnimation.Stop();
                                        }

                                        log.WriteInfo("Uninstalling " + runtime + " (x86) Complete.");
                                    }

                                    try
                                    {
                                        log.WriteInfo("Installing " + runtime + " (x64)...");
                                        if (!quietMode)
                                        {
                                            ConsoleSpinAnimation.Start(50);
                                        }
                                        runner.Run(file, "/q:a /c:\"install.exe /q\"");
                                    }
                                    finally
                                    {
                                        ConsoleSpinAnimation.Stop();
                                    }

                                    log.WriteInfo("Installing " + runtime + " (x64) Complete.");
                                }
                            }
                        }
                        else if (ShouldInstall(selections, RuntimeId.jsharpx86) && !file.Contains("64"))
                        {
                            if (File.Exists(@"C:\Windows\Microsoft.NET\Framework\VJSharp\vjshost.dll"))
                            {
                                log.WriteInfo(runtime + " (x86) is already installed.");
                                continue;
                            }
                            else
                            {
                                try
                                {
                                    log.WriteInfo("Installing " + runtime + " (x86)...");
                                    if (!quietMode)
                                    {
                                        ConsoleSpinAnimation.Start(50);
                                    }
                                    runner.Run(file, "/Q");
                                }
                                finally
                                {
                                    ConsoleSpinAnimation.Stop();
                                }

                                log.WriteInfo("Installing " + runtime + " (x86) Complete.");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    log.WriteError(e, "Error encountered deploying Visual J# redistributable.");
                    return (int)ExitCode.UnknownError;
                }

                // install Microsoft Webview2
                log.WriteInfo(" ");
                try
                {
                    string webviewName = "Microsoft Webview2";
                    List<string> files = Directory.EnumerateFiles(@".\Redist\webview2").ToList();
                    foreach (string file in files)
                    {
                        // Group 2 is the architecture and group 3 the version, excluding the
                        // extension.
                        Regex webviewRegex = new Regex(@"(MicrosoftEdgeWebView2Runtime)_(\w*)_(.+?)(\.[^.]*$|$)");
                        string name = "";
                        string arch = "";
                        string version = "";
                        Match webviewmatch = webviewRegex.Match(file);
                        if (webviewmatch.Success)
                        {
                            name = webviewmatch.Groups[1].Value;
                            // Lower-cased so "X64" in a file name compares equal. A name that does
                            // not match leaves arch empty, and on any OS the file is treated as
                            // x86.
                            arch = webviewmatch.Groups[2].Value.ToLower();
                            version = webviewmatch.Groups[3].Value;

                        }

                        bool install = false;
                        bool _64bitOS = Environment.Is64BitOperatingSystem;
                        if (_64bitOS)
                        {
                            if (arch == "x64" && ShouldInstall(selections, RuntimeId.webview2x64))
                            {
                                bool needsInstall = false;

                                // The x64 check reads the WOW6432Node path in HKLM but the plain
                                // path in HKCU.
                                string RegistryPath1 = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
                                string RegistryPath2 = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

                                var result1 = Utils.GetRegistrySubKeyNames(RegistryPath1, true, RegistryHive.LocalMachine);
                                var result2 = Utils.GetRegistrySubKeyNames(RegistryPath2, true, RegistryHive.CurrentUser);

                                // The HKLM listing takes precedence over HKCU. If neither lists
                                // "pv", the runtime counts as missing and is installed.
                                if (result1.Any(pv => string.Equals(pv, "pv", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    needsInstall = !Utils.IsInstalled(version, RegistryPath1, "pv", true, RegistryHive.LocalMachine);
                                }
                                else if (result2.Any(pv => string.Equals(pv, "pv", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    needsInstall = !Utils.IsInstalled(version, RegistryPath2, "pv", true, RegistryHive.CurrentUser);
                                }
                                else
                                {
                                    needsInstall = true;
                                }

                                if (needsInstall)
                                {
                                    try
                                    {
                                        log.WriteInfo("Installing " + webviewName + " (x64)...");
                                        if (!quietMode)
                                        {
                                            ConsoleSpinAnimation.Start(50);
                                        }
                                        runner.Run(file, " /silent /install");
                                    }

                                    finally
                                    {
                                        ConsoleSpinAnimation.Stop();
                                    }

                                    log.WriteInfo("Installing " + webviewName + " (x64) Complete.");
                                    // Skips the x86 block, which would otherwise see this x64 file
                                    // again.
                                    continue;
                                }

                                else
                                { 
                                    log.WriteInfo(webviewName + " (x64) is already installed.");
                                    continue;
                                }
                            }
                            else install = true;

                        }
                        // On a 64-bit OS, this block is reached only through install = true.
                        if (!_64bitOS || install)
                        {
                            if (ShouldInstall(selections, RuntimeId.webview2x86) && !(arch == "x64"))
                            {
                                bool needsInstall = false;

                                // The x86 check reads the same non-WOW path in both hives.
                                string RegistryPath = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

                                var result1 = Utils.GetRegistrySubKeyNames(RegistryPath, true, RegistryHive.LocalMachine);
                                var result2 = Utils.GetRegistrySubKeyNames(RegistryPath, true, RegistryHive.CurrentUser);

                                if (result1.Any(pv => string.Equals(pv, "pv", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    needsInstall = !Utils.IsInstalled(version, RegistryPath, "pv", true, RegistryHive.LocalMachine);
                                }
                                else if (result2.Any(pv => string.Equals(pv, "pv", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    needsInstall = !Utils.IsInstalled(version, RegistryPath, "pv", true, RegistryHive.CurrentUser);
                                }
                                else
                                {
                                    needsInstall = true;
                                }

                                if (needsInstall)
                                {
                                    try
                                    {
                                        log.WriteInfo("Installing " + webviewName + " (x86)...");
                                        if (!quietMode)
                                        {
                                            ConsoleSpinAnimation.Start(50);
                                        }
                                        runner.Run(file, " /silent /install");
                                    }
                                    finally
                                    {
                                        ConsoleSpinAnimation.Stop();
                                    }

                                    log.WriteInfo("Installing " + webviewName + " (x86) Complete.");
                                }
                                else
                                {
                                    log.WriteInfo(webviewName + " (x86) is already installed.");
                                }
                            }
                        }

                    }
                }
                catch (Exception e)
                {
                    log.WriteError(e, "Error encountered deploying Webview2 redistributable.");
                    return (int)ExitCode.UnknownError;
                }

                // Written only when the .NET, J# and WebView2 stages did not return early. A
                // failure in the C++ stage does not prevent it.
                reg.SetValue(@"hklm\Software\Renvetor Labs", "PreReqRun", "2", RegistryValueKind.String);

                log.WriteInfo("Checking if the system requires a restart...");
                if (Utils.RequiresReboot(false))
                {
                    log.WriteInfo("True : The system requires a restart.");
                    // A required restart is only logged unless -r is given. The exit code stays 0
                    // either way.
                    if (args.Contains("-r", StringComparer.InvariantCultureIgnoreCase))
                    {
                        // Restart computer
                        log.WriteInfo("Restarting the machine...");
                        Utilities.Common.Restart(log);
                    }
                }
                else
                {
                    log.WriteInfo("False : The system does not require a restart.");
                }
            }
            finally
            {
                log.WriteInfo("PackageRuntimeTool finished.");
            }

            // Reached after a full run. 0 here means the run completed, not "false". It does not
            // reflect reboot state or C++ stage failures.
            return (int)ExitCode.False;
        }
    }
}
