/* Stand-in for Windows' User32.dll, so that MainForm's player keys and focus commands run under Mono.
   It holds only the four functions that MainForm calls, in the signatures that MainForm declares.
   There is no Windows window manager here and no Flash player window: it has no windows to offer,
   so EnumChildWindows calls the callback for none, GetClassName writes an empty name, and each returns 0.
   Build: gcc -shared -fPIC -o stubs/user32/libUser32.so stubs/user32/user32.c */

int EnumChildWindows(int hWndParent, int (*lpEnumFunc)(int, int), int lParam)
{
    return 0;
}

int GetClassName(int hWnd, char *lpClassName, int nMaxCount)
{
    if (nMaxCount > 0)
        lpClassName[0] = 0;
    return 0;
}

int SendMessage(int hwnd, int wMsg, int wParam, int lParam)
{
    return 0;
}

int SetForegroundWindow(int hWnd)
{
    return 0;
}
