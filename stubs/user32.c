/* Stand-in for Windows' user32.dll, built by stubs/run.sh as libuser32.so for Mono:
   ShowWindow, which PackageRuntimeTool calls to hide its window for -q, does nothing here. */
int ShowWindow(void *hWnd, int nCmdShow)
{
    (void)hWnd;
    (void)nCmdShow;
    return 0;
}
