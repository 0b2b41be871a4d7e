/*
 * Checks that the launcher exits 0 and that the client it starts logs the app folder as its
 * working directory. With the runtime folder moved away, the launcher must show a message box
 * captioned with the client's name, stay open, and exit with 1 once Enter is pressed.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class ClientLauncherTests
{
    [Fact]
    public void StartsTheClientFromTheAppRoot()
    {
        var log = Path.Combine(Harness.App, "client-started.log");
        File.Delete(log);
        Assert.Equal(0, Harness.Run("ClientLauncher.exe", "").Code);
        for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
        Assert.Contains("\"cwd\": \"" + Harness.App + "\"", File.ReadAllText(log));
    }

    [Fact]
    public void WithoutTheRuntimeShowsWhyAndExitsWithOne()
    {
        var runtime = Path.Combine(Harness.App, "runtime");
        Directory.Move(runtime, runtime + ".away");
        try
        {
            using (var launcher = Process.Start("mono", "\"" + Path.Combine(Harness.App, "ClientLauncher.exe") + "\""))
            {
                // The message box is found by its caption, then answered with Enter.
                string box = "";
                // Polls for up to 30 seconds, matching window names exactly.
                for (int i = 0; i < 300 && box == ""; i++) { Thread.Sleep(100); box = Shell("for w in $(xdotool search --name .); do [ \"$(xdotool getwindowname $w)\" = 拼多多经营客户端 ] && echo $w; done"); }
                Assert.NotEqual("", box);
                Assert.False(launcher.HasExited);
                Shell("xdotool windowfocus " + box.Split('\n')[0] + " key Return");
                Assert.True(launcher.WaitForExit(10000));
                Assert.Equal(1, launcher.ExitCode);
            }
        }
        finally { Directory.Move(runtime + ".away", runtime); }
    }

    /// <summary>
    /// The command is wrapped in single quotes, so it must contain none itself.
    /// </summary>
    static string Shell(string command) => Harness.Output("sh", "-c '" + command + "'");
}
