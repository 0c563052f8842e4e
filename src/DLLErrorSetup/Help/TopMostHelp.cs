/*
 * Brings the main window to the foreground from any thread by running on the UI dispatcher,
 * showing it if hidden, then restoring and activating it through its native handle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DLLErrorSetup.Help
{
    public  class TopMostHelp
    {
        [DllImport("User32.dll", EntryPoint = "ShowWindowAsync")]
        public static extern bool ShowWindowAsync(System.IntPtr hWnd, int cmdShow);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern int SetForegroundWindow(System.IntPtr hWnd);

        public static void TopMostWindows()
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (Application.Current?.MainWindow != null)
                {
                    if (!Application.Current.MainWindow.IsVisible)
                    {
                        // Showing first ensures the window has a native handle, which is zero
                        // before it is created.
                        Application.Current.MainWindow.Show();
                    }
                    var hWnd = new WindowInteropHelper(Application.Current.MainWindow).Handle;//获取句柄
                    // 1 is SW_SHOWNORMAL, which restores a minimized window.
                    ShowWindowAsync(hWnd, 1);
                    SetForegroundWindow(hWnd);
                }
            });
        }

    }
}
