// Stand-in for the client's window, the host of ShopPanel: runs the panel's entry point in this process inside its window.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

static class ClientWindow
{
    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern bool SetPropW(IntPtr hwnd, string name, IntPtr value);

    [STAThread]
    static int Main(string[] args)
    {
        var window = new Form { Text = "客户端 ClientWindow", Width = 1000, Height = 700 };
        window.Show();
        SetPropW(window.Handle, "PddDaily.AfterSales.ShopSelection", new IntPtr(1));
        var panel = Assembly.LoadFrom(Path.Combine(Application.StartupPath, "ShopPanel.exe")).EntryPoint;
        return (int)panel.Invoke(null, new object[] { new[] { window.Handle.ToString(), Process.GetCurrentProcess().Id.ToString(), args[0] } });
    }
}
