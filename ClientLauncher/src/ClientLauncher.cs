/*
 * Starts a bundled windowless Python interpreter on the console.pyw script next to this executable
 * and returns without waiting; if the start fails, it shows an error dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
internal static class ClientLauncher
{
    [STAThread]
    private static void Main()
    {
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(baseDirectory, "runtime", "pythonw.exe");
            // Quoting keeps a base directory that contains spaces as a single script argument.
            startInfo.Arguments = "\"" + Path.Combine(baseDirectory, "console.pyw") + "\"";
            startInfo.WorkingDirectory = baseDirectory;
            startInfo.UseShellExecute = false;
            // Dispose only frees the handle; the child keeps running.
            Process.Start(startInfo).Dispose();
        }
        catch (Exception ex)
        {
            MessageBox.Show("客户端启动失败，请重新运行安装包。\n" + ex.Message, "拼多多经营客户端", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // A nonzero exit code reports the failed start to whatever ran this program.
            Environment.ExitCode = 1;
        }
    }
}
