/* Stand-in for Windows' user32.dll under Mono on Linux (built to libuser32.so beside mhttp.exe).
 * frmSetup subclasses its ListView through User32; on Linux there is no window procedure to
 * replace, so both calls do nothing (Mono's own ListView raises Click by itself). */
int SetWindowLongW(int hWnd, int nIndex, long dwNewLong) { (void)hWnd; (void)nIndex; (void)dwNewLong; return 0; }
int CallWindowProcW(int lpPrevWndFunc, int hWnd, unsigned int Msg, unsigned int wParam, int lParam)
{ (void)lpPrevWndFunc; (void)hWnd; (void)Msg; (void)wParam; (void)lParam; return 0; }
