/*
 * Runs ResendOrder.exe as a child process against browser profiles, hands it a JSON request, and
 * asserts on the single JSON object it prints. Most tests share one profile folder, so state
 * written by one run is visible to the next. The create test, for example, relies on its second
 * run seeing the order its first run made. The throttle test floods the same order lookup from a
 * background loop while the tool runs. The viewer tests start long-lived processes on fresh
 * profiles and kill them and their children once the first output line appears.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

public class ResendOrderTests
{
    const string Matching = "261201-508812345679001", WithManual = "261201-508812345679002";
    /// <summary>
    /// Computed once for the class and shared by the tests that use it, so manual orders created in
    /// one test remain in this profile for the others.
    /// </summary>
    static readonly string Shop1 = Harness.Profile("chenguang", "cg2026").Folder;

    static Dictionary<string, object> Resend(string profile, string request, string mode = "")
    {
        // Any non-zero exit fails the test before parsing, so review outcomes and access problems
        // must all arrive as JSON with exit code 0; an empty mode only leaves a trailing space in
        // the arguments.
        var (code, output) = Harness.Run("ResendOrder.exe", $"\"{profile}\" {mode}", request);
        Assert.Equal(0, code);
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output);
    }

    /// <summary>
    /// A missing key yields null, which string.Join renders as empty, and a bool renders as "True":
    /// {state:"review",reason:"spec"} gives "review/spec", while
    /// {access:"shop_login",beforeSubmit:true} gives "shop_login/True".
    /// </summary>
    static string Of(Dictionary<string, object> result, params string[] keys) => string.Join("/", keys.Select(k => result.TryGetValue(k, out var v) ? v : null));

    /// <summary>
    /// The JSON is built by interpolation without escaping, so order and spec must contain no
    /// quotes or backslashes; create becomes a bare JSON true or false.
    /// </summary>
    static string Request(string order, string spec, bool create = true) =>
        $"{{\"order\":\"{order}\",\"registeredSpec\":\"{spec}\",\"manualField\":\"备注\",\"create\":{(create ? "true" : "false")}}}";

    [Fact]
    public void CreatesAManualOrderForAMatchingSpecAndThenSeesIt()
    {
        var created = Resend(Shop1, Request(Matching, "米白/45x45cm"));
        Assert.Equal("created", created["state"]);
        Assert.Equal(true, created["listed"]);
        var again = Resend(Shop1, Request(Matching, "米白/45x45cm"));
        Assert.Equal("review/manual", Of(again, "state", "reason"));
        // JavaScriptSerializer turns JSON arrays into ArrayList, so the created order id is looked
        // up among the elements of the manualOrders list.
        Assert.Contains(created["manualOrder"], ((ArrayList)again["manualOrders"]).ToArray());
    }

    [Theory]
    [InlineData(Matching, "米白/50x50cm", "spec")]
    [InlineData(WithManual, "灰色/180x200cm", "manual")]
    public void SendsMismatchesAndExistingManualOrdersToReview(string order, string spec, string reason)
    {
        var result = Resend(Shop1, Request(order, spec));
        Assert.Equal("review/" + reason, Of(result, "state", "reason"));
    }

    [Theory]
    [InlineData("qinghe", "qh2026", "shop_permission")]
    [InlineData(null, null, "shop_login")]
    public void ReportsAccessProblemsBeforeSubmitting(string account, string password, string access)
    {
        // Null account and password give a profile that is not logged in, hence shop_login; the
        // test also requires beforeSubmit to be true.
        var result = Resend(Harness.Profile(account, password).Folder, Request(WithManual, "灰色/180x200cm"));
        Assert.Equal(access + "/True", Of(result, "access", "beforeSubmit"));
    }

    [Fact]
    public void RetriesAThrottledLinkAndThenGivesUp()
    {
        // Process-wide and never reset: every later WebClient or HttpWebRequest in this test
        // process accepts any server certificate.
        ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
        // Takes the digits between the first ':' and a following space in the browser arguments,
        // e.g. "--x=host:8443 --y" gives port 8443.
        var url = "https://127.0.0.1:" + Regex.Match(Harness.BrowserArguments, @":(\d+) ").Groups[1].Value + "/honolulu/order/ordersn";
        var stop = new CancellationTokenSource();
        var others = Task.Run(async () =>
        {
            // Posts the lookup for the same order once a second with the session cookie until
            // cancelled; a failed Contains here faults the task and resurfaces through Wait.
            for (; !stop.IsCancellationRequested; await Task.Delay(1000))
                using (var web = new WebClient { Encoding = Encoding.UTF8 })
                {
                    web.Headers["Cookie"] = "session=s1"; web.Headers["Content-Type"] = "application/json";
                    Assert.Contains("success", web.UploadString(url, "{\"orderSn\":\"" + Matching + "\"}"));
                }
        });
        var result = Resend(Shop1, Request(Matching, "米白/45x45cm", false));
        // Cancel only after the tool has exited, so the flood covers its whole run; Wait rethrows
        // any assertion failure from the loop.
        stop.Cancel(); others.Wait();
        Assert.Equal("review/throttled", Of(result, "state", "reason"));
    }

    [Theory]
    [InlineData("260301-508812345670007", true, "JT0098765432101,JT0098765432102")]
    [InlineData("260301-508812345670006", false, "SF1400012345678")]
    public void ListsThePackagesOfAShippedOrder(string order, bool multi, string tracking)
    {
        var result = Resend(Shop1, $"{{\"order\":\"{order}\"}}", "--delivered");
        Assert.Equal(order + "/" + multi, Of(result, "order", "multi"));
        // Packages keep their output order, so the tracking numbers must appear in exactly the
        // listed sequence.
        Assert.Equal(tracking, string.Join(",", ((ArrayList)result["packages"]).Cast<Dictionary<string, object>>().Select(p => p["tracking"])));
    }

    [Theory]
    [InlineData("--view-issue", "{\"order\":\"" + Matching + "\",\"viewIssue\":\"spec\",\"registeredSpec\":\"米白/50x50cm\",\"masterName\":\"晨光家居旗舰店\",\"manualField\":\"备注\"}", "{\"order\":\"" + Matching + "\",\"spec\":\"米白/45x45cm\"}")]
    [InlineData("--view-issue", "{\"order\":\"" + WithManual + "\",\"viewIssue\":\"manual\",\"registeredSpec\":\"\",\"masterName\":\"晨光家居旗舰店\",\"manualField\":\"备注\"}", "{\"order\":\"" + WithManual + "\",\"count\":1}")]
    [InlineData("--view-packages", "{\"order\":\"260301-508812345670007\"}", "\"multi\":true")]
    public void ViewersShowTheResultAndStayOpen(string mode, string request, string expected)
    {
        // A profile of its own: the Chromium of the viewer killed before may still hold the last one.
        var profile = Harness.Profile("chenguang", "cg2026").Folder;
        // Started rather than run, because a viewer does not exit by itself after printing.
        using (var viewer = Harness.Start("ResendOrder.exe", $"\"{profile}\" {mode} 123"))
        {
            // Disposing the writer closes stdin, which ends the request; UTF-8 without a BOM keeps
            // the JSON's first byte a brace.
            using (var stdin = new StreamWriter(viewer.StandardInput.BaseStream, new UTF8Encoding(false))) stdin.Write(request);
            var line = viewer.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(60000));
            Thread.Sleep(500);
            // The viewer must still be alive half a second after its first line; the line itself
            // serves as the failure message.
            Assert.False(viewer.HasExited, line.Result);
            // Children such as the browser are killed first, then the viewer, so the assertion
            // below runs only after no process is left holding the profile.
            Process.Start("pkill", "-P " + viewer.Id).WaitForExit();
            viewer.Kill();
            Assert.Contains(expected, line.Result);
        }
    }
}
