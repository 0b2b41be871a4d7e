using Microsoft.Web.WebView2.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class OrderSku
{
	static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16000000 };
	static readonly string Page = "https://mms.pinduoduo.com/orders/list?tab=0";
	static Microsoft.Web.WebView2.WinForms.WebView2 view;
	static string query, script;
	static TaskCompletionSource<Dictionary<string, object>> pending;

	[DllImport("user32.dll")]
	static extern bool SetProcessDPIAware();

	static bool HasFilter(object value)
	{
		var values = value as Dictionary<string, object>;
		if (values != null) return values.Values.Any(HasFilter);
		var list = value as IList;
		if (list != null) return list.Cast<object>().Any(HasFilter);
		return string.Equals(value as string, query, StringComparison.OrdinalIgnoreCase);
	}

	static async void Observe(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
	{
		// Snapshot the source, because Lookup swaps in a new one for each page; a late response
		// can only complete the source it was read against, and a finished one is ignored.
		var done = pending;
		if (done == null || done.Task.IsCompleted) return;
		var url = new Uri(e.Request.Uri);
		if (url.Host != "mms.pinduoduo.com" || url.AbsolutePath != "/mangkhut/mms/recentOrderList") return;
		try
		{
			var content = e.Request.Content;
			if (content == null) return;
			var body = new StreamReader(content, Encoding.UTF8).ReadToEnd();
			// Only list requests whose body contains the current query as some string value
			// (case-insensitive) count, so unrelated list refreshes are skipped.
			if (!HasFilter(Json.DeserializeObject(body))) return;
			if (e.Response.StatusCode != 200) throw new IOException();
			using (var stream = await e.Response.GetContentAsync())
			using (var reader = new StreamReader(stream, Encoding.UTF8))
			{
				var response = Json.Deserialize<Dictionary<string, object>>(await reader.ReadToEndAsync());
				var result = response["result"] as Dictionary<string, object>;
				if (result == null || !result.ContainsKey("pageItems")) throw new IOException();
				done.TrySetResult(result);
			}
		}
		catch (Exception)
		{
			done.TrySetException(new IOException("订单列表没有返回完整数据，请重试"));
		}
	}

	static async Task<Dictionary<string, object>> PageAction(string action, string[] ids)
	{
		var expression = "(" + script + ")(" + Json.Serialize(action) + "," + Json.Serialize(query) + "," + Json.Serialize(ids) + ")";
		// A "null" result means the page is not ready; 75 tries at 180 ms give about 13.5 s.
		for (var attempt = 0; attempt < 75; attempt++)
		{
			await Task.Delay(180);
			if (view.Source != null && view.Source.AbsolutePath.Contains("/login")) throw new IOException("请先在店铺后台登录该店");
			var raw = await view.ExecuteScriptAsync(expression);
			if (raw != null && raw != "null")
			{
				var result = Json.Deserialize<Dictionary<string, object>>(raw);
				if (result.ContainsKey("error")) throw new IOException((string)result["error"]);
				return result;
			}
		}
		throw new IOException("未能核对订单查询页面，请检查店铺登录状态后重试");
	}

	static async Task<object> Lookup(string profile, bool ordersOnly)
	{
		// The browser is created once and reused for later queries, with Observe attached only
		// then.
		if (view.CoreWebView2 == null)
		{
			var environment = await CoreWebView2Environment.CreateAsync(null, profile, null);
			await view.EnsureCoreWebView2Async(environment);
			view.CoreWebView2.WebResourceResponseReceived += Observe;
			view.CoreWebView2.Navigate(Page);
		}
		string shop = (string)(await PageAction("fill", null))["shop"];
		var rows = new List<Dictionary<string, object>>();
		var seen = new HashSet<string>();
		int total = -1;
		for (var pageNo = 1; ; pageNo++)
		{
			// Created before the action runs, so a fast response is not missed.
			pending = new TaskCompletionSource<Dictionary<string, object>>();
			await PageAction(pageNo == 1 ? "search" : "next", null);
			if (await Task.WhenAny(pending.Task, Task.Delay(15000)) != pending.Task) throw new IOException("平台未返回该单号的查询结果，请稍后重试");
			var page = await pending.Task;
			var items = Json.ConvertToType<Dictionary<string, object>[]>(page["pageItems"]);
			string[] orders = items.Select(item => Convert.ToString(item["order_sn"])).ToArray();
			int reported = Convert.ToInt32(page["totalItemNum"]);
			if (pageNo == 1) total = reported;
			// The total is fixed by page 1. A changed total, an empty page while results remain,
			// an order number seen twice, or more numbers than the total all mean the list shifted
			// while paging.
			if (reported != total || (orders.Length == 0 && total != 0) || orders.Any(id => !seen.Add(id)) || seen.Count > total)
				throw new IOException("订单查询结果在读取中发生变化，请重查");
			// When the query is itself an order number, every returned row must be that order.
			if (orders.Any(id => !Regex.IsMatch(id, @"\A[0-9]{6}-[0-9]{15}\z") || (Regex.IsMatch(query, @"^\d{6}-\d{15}$") && id != query)))
				throw new IOException("返回的订单与查询条件不符，请重查");
			if (ordersOnly)
			{
				var identity = await PageAction("identity", null);
				if (!Equals(identity["shop"], shop)) throw new IOException("店铺已切换，请重查");
				foreach (var id in orders) rows.Add(new Dictionary<string, object> { { "order", id } });
			}
			else if (total > 0)
			{
				var detail = await PageAction("read", orders);
				if (shop != (string)detail["shop"]) throw new IOException("店铺已切换，请重查");
				var values = Json.ConvertToType<Dictionary<string, object>[]>(detail["rows"]);
				foreach (var item in items)
				{
					var matched = values.Where(r => Equals(r["order"], item["order_sn"])).ToArray();
					// An order-number query takes tracking from the row's tracking_number;
					// otherwise the query is the tracking number.
					object raw; string tracking = Regex.IsMatch(query, @"^\d{6}-\d{15}$") ? item.TryGetValue("tracking_number", out raw) ? Convert.ToString(raw).Trim() : "" : query;
					// Tracking must be 8 to 40 letters, digits or inner hyphens, else it is
					// blanked.
					foreach (var record in matched) record["tracking"] = Regex.IsMatch(tracking, @"^[A-Za-z0-9][A-Za-z0-9-]{6,38}[A-Za-z0-9]$") ? tracking : "";
					if (matched.Length == 0) throw new IOException("对应订单的商品明细未载入");
					// out_sku_sn fills a blank code only when the order has exactly one detail
					// row.
					if (matched.Length == 1 && string.IsNullOrWhiteSpace(Convert.ToString(matched[0]["code"])) && item.ContainsKey("out_sku_sn")) matched[0]["code"] = Convert.ToString(item["out_sku_sn"]);
				}
				rows.AddRange(values);
			}
			// Stops once distinct numbers reach the total; with a total of 0 this happens after
			// page 1.
			if (seen.Count == total) break;
		}
		return new { shop, rows, query };
	}

	[STAThread]
	static int Main(string[] args)
	{
		if (args.Length != 2 || !Directory.Exists(args[0])) return 2;
		var ordersOnly = args[1] == "--orders";
		var queries = ordersOnly || args[1] == "--batch" ? Json.Deserialize<string[]>(Console.ReadLine()) : new[] { args[1] };
		if (queries == null || queries.Any(n => n == null || !Regex.IsMatch(n, @"\A[A-Za-z0-9-]{8,40}\z"))) return 2;
		script = File.ReadAllText(Path.Combine(Application.StartupPath, "OrderSku.js"), Encoding.UTF8);
		Console.OutputEncoding = new UTF8Encoding(false);
		SetProcessDPIAware();
		Application.EnableVisualStyles();
		var form = new Form { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new Point(-24000, 0), ClientSize = new Size(1440, 850) };
		try
		{
			using (view = new Microsoft.Web.WebView2.WinForms.WebView2()) { view.Dock = DockStyle.Fill; form.Controls.Add(view);
			form.Shown += async delegate {
				// Each query writes one line; only IOException messages are passed through.
				foreach (var n in queries) { query = n; pending = null; try { Console.WriteLine(Json.Serialize(await Lookup(args[0], ordersOnly))); } catch (Exception e) { Console.WriteLine(Json.Serialize(new { query, error = e is IOException ? e.Message : "未能读取订单商品明细，请重试" })); } Console.Out.Flush(); }
				form.Close();
			};
			Application.Run(form); }
		}
		finally { if (form != null) form.Dispose(); }
		return 0;
	}
}
