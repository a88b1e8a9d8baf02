#!/usr/bin/env bash
# Starts PackageRuntimeTool here, on Linux under Mono: stubs/run.sh [PackageRuntimeTool options]
# RUN_DIR (by default /tmp/PackageRuntimeTool-run) stands in for the folder where it runs on Windows. The first time,
# it is laid out with stand-ins (stubs/Installer.cs, stubs/user32.c) for Microsoft's installers and Windows' programs;
# a RUN_DIR that already has Redist is used as it is, so installers can be removed or added to shape a run.
set -eu
stubs=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$stubs")
exe=$root/src/UtilsFor/PackageRuntimeTool/bin/Debug/net48/PackageRuntimeTool.exe
RUN_DIR=${RUN_DIR:-/tmp/PackageRuntimeTool-run}

# installer FILE [DESCRIPTION FILEVERSION]: the stand-in installer, built with its own description and file version
installer() {
    mkdir -p "$(dirname "$RUN_DIR/$1")"
    printf '[assembly: System.Reflection.AssemblyTitle("%s")]\n[assembly: System.Reflection.AssemblyFileVersion("%s")]\n' \
        "${2:-Stand-in installer}" "${3:-1.0.0.0}" > "$RUN_DIR/attributes.cs"
    mcs -nologo -out:"$RUN_DIR/$1" "$stubs/Installer.cs" "$RUN_DIR/attributes.cs"
    rm "$RUN_DIR/attributes.cs"
}

# copy FILE...: copies of the plain stand-in
copy() {
    for file in "$@"; do
        mkdir -p "$(dirname "$RUN_DIR/$file")"
        cp "$RUN_DIR/bin/shutdown.exe" "$RUN_DIR/$file"
    done
}

if [ ! -f "$exe" ]; then
    dotnet build "$root/src/UtilsFor/PackageRuntimeTool/PackageRuntimeTool.csproj" >&2
fi

if [ ! -d "$RUN_DIR/Redist" ]; then
    installer bin/shutdown.exe
    copy bin/MsiExec.exe Windows/system32/dism.exe \
        Redist/cpp/vcredist2005_x64_8.0.61000.exe Redist/cpp/vcredist2008_x86_9.0.30729.6161.exe \
        Redist/cpp/vcredist2017-2026_x64_14.44.35211.exe Redist/cpp/vcredist2017-2026_x86_14.44.35211.exe \
        Redist/jsharp/vjredist64.exe Redist/jsharp/vjredist.exe \
        Redist/webview2/MicrosoftEdgeWebView2Runtime_x64_131.0.2903.70.exe \
        Redist/webview2/MicrosoftEdgeWebView2Runtime_x86_131.0.2903.70.exe
    installer Redist/net/ndp48-x86-x64-allos-enu.exe "Microsoft .NET Framework 4.8" 4.8.4115.0
    touch "$RUN_DIR/Redist/net/microsoft-windows-netfx3-ondemand-package~31bf3856ad364e35~amd64~~.cab"
    installer Redist/net/windowsdesktop-runtime-8.0.11-win-x64.exe "Microsoft Windows Desktop Runtime - 8.0.11 (x64)" 8.0.11.34221
    installer Redist/net/windowsdesktop-runtime-8.0.11-win-x86.exe "Microsoft Windows Desktop Runtime - 8.0.11 (x86)" 8.0.11.34221
    installer Redist/net/windowsdesktop-runtime-10.0.0-win-x64.exe "Microsoft Windows Desktop Runtime - 10.0.0 (x64)" 10.0.0.25509
    printf '#!/bin/sh\n# Stand-in for the product'"'"'s cppAudit.cmd, which removes older Visual C++ installs\necho "cppAudit.cmd ran"\n' \
        > "$RUN_DIR/Redist/cppAudit.cmd"
    chmod +x "$RUN_DIR/Redist/cppAudit.cmd"
    mkdir -p "$RUN_DIR/lib"
    gcc -shared -fPIC -o "$RUN_DIR/lib/libuser32.so" "$stubs/user32.c"
fi

cd "$RUN_DIR"
export MONO_IOMAP=all temp=$RUN_DIR windir=$RUN_DIR/Windows PATH=$RUN_DIR/bin:$PATH \
    LD_LIBRARY_PATH=$RUN_DIR/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
exec mono "$exe" "$@"
