/*
 * P/Invoke declarations for replacing a window procedure through SetWindowLongW at GWL_WNDPROC and
 * passing messages on through CallWindowProcW.
 */
using System.Runtime.InteropServices;

namespace nsSvcMHttp
{
	// user32 の呼び出し (frmSetup の ListView サブクラス化用)
	public unsafe class User32
	{
		public const int GWL_WNDPROC = -4;

		[DllImport("user32.dll")]
		public static extern int SetWindowLongW(int hWnd, int nIndex, void* dwNewLong);

		[DllImport("user32.dll")]
		public static extern int SetWindowLongW(int hWnd, int nIndex, int dwNewLong);

		[DllImport("user32.dll")]
		public static extern int CallWindowProcW(int lpPrevWndFunc, int hWnd, uint Msg, uint wParam, int lParam);
	}
}
