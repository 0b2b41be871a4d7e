/*
 * Drives a logged-in merchant backend page inside a WebView2 control to answer after-sales, order
 * and package queries, and serves them as line-delimited JSON over standard input and output. Each
 * query object runs one JavaScript entry point against the page, polling by name until the script
 * returns a non-null result. The view can change under a running query, so every script call
 * checks the caller's isCurrent callback before and after it awaits. Run and OpenDetail pick a
 * flow by action: navigate, wait for readiness, read, then cross-check counts or repeated reads
 * before returning an anonymous result object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;

internal sealed class AfterSalesQuery {
    /// <summary>
    /// The length limit is raised because serialized page rows can exceed the serializer's default
    /// limit.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8000000 };
    private const string Origin = "https://mms.pinduoduo.com";
    private const string RefundList = "/aftersales/aftersale_list";
    private const string TicketList = "/aftersales/work_order/list";
    private const string OrderList = "/orders/list";
    private const string OrderDetail = "/orders/detail";
    private readonly string pageScript;
    private readonly WebView2 view;
    private readonly Func<bool> isCurrent;
    private readonly string shop;
    private readonly string order;

    /// <summary>
    /// A script file beside the executable takes precedence over the embedded resource of the same
    /// name.
    /// </summary>
    private static string LoadPage() {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AfterSalesPage.js");
        if (File.Exists(path)) return File.ReadAllText(path, Encoding.UTF8);
        using (Stream s = typeof(AfterSalesQuery).Assembly.GetManifestResourceStream("AfterSalesPage.js"))
        using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
    }
    private AfterSalesQuery(WebView2 view, Func<bool> isCurrent, string shop, string order) {
        this.view = view;
        this.isCurrent = isCurrent;
        this.shop = shop;
        this.order = order;
        pageScript = LoadPage();
    }
    private void CheckView() { if (!isCurrent()) throw new InvalidOperationException("已切换店铺或离开查询标签，当前查询已停止。"); }
    private async Task<Dictionary<string, object>> Read(string name, object args) {
        CheckView();
        // The script text is treated as a function expression and invoked with the JSON-encoded
        // step name and arguments, so the page sees them as ordinary JavaScript values.
        string expression = "(" + pageScript + ")(" + Json.Serialize(name) + "," + Json.Serialize(args) + ")";
        string raw = await view.CoreWebView2.ExecuteScriptAsync(expression);
        // Checked again after the await because the shop or tab may have switched while the script
        // ran, which would make its result belong to another page.
        CheckView();
        // A null script result means the page is not ready yet; Wait treats this as "retry", not
        // as a failure.
        if (string.IsNullOrEmpty(raw) || raw == "null") return null;
        Dictionary<string, object> values = Json.Deserialize<Dictionary<string, object>>(raw);
        if (values.ContainsKey("error")) throw new InvalidOperationException(Convert.ToString(values["error"]));
        return values;
    }
    /// <summary>
    /// With the default of 70 attempts and 220 ms between them, a step waits about 15.4 s of delay,
    /// plus script time, before timing out.
    /// </summary>
    private async Task<Dictionary<string, object>> Wait(string name, object args, string failure, int attempts = 70) {
        for (int i = 0; i < attempts; i++) {
            Dictionary<string, object> v = await Read(name, args);
            if (v != null) return v;
            await Task.Delay(220);
        }
        // For list steps, a final listStatus snapshot is appended to the timeout message so the
        // error shows what the page reported when polling gave up.
        if (name == "page" || name == "filter") {
            Dictionary<string, object> live = await Read("listStatus", args);
            if (live != null) failure += " " + Json.Serialize(live);
        }
        throw new TimeoutException(failure);
    }
    private void Go(string path) {
        CheckView();
        view.CoreWebView2.Navigate(Origin + path);
    }
    private static string At() {
        // Timestamps use a fixed +08:00 offset rather than the machine's local zone.
        return DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-ddTHH:mm:sszzz");
    }
    public static async Task<string> Identity(WebView2 original, Func<bool> isCurrent, string expected) {
        // No order number is involved in a shop-name check, so an empty one is passed.
        AfterSalesQuery query = new AfterSalesQuery(original, isCurrent, expected, "");
        Dictionary<string, object> values = await query.Wait("identity", new { shop = expected }, "无法从当前商家页核实店名，请在该店打开商家后台首页。", 75);
        return (string)values["shop"];
    }
    public static bool IsValid(string action, string order) {
        // && binds tighter than ||, so "cases" and "identity" must come with an empty order, and
        // the order actions need six digits, a hyphen and fifteen digits, for example
        // 123456-123456789012345.
        return (action == "cases" || action == "identity") && string.IsNullOrEmpty(order)
            || (action == "order" || action == "open_order" || action == "packages") && order != null && Regex.IsMatch(order, "\\A[0-9]{6}-[0-9]{15}\\z");
    }
    public static Uri DetailUrl(string order) {
        return new Uri("https://mms.pinduoduo.com/orders/detail?type=4399&sn=" + Uri.EscapeDataString(order));
    }
    public static async Task<object> OpenDetail(WebView2 child, Func<bool> isCurrent, string shop, string order) {
        AfterSalesQuery query = new AfterSalesQuery(child, isCurrent, shop, order);
        Uri target = DetailUrl(order);
        // The source is only reassigned when it differs, so an already open detail page is not
        // reloaded.
        if (child.Source != target) child.Source = target;
        return await query.Wait("openDetail", new { shop = shop, order = order, path = OrderDetail },
            "未能核实订单详情，请检查该店登录状态和订单号。", 70);
    }
    public static async Task<object> Run(WebView2 child, Func<bool> isCurrent, string shop, string action, string order) {
        if (!IsValid(action, order)) throw new ArgumentException("无效的售后查询。");
        AfterSalesQuery query = new AfterSalesQuery(child, isCurrent, shop, order);
        if (action == "order") return await query.Order();
        if (action == "packages") {
            query.Go(DetailUrl(order).PathAndQuery + "&isLogistics=true");
            var request = new { shop = shop, order = order, path = OrderDetail };
            // The first packages result only proves the detail page is ready; after a short pause
            // the second read is the one returned, so data still loading is not reported.
            await query.Wait("packages", request, "订单详情尚未提供完整包裹信息，请稍后再查。", 70);
            await Task.Delay(500);
            return await query.Wait("packages", request, "包裹信息正在更新，请稍后再查。", 70);
        }
        var rows = new List<Dictionary<string, object>>();
        // Sections run in this order on purpose: the "处理中" section skips navigation and reuses the
        // ticket list page that the "待处理" section opened.
        await query.Section("售后", "待商家处理", RefundList, rows);
        await query.Section("工单", "待处理", TicketList, rows);
        await query.Section("工单", "处理中", TicketList, rows);
        return new { shop = shop, checked_at = At(), rows = rows };
    }
    private async Task Section(string kind, string filter, string path, List<Dictionary<string, object>> rows) {
        if (filter != "处理中") Go(path);
        Dictionary<string, object> first = await Wait("filter", new { shop = shop, kind = kind, filter = filter, path = path }, kind + "筛选未就绪。", 70);
        int total = Convert.ToInt32(first["total"]);
        await Task.Delay(650);
        var seen = new HashSet<string>();
        // Pages are read until the script reports no next page; more than 150 pages is an error
        // rather than a silent truncation.
        for (int page = 1; page <= 150; page++) {
            var request = new { shop = shop, kind = kind, filter = filter, path = path, page = page, total = total };
            Dictionary<string, object> values = await Wait("page", request, kind + "第 " + page + " 页未能核实。", 70);
            int pageTotal = Convert.ToInt32(values["total"]);
            // A negative total from the filter step means the count was unknown; the first page's
            // total is adopted and later pages must match it.
            if (total < 0) total = pageTotal;
            if (pageTotal != total) throw new InvalidOperationException(kind + "筛选数量在查询中变化，请刷新本店。");
            Dictionary<string, object>[] pageRows = Json.Deserialize<Dictionary<string, object>[]>(Json.Serialize(values["rows"]));
            foreach (Dictionary<string, object> row in pageRows) {
                // A row is identified by order, applied time and type; a repeat means paging
                // overlapped, so the whole section fails rather than double-counting.
                string key = row["order"] + "|" + row["applied"] + "|" + row["type"];
                if (!seen.Add(key)) throw new InvalidOperationException(kind + "有重复行，请刷新本店。");
                row["kind"] = kind;
                row["filter"] = filter;
                row["seen"] = values["seen"];
                rows.Add(row);
            }
            if (!Convert.ToBoolean(values["next"])) {
                // Completeness check: the number of distinct rows must equal the filter total, for
                // example 23 rows for a total of 23.
                if (seen.Count != total) throw new InvalidOperationException(kind + "明细与总数不符。");
                return;
            }
            // The "next" step gets only 8 attempts, roughly 1.8 s of polling.
            await Wait("next", request, kind + "翻页失败。", 8);
            await Task.Delay(400);
        }
        throw new InvalidOperationException("分页超出可核对范围。");
    }
    private async Task<object> Order() {
        string note = null, shipping = null;
        object tracking = null;
        object progress = null;
        object orderStatus = null;
        var reads = new List<string>();
        // Only timeouts are caught here, so a missing remark becomes an issue entry while other
        // errors still abort the query.
        try {
            Go("/orders/list?tab=0");
            var request = new { shop = shop, order = order, path = OrderList };
            await Wait("fill", request, "订单查询未就绪。", 70);
            await Task.Delay(180);
            await Wait("search", request, "未能提交订单查询。", 10);
            Dictionary<string, object> open = await Wait("openNote", request, "未核实唯一匹配的订单。", 70);
            open.TryGetValue("orderStatus", out orderStatus);
            bool unshipped = Convert.ToBoolean(open["unshipped"]);
            if (unshipped) shipping = "未发货";
            await Task.Delay(1100);
            var read = new { shop = shop, order = order, path = OrderList, preview = open["preview"], flag = open["flag"], tag = open["tag"] };
            Dictionary<string, object> first = await Wait("readNote", read, "未核实备注原文。", 25);
            await Task.Delay(300);
            Dictionary<string, object> second = await Wait("readNote", read, "备注栏正在更新，请重查。", 15);
            // The remark is read twice 300 ms apart; differing values mean the note was still
            // updating, which is reported as a timeout issue.
            if (!Equals(first["remark"], second["remark"])) throw new TimeoutException("备注在读取中发生变化。");
            note = (string)second["remark"];
        } catch (TimeoutException e) {
            reads.Add(e.Message);
        }
        Go("/orders/detail?type=4399&sn=" + Uri.EscapeDataString(order) + "&isLogistics=true");
        try {
            Dictionary<string, object> freight = await Wait("freight", new { shop = shop, order = order, path = OrderDetail }, "未从该订单的快递信息栏核实发货运单。", 70);
            tracking = freight["tracking"];
            shipping = (string)freight["shipping"];
            try {
                progress = await Wait("followUp", new { shop = shop, order = order, path = OrderDetail }, "物流或售后进度未加载。", 90);
            } catch (TimeoutException e) {
                reads.Add(e.Message);
            }
        } catch (TimeoutException e) {
            // When the list already showed the order as unshipped, a missing waybill is expected:
            // tracking becomes an empty array so the result still counts as read.
            if (shipping == "未发货") {
                tracking = new string[0];
                reads.Add("订单列表显示待发货，订单详情未列出可核实的发货运单。");
            } else reads.Add(e.Message);
        }
        // The query fails only when neither the remark nor tracking could be read; otherwise
        // partial results return with the collected issue messages.
        if (note == null && tracking == null) throw new InvalidOperationException(string.Join(" ", reads.ToArray()));
        return new { shop = shop, order = order, checked_at = At(), remark = note, tracking = tracking, shipping = shipping, orderStatus = orderStatus, progress = progress, issues = reads };
    }
    public static async Task Serve(Func<string, string, string, Task<object>> run) {
        string input;
        using (StreamReader reader = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8))
        using (StreamWriter writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))) {
            writer.AutoFlush = true;
            // ReadLine runs on a worker task so the caller is not blocked; requests are handled
            // one at a time in arrival order, one JSON object per line.
            while ((input = await Task.Run(() => reader.ReadLine())) != null) {
                string id = "";
                object response;
                try {
                    if (input.Length > 2048) throw new ArgumentException("查询参数过长。");
                    Dictionary<string, string> request = Json.Deserialize<Dictionary<string, string>>(input);
                    // Until the id is parsed, an error response carries an empty id; a missing key
                    // throws and is reported the same way as other errors.
                    id = request["id"];
                    string action = request["action"], order = request["order"], expected = request["expected"];
                    // The id must be exactly 32 lowercase hex characters, so responses can be
                    // matched back to requests.
                    if (!Regex.IsMatch(id, "\\A[a-f0-9]{32}\\z") || !IsValid(action, order) || expected.Length > 100)
                        throw new ArgumentException("无效的售后查询。");
                    object data = await run(action, order, expected);
                    response = new { id = id, ok = true, data = data };
                } catch (Exception e) {
                    response = new { id = id, ok = false, error = e.Message };
                }
                // AutoFlush makes each response line reach the reader as soon as it is written.
                writer.WriteLine(Json.Serialize(response));
            }
        }
    }
}
