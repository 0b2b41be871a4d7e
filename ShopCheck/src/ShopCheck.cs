/*
 * Opens a hidden WinForms window hosting WebView2 on a per-account profile folder, loads the
 * merchant home page and polls a page script until it reports a state. The JSON result, or a
 * fallback or error JSON, is written to standard output, and the process exits with 2 on a bad
 * argument or missing profile, otherwise 0.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class ShopCheck
{
    /// <summary>
    /// Returning null means the page is still undecided, so polling continues; the logged-in state
    /// needs a visible user name containing no '*'.
    /// </summary>
    private const string Inspect = @"(() => {
        if(location.origin !== 'https://mms.pinduoduo.com') return null;
        const text=document.body ? document.body.innerText : '';
        if(/请向右滑动|请完成安全验证|Token不合法/i.test(text)) return {state:'待验证'};
        if(/扫码登录|密码登录|账号登录/.test(text) && /login/i.test(location.pathname))
            return {state:'需登录'};
        if(!/login/i.test(location.pathname) && text.includes('实时数据') && text.includes('成交订单数')){
            const n = [...document.querySelectorAll('.user-name-name .user-name-text')]
                .filter(e=>e.getClientRects().length).map(e=>e.innerText.trim())
                .find(n=>n && !n.includes('*'));
            if(n) return {state:'已登录',name:n};
        }
        return null;
    })()";

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static int Main(string[] args)
    {
        Guid account;
        // The single argument must be a 32-hex-digit GUID without hyphens ("N" format).
        if (args.Length != 1 || !Guid.TryParseExact(args[0], "N", out account)) return 2;
        // The profile folder sits in webview-profiles under the parent of the executable's
        // directory.
        string path = Path.Combine(Path.GetDirectoryName(Application.StartupPath), "webview-profiles", account.ToString("N"));
        if (!Directory.Exists(path)) return 2;
        // Kept if all 32 polls return null, about 16 seconds.
        string result = "{\"state\":\"未能确认\",\"reason\":\"首页未显示可核实的店名或经营数据\"}";
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        using (Form form = new Form()) {
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            // Off-screen and out of the taskbar, yet full-sized so the page lays out normally.
            form.Location = new System.Drawing.Point(-30000, -30000);
            form.ClientSize = new System.Drawing.Size(1160, 800);
            using (WebView2 view = new WebView2()) {
                view.Dock = DockStyle.Fill;
                form.Controls.Add(view);
                // Shown fires once Application.Run is pumping messages, which the awaited WebView2
                // calls need.
                form.Shown += async (_, __) => {
                try {
                    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, path, null);
                    await view.EnsureCoreWebView2Async(environment);
                    view.Source = new Uri("https://mms.pinduoduo.com/");
                    for (int i = 0; i < 32; i++) {
                        await Task.Delay(500);
                        string value = await view.ExecuteScriptAsync(Inspect);
                        // ExecuteScriptAsync returns JSON text, so a null script result arrives as
                        // the string "null".
                        if (!string.IsNullOrEmpty(value) && value != "null") {
                            result = value;
                            break;
                        }
                    }
                } catch (Exception exception) {
                    // HResult as eight hex digits, e.g. 0x80070005 gives "80070005".
                    result = "{\"state\":\"未能确认\",\"reason\":\"浏览器检查异常 " + exception.HResult.ToString("X8") + "\"}";
                } finally {
                    // Closing in every path ends Application.Run, so output is always written.
                    form.Close();
                }
                };
                Application.Run(form);
            }
        }
        using (StreamWriter writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))) writer.WriteLine(result);
        return 0;
    }
}
