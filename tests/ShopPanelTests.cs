/*
 * Drives ClientWindow.exe end to end through Host, which starts it for a logged-in profile, finds
 * its X window and reads the browser's DevTools port from the profile folder. Tests poll page
 * titles from the DevTools target list and run JavaScript inside pages over a WebSocket. They
 * click toolbar coordinates with xdotool and finally close the window, requiring exit code 0.
 * Every wait goes through Until, which retries for up to sixty seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

public class ShopPanelTests
{
    const string Site = "https://mms.pinduoduo.com/";

    [Fact]
    public void BadArgumentsExit2()
    {
        Assert.Equal(2, Harness.Run("ShopPanel.exe", "1 2 x").Code);
        // A fresh random Guid is well formed but names no profile, so this checks the
        // missing-profile path separately from the malformed third argument above.
        Assert.Equal(2, Harness.Run("ShopPanel.exe", $"1 0 {Guid.NewGuid():N}").Code);
    }

    [Fact]
    public void PanelOpensHomeAndNewWindowsAsTabsAndEndsWithHost()
    {
        var host = new Host();
        // Until needs a non-null reference to stop, so a boolean check is mapped to a string or
        // null.
        host.Until(() => host.Title(Site) == "商家后台" ? "home" : null);
        host.Eval(Site, "document.querySelector('a[target=_blank]').click()");
        host.Until(() => host.Title(Site + "mms-chat/search"));
        Assert.Equal(0, host.Close());
    }

    [Fact]
    public void ExamPassesAndItsPageClosesItsTab()
    {
        var host = new Host();
        host.Until(() => host.Title(Site));
        host.Click(196, 16);
        Thread.Sleep(1000);
        // Coordinates are relative to the ClientWindow window; the pause gives the first click's
        // effect time to appear before the second click.
        host.Click(228, 47);
        var exam = Site + "chat-merchant/index.html";
        Assert.Equal("客服考试 通过 100分", host.Until(() => host.Title(exam) is string title && title.Contains("分") ? title : null));
        host.Eval(exam, "document.querySelector('.close').click()");
        // Title returns null once no target has this exact URL, so this waits for the tab to
        // disappear.
        host.Until(() => host.Title(exam) == null ? "closed" : null);
        Assert.Equal(0, host.Close());
    }

    [Fact]
    public void ExportWritesTheSearchedMessages()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Existing files are snapshotted so the export is found as the first .xlsx not in this
        // list; a missing Downloads folder counts as empty.
        var before = Directory.Exists(downloads) ? Directory.GetFiles(downloads, "*.xlsx") : new string[0];
        var host = new Host();
        host.Until(() => host.Title(Site));
        host.Click(298, 16);
        var search = Site + "mms-chat/search";
        // While the export button is missing, && yields null and polling continues; once it
        // exists, the comma expression sets the date, clicks search and returns 'ok'.
        host.Until(() => host.Eval(search, "document.querySelector('#chat-export') && (document.querySelector('#date').value = '2026-12-14', document.querySelector('#search').click(), 'ok')"));
        host.Until(() => host.Eval(search, "document.querySelector('#chat-export').textContent.includes('（4）') ? 'ok' : null"));
        host.Eval(search, "document.querySelector('#chat-export').click()");
        var file = host.Until(() => Directory.GetFiles(downloads, "*.xlsx").Except(before).FirstOrDefault());
        var text = Encoding.UTF8.GetString(File.ReadAllBytes(file));
        // Deleted before the assertions, so a failing check does not leave the export behind.
        File.Delete(file);
        Assert.Contains("餐桌什么时候能到？", text);
        Assert.Contains("有的，下单选原木色即可。", text);
        Assert.DoesNotContain("收到了，谢谢", text);
        Assert.Equal(0, host.Close());
    }

    /// <summary>ClientWindow.exe with a logged-in shop; its pages are read and worked through the browser's DevTools port, its toolbar clicked with xdotool.</summary>
    sealed class Host
    {
        /// <summary>
        /// Harness.Run blocks until ClientWindow exits, so it runs on a task and Close collects its
        /// result.
        /// </summary>
        readonly Task<(int Code, string Output)> run;
        readonly string window, port;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public Host()
        {
            var (guid, folder) = Harness.Profile("chenguang", "cg2026");
            run = Task.Run(() => Harness.Run("ClientWindow.exe", guid));
            // --sync blocks until a window with that name exists; only the first matching id is
            // kept.
            window = Xdo("search --sync --name ClientWindow").Split('\n')[0];
            var file = Path.Combine(folder, "DevToolsActivePort");
            port = Until(() => File.Exists(file) ? File.ReadAllLines(file).FirstOrDefault() : null);
        }

        static string Xdo(string arguments) => Harness.Output("xdotool", arguments);

        public void Click(int x, int y) => Xdo($"mousemove --window {window} {x} {y} sleep 0.5 click 1");

        /// <summary>
        /// Calls value every 500 ms and swallows exceptions as not-ready, since early calls can
        /// fail while the browser or page is not up; throws TimeoutException after sixty seconds.
        /// </summary>
        public T Until<T>(Func<T> value) where T : class
        {
            for (var end = DateTime.Now.AddSeconds(60); DateTime.Now < end; Thread.Sleep(500))
                try { if (value() is T found) return found; } catch (Exception) { }
            throw new TimeoutException();
        }

        /// <summary>
        /// Re-reads the target list on every call and matches the URL exactly, returning null when
        /// no tab has it.
        /// </summary>
        Dictionary<string, object> Page(string url) => json.Deserialize<Dictionary<string, object>[]>(new WebClient { Encoding = Encoding.UTF8 }
            .DownloadString($"http://127.0.0.1:{port}/json/list")).FirstOrDefault(t => (string)t["url"] == url);

        public string Title(string url) => (string)Page(url)?["title"];

        public string Eval(string url, string expression)
        {
            using (var socket = new ClientWebSocket())
            {
                socket.ConnectAsync(new Uri((string)Page(url)["webSocketDebuggerUrl"]), CancellationToken.None).Wait();
                // returnByValue makes the result arrive as a plain value, and userGesture lets
                // clicks behave as user-initiated.
                var request = json.Serialize(new { id = 1, method = "Runtime.evaluate", @params = new { expression, returnByValue = true, userGesture = true } });
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(request)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                var reply = new MemoryStream();
                var buffer = new byte[65536];
                WebSocketReceiveResult part;
                // Frames are appended until EndOfMessage, so replies larger than the buffer still
                // arrive whole.
                do reply.Write(buffer, 0, (part = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result).Count);
                while (!part.EndOfMessage);
                var result = (Dictionary<string, object>)((Dictionary<string, object>)json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(reply.ToArray()))["result"])["result"];
                // Only string results come back; numbers, booleans and null give null, so
                // expressions signal success by returning a string.
                return result.TryGetValue("value", out var value) ? value as string : null;
            }
        }

        public int Close()
        {
            Xdo("windowclose " + window);
            // Closing the window must end the process; its exit code is returned for the caller to
            // check.
            return run.Result.Code;
        }
    }
}
