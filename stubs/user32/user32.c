/*
 * Stand-in for Windows' user32.dll, which Linux does not have: only ShowWindow, the one function
 * that Program.cs imports. Built by gcc as user32.dll.so, the name .NET loads for "user32.dll".
 * On Linux a process's MainWindowHandle is 0, a handle that names no window, so as Windows does
 * for such a handle nothing happens and FALSE (0) is returned.
 */
int ShowWindow(void *hWnd, int nCmdShow)
{
    return 0;
}
