// Stand-in for the Windows programs that PackageRuntimeTool starts: Microsoft's runtime installers
// (Redist\net, Redist\cpp, Redist\jsharp, Redist\webview2), dism.exe, MsiExec.exe and shutdown.exe.
// It installs nothing: it prints its own file name and its arguments, and exits 0.
// stubs/run.sh builds it with Mono's mcs, once for each installer that needs its own file version and description.
using System;
using System.IO;
using System.Reflection;

public static class Installer
{
    public static int Main(string[] args)
    {
        Console.WriteLine(Path.GetFileName(Assembly.GetEntryAssembly().Location) + " " + string.Join(" ", args));
        return 0;
    }
}
