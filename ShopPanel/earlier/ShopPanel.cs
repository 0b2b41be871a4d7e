/*
 * Hosts a set of WebView2 browser tabs inside a panel whose native window is created as a child of
 * a given owner handle. Start must run first: it builds the shared CoreWebView2Environment from a
 * profile folder, opens the first tab and only then enables the chat menu item. AddTab is the one
 * place that creates tabs. It is used by Start, by the chat item and again by pages asking for a
 * new window, which opens in a new tab rather than a popup. CloseTab never removes the last tab,
 * and the close button stays enabled only while more than one tab exists.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal sealed class ShopPanel : Panel
{
    private readonly IntPtr owner;
    private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
    private readonly ToolStrip bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStripMenuItem chatButton = new ToolStripMenuItem("客服对话") { Enabled = false };
    private readonly ToolStripItem close;
    private WebView2 chat;
    private CoreWebView2Environment environment;

    /// <summary>
    /// Draws one icon-font character centred in a square bitmap. The font height is 82% of the
    /// square so the glyph fits with a small margin. The caller owns the returned bitmap.
    /// </summary>
    private static Bitmap ToolbarIcon(char glyph, Color color, int size)
    {
        Bitmap bitmap = new Bitmap(size, size);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var font = new Font("Segoe MDL2 Assets", size * 0.82f, GraphicsUnit.Pixel))
        using (var brush = new SolidBrush(color))
        using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            graphics.DrawString(glyph.ToString(), font, brush, new RectangleF(0, 0, size, size), format);
        }
        return bitmap;
    }

    public ShopPanel(IntPtr owner)
    {
        this.owner = owner;
        float scale;
        // Owner must already be set here, because CreateGraphics creates the window handle and
        // CreateParams reads owner. At 144 DPI the scale is 1.5, so w(16) gives 24-pixel icons and
        // w(8) gives 12-pixel padding.
        using (Graphics graphics = CreateGraphics()) scale = graphics.DpiX / 96f;
        Func<int, int> w = n => (int)Math.Round(n * scale);
        Color ink = Color.FromArgb(55, 65, 77);
        Color accent = Color.FromArgb(168, 49, 41);
        int icon = w(16);
        bar.Renderer = new ToolStripProfessionalRenderer(new ProfessionalColorTable { UseSystemColors = true })
        {
            RoundedEdges = false
        };
        bar.Font = new Font("Microsoft YaHei UI", 9f);
        bar.BackColor = Color.White;
        bar.ForeColor = ink;
        bar.Padding = new Padding(w(8), w(4), w(8), w(4));
        bar.ImageScalingSize = new Size(icon, icon);
        tabs.Font = bar.Font;
        tabs.Padding = new Point(w(12), w(4));
        // Tabs is added before bar, so docking lays out the toolbar first and the fill area leaves
        // it free.
        Controls.Add(tabs);
        Controls.Add(bar);
        // Back and refresh act on the selected tab's view and do nothing when there is no view.
        bar.Items.Add("返回", ToolbarIcon('\uE72B', ink, icon), delegate { WebView2 page = Current; if (page != null && page.CanGoBack) page.GoBack(); });
        bar.Items.Add("刷新", ToolbarIcon('\uE72C', ink, icon), delegate { WebView2 page = Current; if (page != null) page.Reload(); });
        bar.Items.Add(new ToolStripSeparator());
        var exam = new ToolStripDropDownButton("考试", ToolbarIcon('\uE9F9', accent, icon))
        {
            ForeColor = accent,
            BackColor = Color.FromArgb(252, 241, 239)
        };
        exam.DropDown.Font = bar.Font;
        // ChatButton sits in the dropdown rather than in bar.Items, so the padding loop below
        // misses it and it gets its own padding here.
        chatButton.Padding = new Padding(w(5), w(4), w(5), w(4));
        exam.DropDownItems.Add(chatButton);
        bar.Items.Add(exam);
        chatButton.Click += async delegate
        {
            // A repeat click just reselects the existing chat tab. Once that tab is closed and
            // disposed, a new one is built.
            if (chat != null && !chat.IsDisposed) { tabs.SelectedTab = (TabPage)chat.Parent; return; }
            // Disabled while awaiting, so a second click cannot start a second chat tab.
            chatButton.Enabled = false;
            try
            {
                WebView2 page = await AddTab();
                chat = page;
                string startup = Application.StartupPath;
                string script = File.ReadAllText(Path.Combine(startup, "CustomerExam.js"));
                string catalog = File.ReadAllText(Path.Combine(Path.GetDirectoryName(startup), "客服入门题库.json"));
                // The script text is wrapped as a function called with the catalog JSON, e.g.
                // "(function(q){…})([…]);". It is registered before navigation, so it runs in each
                // document the chat tab loads.
                await chat.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("(" + script + ")(" + catalog + ");");
                chat.Source = new Uri("https://mms.pinduoduo.com/chat-merchant/index.html");
            }
            catch
            {
                // On any failure, such as a missing file or failed browser setup, the half-built
                // chat tab is closed. A later click then sees a disposed view and rebuilds it.
                if (chat != null && !chat.IsDisposed) CloseTab((TabPage)chat.Parent);
                MessageBox.Show(this, "客服页暂未打开，请再试一次。", "店铺后台");
            }
            finally { chatButton.Enabled = true; }
        };
        close = bar.Items.Add("关闭当前页", ToolbarIcon('\uE8BB', ink, icon), delegate { CloseTab(tabs.SelectedTab); });
        close.Alignment = ToolStripItemAlignment.Right;
        close.Enabled = false;
        // Gives toolbar items uniform spacing and skips separators.
        foreach (ToolStripItem item in bar.Items)
        {
            if (item is ToolStripSeparator) continue;
            item.Padding = new Padding(w(7), w(4), w(7), w(4));
            item.Margin = new Padding(w(2), 0, w(2), 0);
        }
    }

    /// <summary>
    /// Makes the panel's native window a child of the owner handle passed to the constructor.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get {
            CreateParams parameters = base.CreateParams;
            parameters.Parent = owner;
            parameters.Style |= 0x40000000; // WS_CHILD.
            return parameters;
        }
    }

    private WebView2 Current
    {
        // Assumes the view is the page's first control, which is how AddTab builds each page.
        get { return tabs.SelectedTab == null ? null : tabs.SelectedTab.Controls[0] as WebView2; }
    }

    private void CloseTab(TabPage page)
    {
        // A null page or the only remaining tab is left alone.
        if (page == null || tabs.TabCount <= 1) return;
        tabs.TabPages.Remove(page);
        close.Enabled = tabs.TabCount > 1;
        page.Dispose();
    }

    public async System.Threading.Tasks.Task Start(string profile)
    {
        // A null browser folder means the installed runtime is used, and profile becomes the user
        // data folder shared by every tab.
        environment = await CoreWebView2Environment.CreateAsync(null, profile);
        WebView2 first = await AddTab();
        // Enabled only now, because AddTab needs the environment.
        chatButton.Enabled = true;
        first.Source = new Uri("https://mms.pinduoduo.com/");
    }

    private async System.Threading.Tasks.Task<WebView2> AddTab()
    {
        EventHandler<object> closeRequest = null;
        EventHandler<CoreWebView2NewWindowRequestedEventArgs> newWindow = null;
        TabPage page = new TabPage("正在打开");
        WebView2 view = new WebView2 { Dock = DockStyle.Fill };
        page.Controls.Add(view);
        // The tab is shown and selected before setup, so its placeholder title appears while
        // WebView2 starts.
        tabs.TabPages.Add(page);
        close.Enabled = tabs.TabCount > 1;
        tabs.SelectedTab = page;
        try
        {
            await view.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = view.CoreWebView2;
            core.DocumentTitleChanged += delegate { page.Text = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "店铺后台" : core.DocumentTitle; };
            closeRequest = delegate { CloseTab(page); };
            core.WindowCloseRequested += closeRequest;
            newWindow = async delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // The deferral holds the request open until the new tab's CoreWebView2 exists.
                // Assigning it to NewWindow loads the requested page in that tab.
                CoreWebView2Deferral deferral = e.GetDeferral();
                try
                {
                    WebView2 created = await AddTab();
                    e.NewWindow = created.CoreWebView2;
                }
                catch
                {
                    // Marking the request handled means no separate window is opened.
                    e.Handled = true;
                    MessageBox.Show(this, "无法在店铺内打开新页，请返回重试。", "店铺后台");
                }
                finally { deferral.Complete(); }
            };
            core.NewWindowRequested += newWindow;
            return view;
        }
        catch
        {
            // Undoes the tab added above and recomputes the close button before rethrowing to the
            // caller.
            tabs.TabPages.Remove(page);
            close.Enabled = tabs.TabCount > 1;
            page.Dispose();
            throw;
        }
    }
}
