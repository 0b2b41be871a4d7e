/*
 * Opens an aftersales page in a hidden WebView2 using the profile folder from the first argument.
 * It then injects ManualCount.js with the day and refund flag filled in, and polls until
 * window.manualCount is set, printing it to standard output. Any exception prints its HResult, and
 * closing the form in finally ends the message loop.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

class ManualCount {
	[DllImport("user32.dll")]
	static extern bool SetProcessDPIAware();

	[STAThread]
	static void Main(string[] args) {
		SetProcessDPIAware();
		Console.OutputEncoding = new UTF8Encoding(false);
		Application.EnableVisualStyles();
		// Placing the form far off-screen and out of the taskbar keeps the browser unseen while it
		// still has a window.
		var form = new Form { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new Point(-24000, 0) };
		var webView = new WebView2 { Dock = DockStyle.Fill };
		form.Controls.Add(webView);
		form.Shown += async delegate {
			try {
				var environment = await CoreWebView2Environment.CreateAsync(null, args[0], null);
				await webView.EnsureCoreWebView2Async(environment);
				var nav = new TaskCompletionSource<bool>();
				webView.NavigationCompleted += delegate (object s, CoreWebView2NavigationCompletedEventArgs e) { nav.TrySetResult(e.IsSuccess); };
				webView.Source = new Uri("https://mms.pinduoduo.com/aftersales/" + args[2]);
				// Navigation failure is not checked; the result is ignored.
				await nav.Task;
				await Task.Delay(1200);
				await webView.ExecuteScriptAsync(
					File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ManualCount.js"))
						.Replace("REPORT_DAY", args[1])
						.Replace("IS_REFUND", args[2] == "aftersale_list" ? "true" : "false")
				);
				// Polls every 500 ms for 2400 tries, about 20 minutes.
				for (var i = 0; i < 2400; i++) {
					await Task.Delay(500);
					// The result comes back as JSON, so an unset value is the text null.
					var r = await webView.ExecuteScriptAsync("window.manualCount ?? null");
					if (r != "null") {
						Console.WriteLine(r);
						break;
					}
					if (i == 2399)
						Console.WriteLine("timeout");
				}
			} catch (Exception ex) {
				Console.WriteLine("WebView " + ex.HResult.ToString("X8"));
			} finally {
				form.Close();
			}
		};
		Application.Run(form);
	}
}
