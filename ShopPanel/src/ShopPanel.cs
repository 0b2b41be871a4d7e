/*
 * A tabbed WebView2 browser for the shop's merchant backend, built as a panel and parented to
 * another window's handle, with a toolbar for back, refresh, closing a tab, opening the
 * chat-search page and opening an exam chat page with an injected script. Start must run first: it
 * creates the shared browser environment that every AddTab call uses, opens the home tab and then
 * starts the after-sales listener. Each tab gets an export script and a hook that passes
 * chat-search responses to that script. RunAfterSales answers listener requests, mostly in
 * temporary tabs, and checks throughout that the user has stayed on the same tab and shop
 * selection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class ShopPanel : Panel {
    /// <summary>
    /// Name of a window property read from the owner window; IsCurrent compares its value with the
    /// one captured when a request began, so any change makes the check fail.
    /// </summary>
    private const string ShopSelectionProperty = "PddDaily.AfterSales.ShopSelection";
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetPropW(IntPtr hwnd, string name);
    /// <summary>
    /// Draws one icon-font glyph centred in a square bitmap, with the font height at 82% of the
    /// side; the caller owns the returned bitmap.
    /// </summary>
    private static Bitmap ToolbarIcon(char glyph, Color color, int size) {
        var bitmap = new Bitmap(size, size);
        using (var graphics = Graphics.FromImage(bitmap)) using (var font = new Font("Segoe MDL2 Assets", size * 0.82f, GraphicsUnit.Pixel))
        using (var brush = new SolidBrush(color)) using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            graphics.DrawString(glyph.ToString(), font, brush, new RectangleF(0, 0, size, size), format);
        }
        return bitmap;
    }
    private readonly IntPtr owner;
    private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
    private readonly ToolStrip bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStripItem close;
    private readonly ToolStripMenuItem chatButton = new ToolStripMenuItem("客服对话") { Enabled = false };
    private WebView2 chat;
    private CoreWebView2Environment environment;

    public ShopPanel(IntPtr owner) {
        // Sizes are scaled from 96 DPI, so at 144 DPI px(8) gives 12.
        this.owner = owner; using (var graphics = CreateGraphics()) { var scale = graphics.DpiX / 96f; Func<int, int> px = n => (int)Math.Round(n * scale);
        var ink = Color.FromArgb(55, 65, 77); var red = Color.FromArgb(168, 49, 41); var iconSize = px(16); bar.Renderer = new ToolStripProfessionalRenderer(new ProfessionalColorTable { UseSystemColors = true }) { RoundedEdges = false };
        bar.Font = new Font("Microsoft YaHei UI", 9f); bar.BackColor = Color.White; bar.ForeColor = ink; bar.Padding = new Padding(px(8), px(4), px(8), px(4));
        // The bar is added after the tabs so it docks first and takes the top edge; the tabs fill
        // what is left.
        bar.ImageScalingSize = new Size(iconSize, iconSize); tabs.Font = bar.Font; tabs.Padding = new Point(px(12), px(4)); Controls.Add(tabs); Controls.Add(bar);
        bar.Items.Add("返回", ToolbarIcon('\uE72B', ink, iconSize), delegate { if (Current != null && Current.CanGoBack) Current.GoBack(); });
        bar.Items.Add("刷新", ToolbarIcon('\uE72C', ink, iconSize), delegate { if (Current != null) Current.Reload(); });
        bar.Items.Add(new ToolStripSeparator());
        var exam = new ToolStripDropDownButton("考试", ToolbarIcon('\uE9F9', red, iconSize)) { ForeColor = red, BackColor = Color.FromArgb(252, 241, 239) };
        exam.DropDown.Font = bar.Font; chatButton.Padding = new Padding(px(5), px(4), px(5), px(4)); exam.DropDownItems.Add(chatButton); bar.Items.Add(exam);
        bar.Items.Add("聊天记录导出", ToolbarIcon('\uE896', ink, iconSize), async (s, e) => {
            // Reuses an open chat-search tab, matching the URL without its query or fragment.
            var existing = tabs.TabPages.Cast<TabPage>().Select(page => page.Controls[0]).OfType<WebView2>().FirstOrDefault(v => v.Source != null && v.Source.GetLeftPart(UriPartial.Path) == "https://mms.pinduoduo.com/mms-chat/search");
            if (existing != null) { tabs.SelectedTab = (TabPage)existing.Parent; return; }
            // If AddTab fails, it has already removed its half-built tab, so only a message is
            // needed here.
            try { var view = await AddTab(); view.Source = new Uri("https://mms.pinduoduo.com/mms-chat/search"); }
            catch { MessageBox.Show(this, "聊天记录页暂未打开，请稍后重试。", "店铺后台"); }
        });
        chatButton.Click += async (s, e) => {
            // Keeps at most one live exam chat tab; once CloseTab disposes it, the next click
            // builds a new one.
            if (chat != null && !chat.IsDisposed) { tabs.SelectedTab = (TabPage)chat.Parent; return; }
            chatButton.Enabled = false;
            try {
                chat = await AddTab(); var root = Application.StartupPath; var scriptText = File.ReadAllText(Path.Combine(root, "CustomerExam.js"));
                // The question bank is read from the parent of the startup folder, not from the
                // startup folder itself.
                var examData = File.ReadAllText(Path.Combine(Path.GetDirectoryName(root), "客服入门题库.json"));
                // The script file is wrapped in parentheses and called with the JSON text as its
                // argument, so it must be a single function expression; it is registered before
                // navigation so it runs on each document in this tab.
                await chat.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("(" + scriptText + ")(" + examData + ");");
                chat.Source = new Uri("https://mms.pinduoduo.com/chat-merchant/index.html");
            } catch { if (chat != null && !chat.IsDisposed) CloseTab((TabPage)chat.Parent); MessageBox.Show(this, "客服页暂未打开，请再试一次。", "店铺后台"); } finally { chatButton.Enabled = true; }
        };
        // CloseTab and AddTab keep this enabled only while more than one tab is open, so the last
        // tab always stays open.
        close = bar.Items.Add("关闭当前页", ToolbarIcon('\uE8BB', ink, iconSize), delegate { CloseTab(tabs.SelectedTab); }); close.Alignment = ToolStripItemAlignment.Right; close.Enabled = false;
        foreach (ToolStripItem item in bar.Items) { if (item is ToolStripSeparator) continue; item.Padding = new Padding(px(7), px(4), px(7), px(4)); item.Margin = new Padding(px(2), 0, px(2), 0); }
        } }
    /// <summary>
    /// 0x40000000 is WS_CHILD, which makes the panel a child of the owner handle rather than a
    /// top-level window.
    /// </summary>
    protected override CreateParams CreateParams { get { var value = base.CreateParams; value.Parent = owner; value.Style |= 0x40000000; return value; } }
    /// <summary>
    /// Each tab holds its WebView2 as its first control.
    /// </summary>
    private WebView2 Current { get { return tabs.SelectedTab == null ? null : tabs.SelectedTab.Controls[0] as WebView2; } }
    /// <summary>
    /// All must hold: a non-zero captured selection, the panel and view not disposed, the view
    /// still the selected tab, and the owner's property unchanged.
    /// </summary>
    private bool IsCurrent(WebView2 view, IntPtr selection) { return selection != IntPtr.Zero && !IsDisposed && !view.IsDisposed && Current == view && GetPropW(owner, ShopSelectionProperty) == selection; }
    /// <summary>
    /// "open_order" opens or reuses a detail tab; "identity" returns the verified shop name;
    /// "packages" takes expected as the merchant without asking Identity; other actions ask
    /// Identity first, then run in a temporary tab.
    /// </summary>
    private async Task<object> RunAfterSales(string action, string order, string expected) {
        var original = Current; if (original == null || original.CoreWebView2 == null) throw new InvalidOperationException("店铺页尚未就绪。");
        // Captured once, so every later check can detect a shop switch in the middle of the
        // request.
        var selection = GetPropW(owner, ShopSelectionProperty);
        if (action == "open_order") {
            if (!IsCurrent(original, selection)) throw new InvalidOperationException("已离开所选店铺。");
            var url = AfterSalesQuery.DetailUrl(order); WebView2 detail = null;
            // A tab showing exactly this detail URL is selected, so that IsCurrent holds for it.
            foreach (TabPage tab in tabs.TabPages) { var view = tab.Controls[0] as WebView2; if (view != null && view.Source == url) { tabs.SelectedTab = tab; detail = view; break; } }
            if (detail == null) detail = await AddTab();
            return await AfterSalesQuery.OpenDetail(detail, () => IsCurrent(detail, selection), expected, order);
        }
        if (action == "packages" && (string.IsNullOrEmpty(expected) || !IsCurrent(original, selection))) throw new InvalidOperationException("请核对所选店铺。");
        var merchant = action == "packages" ? expected : await AfterSalesQuery.Identity(original, () => IsCurrent(original, selection), expected);
        // The check time is an ISO 8601 round-trip string at UTC+8, ending in "+08:00".
        if (action == "identity") return new { shop = merchant, checked_at = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("o") };
        // AddTab selects the new query tab, so the user's tab is saved first.
        var page = tabs.SelectedTab; var query = await AddTab(); var queryPage = (TabPage)query.Parent;
        // Afterwards the query tab is closed, and the saved tab is reselected only if the query
        // tab was still selected and the saved tab still exists, so a user who moved to another
        // tab stays there.
        try { return await AfterSalesQuery.Run(query, () => IsCurrent(query, selection), merchant, action, order); }
        finally { var shouldReturn = tabs.SelectedTab == queryPage && tabs.TabPages.Contains(page); if (tabs.TabPages.Contains(queryPage)) CloseTab(queryPage); if (shouldReturn) tabs.SelectedTab = page; }
    }
    private async void ListenForAfterSales() {
        // The listener stops quietly on these two exception types.
        try { await AfterSalesQuery.Serve(RunAfterSales); } catch (IOException) { } catch (ObjectDisposedException) { }
    }
    /// <summary>
    /// Ignores null and refuses to remove the last tab; disposing the page also disposes its
    /// WebView2.
    /// </summary>
    private void CloseTab(TabPage page) { if (page == null || tabs.TabCount <= 1) return; tabs.TabPages.Remove(page); close.Enabled = tabs.TabCount > 1; page.Dispose(); }
    public async Task Start(string profile) {
        // The profile path becomes the user data folder, and a null browser folder selects the
        // installed runtime.
        environment = await CoreWebView2Environment.CreateAsync(null, profile);
        var view = await AddTab(); chatButton.Enabled = true;
        // The listener starts only after a tab exists, so RunAfterSales has a Current view to work
        // with.
        view.Source = new Uri("https://mms.pinduoduo.com/"); ListenForAfterSales();
    }
    private async Task<WebView2> AddTab() {
        WebView2 view = new WebView2 { Dock = DockStyle.Fill };
        // The tab is selected at once, so Current points to it even before its browser is ready.
        var page = new TabPage("正在打开"); page.Controls.Add(view); tabs.TabPages.Add(page); close.Enabled = tabs.TabCount > 1; tabs.SelectedTab = page;
        // On failure the tab is removed and disposed, the close button state is reset, and the
        // exception is rethrown to the caller.
        try {
            await view.EnsureCoreWebView2Async(environment);
            var core = view.CoreWebView2;
            var exportScript = File.ReadAllText(Path.Combine(Application.StartupPath, "ChatExport.js"))
                .Replace("/* bundled SheetJS */", File.ReadAllText(Path.Combine(Application.StartupPath, "xlsx.mini.min.js")));
            await core.AddScriptToExecuteOnDocumentCreatedAsync(exportScript);
            // The script is also run after each successful navigation on the site, so it may run
            // more than once per document.
            core.NavigationCompleted += async (sender, args) => { if (args.IsSuccess && !view.IsDisposed && core.Source.StartsWith("https://mms.pinduoduo.com/", StringComparison.Ordinal)) { try { await view.ExecuteScriptAsync(exportScript); } catch (InvalidOperationException) { } } };
            var queryUrl = "https://mms.pinduoduo.com/latitude/search/message/";
            var searchPage = "https://mms.pinduoduo.com/mms-chat/search";
            core.WebResourceResponseReceived += async (sender, args) => {
                // Only POST responses from the two message endpoints are handled.
                var request = args.Request; if (request.Method != "POST" || (request.Uri != queryUrl + "getMessagesUsers" && request.Uri != queryUrl + "getMessages")) return;
                // Data is forwarded only while this tab shows the search page; the check is
                // repeated after the body is read, because the tab may have navigated away during
                // the await.
                try { if (new Uri(core.Source).GetLeftPart(UriPartial.Path) != searchPage) return;
                    string filter; using (var reader = new StreamReader(request.Content)) filter = reader.ReadToEnd();
                    using (var response = await args.Response.GetContentAsync()) {
                        // The message is built by joining strings without parsing, as
                        // {"type":"getMessages","filter":<request body>,"body":<response body>},
                        // so both bodies must already be JSON; any error drops the message.
                        if (response == null || view.IsDisposed || new Uri(core.Source).GetLeftPart(UriPartial.Path) != searchPage) return; using (var reader = new StreamReader(response))
                            core.PostWebMessageAsJson("{\"type\":\"" + request.Uri.Substring(queryUrl.Length) + "\",\"filter\":" + filter + ",\"body\":" + reader.ReadToEnd() + "}");
                    }
                } catch (Exception) { } };
            // A blank title falls back to a fixed label.
            core.DocumentTitleChanged += (sender, args) => page.Text = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "店铺后台" : core.DocumentTitle;
            core.WindowCloseRequested += (sender, args) => CloseTab(page);
            // The deferral holds the popup until a new tab's CoreWebView2 exists, so the popup
            // opens as a tab in the same environment; if that fails, the popup is marked handled
            // and not opened.
            core.NewWindowRequested += async (sender, args) => {
                var deferral = args.GetDeferral();
                try { args.NewWindow = (await AddTab()).CoreWebView2; }
                catch { args.Handled = true; MessageBox.Show(this, "无法在店铺内打开新页，请返回重试。", "店铺后台"); }
                finally { deferral.Complete(); }
            };
            return view;
        } catch { tabs.TabPages.Remove(page); close.Enabled = tabs.TabCount > 1; page.Dispose(); throw; }
    }
}
