/*
 * Opens a pinduoduo merchant print page in a WebView2 control, injects a local JavaScript file
 * with a JSON request read from standard input, and polls the page until it sets
 * window.resendResult, which is then written to standard output. args[0] is the WebView2 user data
 * folder and args[1] picks delivered-order mode, the package viewer or the issue viewer; in viewer
 * modes args[2] is an owner window handle used to center a visible window. Otherwise the window
 * stays hidden off screen and closes when done. Response observers classify login, permission and
 * network failures from HTTP status codes, and two static handlers copy rate-limit and creation
 * replies into page globals. Failures are written as JSON carrying access, state or message
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

class ResendOrder
{
    /// <summary>
    /// Used only outside viewer modes. Main places it at x = -24000 and hides it from the taskbar,
    /// so the browser can run without being seen.
    /// </summary>
    sealed class BackgroundForm : Form
    {
        // 后台窗口显示时不激活，绝不能把这个隐藏窗口拖到用户面前。
        protected override bool ShowWithoutActivation { get { return true; } }
    }

    /// <summary>
    /// Sequential layout keeps the four ints in Win32 RECT order, so GetWindowRect can fill the
    /// struct directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WindowRect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out WindowRect rect);

    // 查看窗口按所属窗口居中，并限制在所属屏幕的工作区内。
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    /// <summary>
    /// Example: work area 0,0,1920,1040 and owner rect 100,100,900,700 give a 1320x860 window.
    /// Centered x is 100 + (800 - 1320) / 2 = -160, clamped to 0. Centered y is 100 + (600 - 860) /
    /// 2 = -30, also clamped to 0.
    /// </summary>
    static Form CenteredWindow(string owner, string title)
    {
        // If owner is not a decimal number, TryParse leaves handle at 0.
        long handle; long.TryParse(owner, out handle);
        var ownerHandle = new IntPtr(handle);
        var screen = Screen.FromHandle(ownerHandle).WorkingArea;
        // If GetWindowRect fails, the window centers on the work area instead of the owner.
        var has = GetWindowRect(ownerHandle, out var rect);
        var bounds = has ? Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom) : screen;
        // The size is capped by the work area, so the clamped Location always keeps the whole
        // window on that screen.
        var width = Math.Min(1320, screen.Width);
        var height = Math.Min(860, screen.Height);
        return new Form { Text = title, StartPosition = FormStartPosition.Manual, Size = new Size(width, height),
            Location = new Point(Math.Max(screen.Left, Math.Min(screen.Right - width, bounds.Left + (bounds.Width - width) / 2)),
                Math.Max(screen.Top, Math.Min(screen.Bottom - height, bounds.Top + (bounds.Height - height) / 2))) };
    }

    // 只旁听原单关联物流接口的响应：429 或「查询过于频繁」视为限流，并通知页面脚本。
    static async void ObserveAssociationLimit(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        Uri uri;
        // Exact scheme, host and path match. Every other response returns before its body is read.
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
            uri.Host != "mms.pinduoduo.com" || uri.AbsolutePath != "/honolulu/order/ordersn") return;
        try
        {
            // A 429 status decides the result without reading the body.
            bool limited = e.Response.StatusCode == 429;
            if (!limited)
            {
                using (var stream = await e.Response.GetContentAsync())
                using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                    var serializer = new JavaScriptSerializer();
                    var reply = serializer.Deserialize<Dictionary<string, object>>(await reader.ReadToEndAsync());
                    object ok;
                    // object.Equals matches only a boxed false, so a missing or non-boolean
                    // success never counts as a failure.
                    if (reply != null && reply.TryGetValue("success", out ok) && object.Equals(ok, false))
                    {
                        object message, reason;
                        reply.TryGetValue("errorMessage", out message); reply.TryGetValue("errorMsg", out reason);
                        // Convert.ToString turns a missing key into an empty string, so either
                        // field alone can carry the phrase.
                        limited = (Convert.ToString(message) + " " + Convert.ToString(reason)).Contains("查询过于频繁");
                    }
                }
            }
            if (limited)
            {
                // The flag is only ever set to true here and never cleared.
                await ((CoreWebView2)sender).ExecuteScriptAsync("window.resendAssociationLimited = true");
            }
        } catch (Exception) {}
    }

    [STAThread]
    static void Main(string[] args)
    {
        // Example: {"dir", "--view-issue", "1234"} selects the issue viewer on the manual-order
        // page. --delivered counts only with exactly two arguments, and the package viewer always
        // uses the delivered page.
        bool packages = args.Length == 3 && args[1] == "--view-packages", issueViewer = args.Length == 3 && args[1] == "--view-issue";
        bool viewer = packages || issueViewer;
        bool delivered = packages || (args.Length == 2 && args[1] == "--delivered");
        string page = delivered ? "https://mms.pinduoduo.com/print/order/delivered" :
            "https://mms.pinduoduo.com/print/manual-order";
        // Encoding without a BOM keeps the JSON on stdout free of a leading marker.
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        // Standard input is read to its end before any window exists, so the caller must close it
        // or this blocks.
        string request = Console.In.ReadToEnd();
        // Called before any window is created, so window rectangles and screen bounds use the same
        // unscaled pixels.
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        using (var form = viewer ? CenteredWindow(args[2], issueViewer? "补发核对问题 · 一店打单":"原单多包裹物流 · 已发货订单") : new BackgroundForm {
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-24000, 0),
                Size = new Size(1280, 850)
            })
        using (var view = new WebView2 { Dock = DockStyle.Fill })
        {
            form.Controls.Add(view);
            var status = new Label { Text = issueViewer ? "正在定位核对问题…" : "正在查询原单包裹…",
                Dock = DockStyle.Top, AutoSize = false, AutoEllipsis = true,
                Height = issueViewer ? 52 : 34, TextAlign = ContentAlignment.MiddleLeft };
            if (viewer) form.Controls.Add(status);
            // All work runs once the form is shown. In background mode the finally block closes
            // the form, which ends Application.Run.
            form.Shown += async delegate
            {
                // Names the current step; the catch block builds its message from it.
                string stage = "连接一店内置浏览器";
                // Becomes true just before the script runs. After that point, failures are
                // reported as uncertain or with beforeSubmit false.
                bool planned = false;
                // A 401 always overwrites this value, while a 403 fills it only when it is empty,
                // so a login problem takes priority.
                string access = null;           // shop_login / shop_permission / shop_network
                string order = "", registered = "";
                try
                {
                    // The page loads with whatever session the profile folder in args[0] holds.
                    var environment = await CoreWebView2Environment.CreateAsync(null, args[0]);
                    await view.EnsureCoreWebView2Async(environment);
                    var core = view.CoreWebView2;
                    // The rate-limit observer is attached only on the manual-order page.
                    if (!delivered) core.WebResourceResponseReceived += ObserveAssociationLimit;
                    core.NewWindowRequested += (s, e) => e.Handled = true;
                    // Completed by the first of navigation completion or a detected login
                    // redirect; TrySetResult makes later attempts harmless.
                    var loaded = new TaskCompletionSource<bool>();
                    core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                    {
                        // 只允许打开打单页本身；跳转到拼多多登录页说明需要重新登录。
                        if (e.Uri == page) return;
                        // Every other navigation, including redirects, is cancelled. A redirect to
                        // passport.pinduoduo.com or to a login path counts as a login failure.
                        e.Cancel = true;
                        Uri uri;
                        bool login = Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && uri.Scheme == "https" &&
                            (uri.Host == "pinduoduo.com" || uri.Host.EndsWith(".pinduoduo.com", StringComparison.OrdinalIgnoreCase)) &&
                            (uri.AbsolutePath.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            uri.Host.StartsWith("passport.", StringComparison.OrdinalIgnoreCase));
                        if (login){ access = "shop_login"; loaded.TrySetResult(false); }
                    };
                    // 记录打单页及订单接口的 HTTP 状态，用于区分登录失效和权限不足。
                    core.WebResourceResponseReceived += delegate(object s, CoreWebView2WebResourceResponseReceivedEventArgs e)
                    {
                        Uri uri;
                        // Only the page itself and /honolulu/order/ endpoints on the merchant host
                        // are inspected.
                        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri) || uri.Host != "mms.pinduoduo.com" ||
                            (uri.AbsoluteUri != page && !uri.AbsolutePath.StartsWith("/honolulu/order/"))) return;
                        if (e.Response.StatusCode == 401) access = "shop_login";
                        if (e.Response.StatusCode == 403 && access == null) access = "shop_permission";
                    };
                    core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
                    {
                        // Cancelled navigations are excluded because the NavigationStarting
                        // handler cancels them itself.
                        if (!e.IsSuccess && access == null && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) access = "shop_network";
                        loaded.TrySetResult(e.IsSuccess);
                    };
                    stage = delivered ? "打开一店已发货订单页" : "打开一店手工单页";
                    core.Navigate(page);
                    // Loading is limited to 15 seconds.
                    if (await Task.WhenAny(loaded.Task, Task.Delay(15000)) != loaded.Task) throw new TimeoutException();
                    // Loading counts as successful only with no access flag, a successful
                    // navigation, and the source still exactly the page.
                    if (access != null || !(await loaded.Task) || core.Source != page) throw new InvalidOperationException();
                    var directory = AppDomain.CurrentDomain.BaseDirectory;
                    // The script file is read from the executable's directory and chosen by mode.
                    string script = File.ReadAllText(Path.Combine(directory, delivered ? "ShippedPackages.js" : "ResendOrder.js"));
                    if (!delivered)
                    {
                        var serializer = new JavaScriptSerializer();
                        // Manual-order modes need the request to be a JSON object. Delivered mode
                        // passes it through unparsed.
                        var requestFields = serializer.Deserialize<Dictionary<string, object>>(request);
                        object createValue;
                        // Only a boxed true for create attaches the creation observer, and never
                        // in viewer modes.
                        if (!viewer && requestFields.TryGetValue("create", out createValue) && true.Equals(createValue))
                            core.WebResourceResponseReceived += ObserveCreationReply;
                        if (issueViewer)
                        {
                            // 核对问题重新序列化后再交给 JavaScript。
                            order = Convert.ToString(requestFields["order"]);
                            // A missing key throws KeyNotFoundException and lands in the catch
                            // block.
                            registered = Convert.ToString(requestFields["registeredSpec"]);
                            var kind = Convert.ToString(requestFields["viewIssue"]);
                            if (kind != "spec" && kind != "manual") throw new ArgumentException("核对问题类型无效");
                            form.Text = kind == "spec" ? "补发核对问题 · 原单关联规格" : "补发核对问题 · 一店手工单";
                            // Only these four fields reach the script.
                            request = serializer.Serialize(new {
                                order = order, viewIssue = kind,
                                masterName = requestFields["masterName"], manualField = requestFields["manualField"] });
                        }
                        else if (!requestFields.ContainsKey("masterName"))
                        {
                            // The ini file sits one folder above the startup path. A missing file
                            // throws while stage still names the page-opening step. If several
                            // lines hold the key, the last one wins.
                            var cfg = Path.Combine(Application.StartupPath, "..", "补发设置.ini");
                            foreach (var line in File.ReadLines(cfg, Encoding.UTF8))
                            {
                                var kv = line.Split(new char[]{'='},2);
                                if (kv.Length == 2 && kv[0].Trim() == "主店铺全名") requestFields["masterName"] = kv[1].Trim();
                            }
                            request = serializer.Serialize(requestFields);
                        }
                    }
                    // planned is set before the script call, so an error raised by the call itself
                    // is already reported as uncertain.
                    stage = "读取一店打单页处理结果"; planned = true;
                    // The request JSON is inserted as a JavaScript object literal ahead of the
                    // script text.
                    await core.ExecuteScriptAsync("window.resendInput = " + request + ";\n" + script);
                    // The loop polls at most 300 times, every 250 ms, which is about 75 seconds
                    // plus script call time.
                    for (int i = 0; i < 300; i++)
                    {
                        await Task.Delay(250);
                        // An access problem found mid-run is passed to the script, which gets 200
                        // ms to write a result.
                        if (access != null)
                        {
                            await core.ExecuteScriptAsync("window.resendAccessCode = " +
                                new JavaScriptSerializer().Serialize(access));
                            await Task.Delay(200);
                        }
                        // 脚本完成前结果为 null。
                        string json = await core.ExecuteScriptAsync("window.resendResult || null");
                        // If access is set and the grace delay produced no result, the run fails.
                        if (access != null && (string.IsNullOrWhiteSpace(json) || json == "null")) throw new InvalidOperationException();
                        if (!string.IsNullOrWhiteSpace(json) && json != "null")
                        {
                            if (viewer)
                            {
                                var reply = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(json);
                                if (issueViewer)
                                {
                                    object value;
                                    // Priority order: a script message first, then a check that
                                    // the reply is for the requested order, then the spec or
                                    // manual-order count.
                                    if (reply.TryGetValue("message", out value)) status.Text = Convert.ToString(value);
                                    else if (!reply.TryGetValue("order", out value) || Convert.ToString(value) != order) status.Text = "未能确认这笔订单的查询结果";
                                    else status.Text = reply.ContainsKey("spec") ? "原订单 " + order +
                                        "　·　登记规格 " + registered +
                                        "\n原单关联规格 " + reply["spec"] :
                                        "原订单 " + order + "　·　查到 " + reply["count"] + " 张手工单";
                                } else if (reply.ContainsKey("error"))
                                    status.Text = Convert.ToString(reply["error"]);
                                else if (reply.ContainsKey("detailIssue"))
                                    status.Text = Convert.ToString(reply["detailIssue"]);
                                else status.Text = "原订单 " + reply["order"] +
                                    (true.Equals(reply["multi"]) ? "　·　可在「多包裹」中展开各运单物流" : "　·　打单页显示单包裹");
                            }
                            // The JSON is written exactly as the page produced it.
                            Console.WriteLine(json);
                            return;
                        }
                    }
                    // Reached only when all 300 polls found no result.
                    throw new TimeoutException();
                }
                catch (Exception ex)
                {
                    // 脚本已开始执行后出错，结果不确定，需要复核。
                    string message = stage + ((ex is TimeoutException) ? "超时" : "未完成（" + ex.GetBaseException().HResult.ToString("X8") + "）");
                    // Exactly one JSON object is written on failure, and its shape depends on
                    // access and mode.
                    var serializer = new JavaScriptSerializer();
                    // The IsDisposed check covers a viewer window the user has already closed.
                    if (viewer && !form.IsDisposed) status.Text = message;
                    // A timeout with no classified cause is reported as a network problem.
                    if (access == null && ex is TimeoutException) access = "shop_network";
                    if (access != null)
                    {
                        if (viewer && !form.IsDisposed) status.Text =
                            access == "shop_login" ? "请打开一店后台重新登录" :
                            access == "shop_permission" ? "请检查一店的打单权限" :
                            "一店连接中断或超时，请稍后重试";
                        // beforeSubmit is true when the failure came before the script started.
                        Console.WriteLine(serializer.Serialize(new { access = access, beforeSubmit = !planned, message = message }));
                    }
                    else if (delivered) Console.WriteLine(serializer.Serialize(new { e = message }));
                    else Console.WriteLine(serializer.Serialize(new { state = planned ? "uncertain" : "review", message = message }));
                }
                finally { if (!viewer) form.Close(); }
            };
        // Runs the message loop until the form closes.
        Application.Run(form);
        }
    }

    // 只旁听手工单创建接口的响应，把成功标志、错误信息和错误码交给页面脚本。
    static async void ObserveCreationReply(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        Uri uri;
        // Only POST requests to the handorder path match; GetLeftPart drops any query string.
        if (e.Request.Method != "POST" || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri) ||
            uri.GetLeftPart(UriPartial.Path) != "https://mms.pinduoduo.com/honolulu/handorder") return;
        try
        {
            var serializer = new JavaScriptSerializer();
            using (var stream = await e.Response.GetContentAsync())
            using (var reader = new StreamReader(stream, Encoding.UTF8)) {
            var reply = serializer.Deserialize<Dictionary<string, object>>(await reader.ReadToEndAsync());
            // Replies without a boolean success are ignored.
            if (reply == null || !reply.TryGetValue("success", out var success) || !(success is bool)) return;
            object reason, code;
            // errorMsg is preferred, with errorMessage as the fallback when it is missing or
            // blank.
            if (!reply.TryGetValue("errorMsg", out reason) || string.IsNullOrWhiteSpace(Convert.ToString(reason))) reply.TryGetValue("errorMessage", out reason);
            reply.TryGetValue("errorCode", out code);
            var result = new { accepted = (bool)success, message = Convert.ToString(reason), code = Convert.ToString(code) };
            // Hands the accepted flag, message and code to the page as window.resendCreationReply.
            await ((CoreWebView2)sender).ExecuteScriptAsync("window.resendCreationReply = " + serializer.Serialize(result));
            }
        }
        catch (Exception) {}
    }
}
