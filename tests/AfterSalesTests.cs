/*
 * Sends ten after-sales queries, one JSON line each, to a single ClientWindow.exe process and
 * checks its one-line JSON answers against the back-office data file. Serve runs once, on the
 * first read of Answers, so every fact shares one array in which each answer sits at the index of
 * its request; reordering or inserting a request shifts what every fact reads. Data unwraps a
 * successful answer, while Stored and Texts turn expected records and returned lists into
 * comparable strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

public class AfterSalesTests
{
    const string Shop = "晨光家居旗舰店", Id = "0123456789abcdef0123456789abcdef";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Indexes 6 to 9 are the error cases: 6 is not JSON, 7 gives cases an order, 8 expects another
    /// shop and 9 leaves expected empty. The last fact checks the answers to all four.
    /// </summary>
    static readonly string[] Requests = {
        Ask("identity", ""), Ask("cases", ""), Ask("order", "260301-508812345670006"), Ask("order", "260301-508812345670005"),
        Ask("open_order", "260301-508812345670006"), Ask("packages", "260301-508812345670007"), "not json",
        Ask("cases", "260301-508812345670006"), Ask("identity", "", "青禾日用专营店"), Ask("identity", "", ""),
    };
    static readonly Lazy<string[]> Answers = new Lazy<string[]>(Serve);

    static string Ask(string action, string order, string expected = Shop) => Json.Serialize(new { id = Id, action, order, expected });

    /// <summary>One panel in the host window for all requests; its process group (with Chromium) is killed after the answers.</summary>
    static string[] Serve()
    {
        var panel = Harness.Start("ClientWindow.exe", Harness.Profile("chenguang", "cg2026").Guid, "setsid");
        try
        {
            // Disposing the writer closes stdin after all lines are written, before any answer is
            // read.
            using (var stdin = new StreamWriter(panel.StandardInput.BaseStream, new UTF8Encoding(false))) stdin.Write(string.Join("\n", Requests) + "\n");
            // Exactly one ReadLine per request, so each line, bad ones included, must get exactly
            // one answer line; otherwise the read blocks until the 300000 ms (five minute) wait
            // gives up.
            var read = Task.Run(() => Requests.Select(_ => panel.StandardOutput.ReadLine()).ToArray());
            return read.Wait(300000) ? read.Result : throw new TimeoutException("ShopPanel");
        }
        finally { Process.Start("kill", $"-9 -- -{panel.Id}").WaitForExit(); }
    }

    static Dictionary<string, object> Data(int request)
    {
        var answer = Json.Deserialize<Dictionary<string, object>>(Answers.Value[request]);
        Assert.True((bool)answer["ok"], Answers.Value[request]);
        return (Dictionary<string, object>)answer["data"];
    }

    static IEnumerable<Dictionary<string, object>> Stored(string key) =>
        ((IEnumerable)Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Harness.Root, "stubs", "backoffice", "data.json")))[key]).Cast<Dictionary<string, object>>();

    /// <summary>
    /// Strings pass through unchanged, and a dictionary becomes its values for keys joined with
    /// "|"; for example, a package with keys carrier and tracking gives "极兔速递|JT0098765432101".
    /// </summary>
    static string[] Texts(object list, params string[] keys) => ((IEnumerable)list).Cast<object>().Select(x => x is string s ? s : string.Join("|", keys.Select(k => ((Dictionary<string, object>)x)[k]))).ToArray();

    [Fact]
    public void IdentityGivesTheShopAndAChinaTime()
    {
        Assert.Equal(Shop, Data(0)["shop"]);
        Assert.Matches(@"\A\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(\.\d+)?\+08:00\z", (string)Data(0)["checked_at"]);
    }

    [Fact]
    public void CasesListEveryOpenRefundAndTicketAcrossPages()
    {
        // Expected order: s1's refunds awaiting the merchant, then its pending tickets, then its
        // tickets in progress, each group newest first by applied.
        var expected = new[] { ("refunds", "售后", "待商家处理"), ("tickets", "工单", "待处理"), ("tickets", "工单", "处理中") }.SelectMany(s =>
            Stored(s.Item1).Where(r => (string)r["shop"] == "s1" && (string)r["status"] == s.Item3).OrderByDescending(r => (string)r["applied"])
                .Select(r => $"{s.Item2}|{s.Item3}|{r["sn"]}|{r["applied"]}|{r["type"]}|{r["status"]}"));
        Assert.Equal(expected, Texts(Data(1)["rows"], "kind", "filter", "order", "applied", "type", "status"));
    }

    [Fact]
    public void OrderGivesNoteTrackingAndProgressOfAShippedOrder()
    {
        var stored = Stored("orders").First(o => (string)o["sn"] == "260301-508812345670006");
        var data = Data(2);
        var progress = (Dictionary<string, object>)data["progress"];
        Assert.Equal((stored["note"], "已发货"), (data["remark"], data["shipping"]));
        Assert.Equal(Texts(stored["packages"], "tracking"), Texts(data["tracking"]));
        Assert.Equal(Texts(stored["logistics"], "time", "text"), Texts(progress["logistics"], "time", "text"));
        Assert.Equal(Texts(stored["aftersale"], "time", "text"), Texts(progress["aftersale"], "time", "text"));
    }

    [Fact]
    public void OrderOfAnUnshippedOrderGivesItsNoteAndNoTracking()
    {
        var data = Data(3);
        Assert.Equal((Stored("orders").First(o => (string)o["sn"] == "260301-508812345670005")["note"], "未发货", "待发货", 0),
            (data["remark"], data["shipping"], data["orderStatus"], Texts(data["tracking"]).Length));
    }

    [Fact]
    public void OpenOrderShowsTheDetailAndPackagesListsTrackingNumbers()
    {
        Assert.Equal(("260301-508812345670006", "浴室置物架|三层|1|CG-RACK-3"), (Data(4)["order"], Texts(Data(4)["goods"], "goods", "spec", "qty", "code").Single()));
        Assert.Equal(new[] { "极兔速递|JT0098765432101", "极兔速递|JT0098765432102" }, Texts(Data(5)["packages"], "carrier", "tracking"));
    }

    [Fact]
    public void BadLinesAndAnotherShopAreAnsweredWithErrorsAndServingGoesOn()
    {
        // A line that is not JSON has no id to echo, so its answer carries an empty one.
        Assert.StartsWith("{\"id\":\"\",\"ok\":false,\"error\":", Answers.Value[6]);
        Assert.Equal($"{{\"id\":\"{Id}\",\"ok\":false,\"error\":\"无效的售后查询。\"}}", Answers.Value[7]);
        Assert.Contains("\"ok\":false,\"error\":\"页面店铺为「晨光家居旗舰店」，不是「青禾日用专营店」\"", Answers.Value[8]);
        Assert.Equal(Shop, Data(9)["shop"]);
    }
}
