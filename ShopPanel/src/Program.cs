/*
 * Checks the command line for a host window handle, the id of the process expected to own that
 * window, and a shop id, then runs a panel sized to that window's client area. Every 180 ms a
 * timer rechecks the window's owner and resizes the panel. The first tick also starts the panel
 * with a profile folder for that shop. Bad arguments exit with 2 and a failed start exits with 3.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

static class Program
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32")]
    static extern bool GetClientRect(IntPtr h, out Rect r);
    [DllImport("user32")]
    static extern bool SetProcessDPIAware();
    [DllImport("user32")]
    static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length != 3 || !long.TryParse(args[0], out long hwnd) ||
            !uint.TryParse(args[1], out uint expected) ||
            !Guid.TryParseExact(args[2], "N", out Guid shop))
            return 2;
        IntPtr parent = new IntPtr(hwnd);
        GetWindowThreadProcessId(parent, out uint pid);
        // A zero process id is rejected even if it was passed as the expected value.
        if (pid != expected || pid == 0)
            return 2;

        SetProcessDPIAware();
        Application.EnableVisualStyles();
        using var panel = new ShopPanel(parent);
        using var timer = new Timer { Interval = 180 };
        panel.CreateControl();

        bool starting = true;
        timer.Tick += async (_, __) =>
        {
            GetWindowThreadProcessId(parent, out pid);
            // Ends the message loop once the handle belongs to another process or its client area
            // can no longer be read.
            if (pid != expected || !GetClientRect(parent, out Rect r))
            {
                timer.Stop();
                Application.ExitThread();
                return;
            }
            // Client rectangles start at 0,0, so Right and Bottom are the width and height.
            panel.Bounds = new Rectangle(0, 0, r.Right, r.Bottom);

            // Start WebView2 only after the panel has been sized to the host once,
            // so the host panel is not started at 0x0.
            if (!starting) return;
            starting = false;
            // Uses the parent of the startup folder, so a startup folder of X\app gives
            // X\webview-profiles\ followed by the shop id as 32 hex digits.
            var profile = Path.Combine(Path.GetDirectoryName(Application.StartupPath), "webview-profiles", shop.ToString("N"));
            try
            {
                await panel.Start(profile);
            }
            catch
            {
                Environment.ExitCode = 3;
                timer.Stop();
                Application.ExitThread();
            }
        };
        timer.Start();
        Application.Run();
        return Environment.ExitCode;
    }
}
