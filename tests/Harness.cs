using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the installed programs against the back-office stand-in, which starts once per test run.</summary>
static class Harness
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string App = Path.Combine(Root, "out"), Bin = Path.Combine(App, "bin");
    static readonly Lazy<int> Port = new Lazy<int>(StartBackOffice);
    static Process backOffice;

    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "Directory.Build.props")) ? dir : FindRoot(Path.GetDirectoryName(dir));

    static int StartBackOffice()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The server ends when the test run ends and so closes the shell's standard input.
        var server = Path.Combine(Root, "stubs", "backoffice", "server.py");
        backOffice = Process.Start(new ProcessStartInfo("sh", $"-c 'python3 \"{server}\" {port} & read _; kill $!'") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        backOffice.StandardOutput.ReadLine();
        return port;
    }

    public static string BrowserArguments => $"--host-resolver-rules=MAP mms.pinduoduo.com 127.0.0.1:{Port.Value} --ignore-certificate-errors";

    /// <summary>Starts mono on an installed program, behind a launcher such as setsid if one is given.</summary>
    public static Process Start(string program, string arguments, string launcher = null)
    {
        var command = $"\"{Path.Combine(program.EndsWith("ClientLauncher.exe") ? App : Bin, program)}\" {arguments}";
        var info = new ProcessStartInfo(launcher ?? "mono", launcher == null ? command : "mono " + command)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        info.EnvironmentVariables["WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS"] = BrowserArguments;
        return Process.Start(info);
    }

    /// <summary>Runs mono on an installed program; returns its exit code and standard output.</summary>
    public static (int Code, string Output) Run(string program, string arguments, string input = null, int seconds = 120)
    {
        using (var process = Start(program, arguments))
        {
            var output = process.StandardOutput.ReadToEndAsync();
            using (var stdin = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false))) stdin.Write(input ?? "");
            if (!process.WaitForExit(seconds * 1000)) { process.Kill(); throw new TimeoutException(program + " " + arguments); }
            return (process.ExitCode, output.Result.Trim());
        }
    }

    /// <summary>Runs a command to its end; returns its standard output.</summary>
    public static string Output(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = Process.Start(info)) { var output = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return output; }
    }

    /// <summary>A new shop profile under the app root's webview-profiles; logged in when an account is given.</summary>
    public static (string Guid, string Folder) Profile(string account = null, string password = null)
    {
        var guid = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(App, "webview-profiles", guid);
        Directory.CreateDirectory(folder);
        if (account != null)
        {
            var url = $"https://mms.pinduoduo.com/login?account={account}&password={password}";
            Output("chromium", $"--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --user-data-dir=\"{folder}\" \"--host-resolver-rules=MAP mms.pinduoduo.com 127.0.0.1:{Port.Value}\" --ignore-certificate-errors --dump-dom \"{url}\"");
        }
        return (guid, folder);
    }
}
