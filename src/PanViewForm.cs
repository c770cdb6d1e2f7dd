/*
 * Shows a logged-in session's route in a maximized WebView2 window with a zoom toolbar, after
 * copying the session's cookies into the browser so the site sees the existing login. The
 * constructor wires everything: the Shown handler starts the browser on the shared environment,
 * hardens its settings, seeds the cookies and only then navigates. A one-minute timer hides and
 * suspends the page once ten minutes pass with no activity. Navigation, zoom clicks and window
 * activation refresh the activity time, and activation or a click on the window also shows and
 * resumes a suspended page.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Drawing;
using System.IO.Compression;
using System.Security.Authentication;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// ============ 盘内查看窗口 ============
internal class PanViewForm : Form
{
    private readonly WebView2 _wv;
    /// <summary>
    /// Current zoom factor, kept between 0.3 and 2.5 by SetZoom; each toolbar click moves it by
    /// 0.1.
    /// </summary>
    private double _zoom = 1.0;
    private readonly string _baseTitle;               // 空闲休眠时在此标题后追加提示
    private DateTime _lastActive = DateTime.Now;      // 最近活跃时间
    private bool _suspended;                          // 是否已挂起
    private readonly System.Windows.Forms.Timer _idleTimer = new System.Windows.Forms.Timer();

    public PanViewForm(CoreWebView2Environment env, PkSession pk)
    {
        if (AppIcon.Value != null) this.Icon = AppIcon.Value;
        // new Uri throws for a null or relative route, so the window is never built for such a
        // session.
        this.Text = "盘内查看 — " + (pk.Account ?? "") + " @ " + new Uri(pk.Route).Host;
        _baseTitle = this.Text;
        this.Width = 1400;
        this.Height = 880;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.WindowState = FormWindowState.Maximized;

        Panel bar = new Panel();
        bar.Dock = DockStyle.Top; bar.Height = 32; bar.BackColor = Color.FromArgb(226, 232, 240);
        Label lbl = new Label();
        lbl.Left = 10; lbl.Top = 8; lbl.Width = 700;
        lbl.ForeColor = Color.FromArgb(15, 23, 42);
        lbl.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
        lbl.Text = pk.Route + "（如页面显示不完整，用右侧缩放按钮调节）";
        Button btnOut = new Button(); btnOut.Text = "缩小 −"; btnOut.Width = 76; btnOut.Height = 24;
        btnOut.Top = 4; btnOut.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        Button btnIn = new Button(); btnIn.Text = "放大 +"; btnIn.Width = 76; btnIn.Height = 24;
        btnIn.Top = 4; btnIn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        Button btnFit = new Button(); btnFit.Text = "适配宽度"; btnFit.Width = 86; btnFit.Height = 24;
        btnFit.Top = 4; btnFit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        bar.Controls.Add(lbl); bar.Controls.Add(btnOut); bar.Controls.Add(btnIn); bar.Controls.Add(btnFit);
        // Right-anchored buttons are placed from the bar's width on every layout pass: with a
        // 1400-pixel bar they land at 1138, 1222 and 1306, 8 pixels apart and from the edge.
        this.Layout += delegate { btnOut.Left = bar.Width - 262; btnIn.Left = bar.Width - 178; btnFit.Left = bar.Width - 94; };

        _wv = new WebView2();
        _wv.Dock = DockStyle.Fill;
        // Adding the fill browser before the top bar lets the bar take the top strip and the
        // browser fill the rest.
        this.Controls.Add(_wv);
        this.Controls.Add(bar);

        btnOut.Click += delegate { SetZoom(_zoom - 0.1); };
        btnIn.Click += delegate { SetZoom(_zoom + 0.1); };
        btnFit.Click += delegate { FitWidth(); };

        this.Shown += async delegate
        {
            try
            {
                // CoreWebView2 stays null until this completes, which is why the idle timer and
                // FitWidth check it before use.
                await _wv.EnsureCoreWebView2Async(env);
                WvSec.HardenBrowser(_wv.CoreWebView2.Settings); // 安全加固
                // 预置登录 Cookie（与旧 WebBrowser 版看盘一致，Session 在 Cookie 里不会401）
                CoreWebView2CookieManager cm = _wv.CoreWebView2.CookieManager;
                Uri bu = new Uri(pk.Route);
                // Each matching cookie is copied with the route's host as its domain, and an empty
                // path becomes the root, before the first navigation so that request carries them.
                foreach (Cookie ck in pk.Cookies.GetCookies(bu))
                    cm.AddOrUpdateCookie(cm.CreateCookie(ck.Name, ck.Value, bu.Host, ck.Path == "" ? "/" : ck.Path));
                _wv.CoreWebView2.Navigate(pk.Route + "/Home/Index");
                _wv.CoreWebView2.NavigationStarting += delegate (object s2, CoreWebView2NavigationStartingEventArgs e2)
                {
                    Touch(); // 看盘中（导航）= 未空闲，重置空闲计时
                };
            }
            catch (Exception ex)
            {
                // Any failure during setup, including cookie copying, is shown in the toolbar
                // label instead of a page.
                lbl.Text = "初始化失败：" + ex.Message;
            }
        };
        this.Activated += delegate { Wake(); }; // 点回窗口=活跃，已休眠则唤醒
        this.Click += delegate { Wake(); };     // 休眠时浏览器已隐藏，点窗口空白处同样唤醒
        // These handlers run after the zoom handlers added earlier, so one click both zooms and
        // counts as activity.
        btnOut.Click += delegate { Touch(); }; btnIn.Click += delegate { Touch(); }; btnFit.Click += delegate { Touch(); };
        _idleTimer.Interval = 60000;
        // Checked once a minute, so suspension comes between ten and about eleven minutes after
        // the last activity; if the page refuses, the next tick tries again.
        _idleTimer.Tick += async delegate
        {
            if (_suspended || _wv.CoreWebView2 == null) return;
            if (DateTime.Now - _lastActive < TimeSpan.FromMinutes(10)) return;
            try
            {
                // Only a hidden browser can be suspended; it is shown again if the page refuses.
                _wv.Visible = false;
                if (await _wv.CoreWebView2.TrySuspendAsync())
                {
                    _suspended = true;
                    this.Text = _baseTitle + "（空闲已休眠，点一下窗口即唤醒）";
                }
                else _wv.Visible = true;
            }
            catch { _wv.Visible = true; }
        };
        _idleTimer.Start();
        // The timer is stopped and released with the window so no further ticks run.
        this.FormClosed += delegate { _idleTimer.Stop(); _idleTimer.Dispose(); };
    }

    void Touch() { _lastActive = DateTime.Now; }
    void Wake()
    {
        Touch();
        // Only a suspended page is shown, resumed and its title restored; otherwise activation
        // just refreshes the activity time.
        if (!_suspended) return;
        _suspended = false;
        this.Text = _baseTitle;
        _wv.Visible = true;
        try { if (_wv.CoreWebView2 != null) _wv.CoreWebView2.Resume(); } catch { }
    }

    void SetZoom(double z)
    {
        // Clamped to 0.3–2.5: from 2.45 a plus click gives 2.5, not 2.55.
        _zoom = Math.Max(0.3, Math.Min(2.5, z));
        // Failures are ignored, leaving _zoom updated even when the browser did not apply it.
        try { _wv.ZoomFactor = _zoom; } catch { }
    }
    void FitWidth()
    {
        if (_wv.CoreWebView2 == null) return;
        // 按内容区宽度自适应缩放（1200为基准宽）
        SetZoom(_wv.Width / 1200.0);
    }
}
