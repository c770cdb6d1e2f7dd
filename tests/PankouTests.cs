/*
 * Runs PankouForm end to end against a pksite.py server that Kit.Stub starts. SiteFixture starts
 * one server per test class with three accounts, one of which also needs a second-factor code.
 * Each test opens a form, types the address and code, clicks buttons by caption, and uses
 * Kit.Until to pump messages until the status label shows an expected phrase. The constructor
 * resets PkHub's static state, the config directory and the message-box list before every test,
 * because sessions, the active account and saved files would otherwise carry over between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>The stand-in betting site, started once for the betting-site tests.</summary>
public class SiteFixture : IDisposable
{
    public readonly int Port = Kit.FreePort();
    public readonly Process Proc;
    public SiteFixture()
    {
        // The security code 12345 matches Detect's default, and demo02 is the only account that
        // also requires the code 246810.
        Proc = Kit.Stub("pksite/pksite.py", "--port " + Port + " --code 12345 --account demo01:pass123 --account demo02:pass456:mfa=246810 --account demo03:pass789 --interval 8 --seal 2");
    }
    public string Nav => "127.0.0.1:" + Port;
    /// <summary>
    /// Kit.Stop kills the server only if it is still running and swallows any error.
    /// </summary>
    public virtual void Dispose() { Kit.Stop(Proc); }

    /// <summary>Waits until the current draw takes bets for at least two more seconds.</summary>
    internal static void WaitOpen(PkSession s)
    {
        // This loop has no time limit: it polls the JND282 close time every 500 ms until enough
        // time is left before the draw closes.
        for (;;)
        {
            s.RefreshClose("JND282");
            // The draw must close more than SealLead plus two seconds from now; with a SealLead of
            // 2, CloseTs must be more than 4000 ms ahead.
            if (s.CloseTs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > (s.SealLead + 2) * 1000L) return;
            System.Threading.Thread.Sleep(500);
        }
    }
}

public class PankouTests : IClassFixture<SiteFixture>, IDisposable
{
    readonly SiteFixture _site;
    /// <summary>
    /// Created once by blocking on .Result and shared by every PankouForm the tests open.
    /// </summary>
    static readonly CoreWebView2Environment Env = CoreWebView2Environment.CreateAsync(null, null, null).Result;

    public PankouTests(SiteFixture site)
    {
        _site = site;
        Kit.CleanBaseDir();
        PkHub.Sessions.Clear(); PkHub.ActiveAccount = null; PkHub.InfoDirty = false;
        // Clearing this flag makes PkHub.AllowBet read the setting again after CleanBaseDir has
        // deleted the files, as AllowBetSwitch_PersistsInPankouCfg relies on.
        Kit.Set(typeof(PkHub), "_allowBetInit", false);
        // CloseBoxes starts its 50 ms closing timer only on the first call; emptying the list
        // afterwards means BoxSaid sees only this test's popups.
        Kit.CloseBoxes();
        lock (Kit.Boxes) Kit.Boxes.Clear();
    }
    /// <summary>
    /// The forms are copied with ToList first, because disposing a form removes it from
    /// Application.OpenForms while the loop runs.
    /// </summary>
    public void Dispose() { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) { Kit.StopTimers(f); f.Dispose(); } }

    static string Status(PankouForm f) { return Kit.Get<Label>(f, "_status").Text; }
    static ListView List(PankouForm f, string name) { return Kit.Get<ListView>(f, name); }

    PankouForm Open()
    {
        // The form's timers are stopped before Show, so no periodic refresh runs unless a test
        // invokes a tick itself.
        var f = new PankouForm(Env);
        Kit.StopTimers(f);
        f.Show();
        Kit.Until(() => f.IsHandleCreated);
        return f;
    }

    void Detect(PankouForm f, string code = "12345")
    {
        Kit.Get<TextBox>(f, "_nav").Text = _site.Nav;
        Kit.Get<TextBox>(f, "_code").Text = code;
        Kit.Click(f, "开始识别");
        // Detect returns on success or on failure, so callers assert which outcome occurred.
        Kit.Until(() => Status(f).Contains("测速完成") || Status(f).Contains("失败"), 15000, "route detection");
    }

    void Login(PankouForm f, string acc, string pw, string mfa = "")
    {
        Kit.Get<TextBox>(f, "_acc").Text = acc;
        Kit.Get<TextBox>(f, "_pw").Text = pw;
        Kit.Get<TextBox>(f, "_mfa").Text = mfa;
        Kit.Click(f, "盘口登录");
        // The second-factor prompt also ends the wait, so a login that still needs a code returns
        // without timing out.
        Kit.Until(() => Status(f).Contains("账户信息已刷新") || Status(f).Contains("失败") || Status(f).Contains("二次验证"), 15000, "login");
    }

    [Fact]
    public void Detect_PicksFastestRoute_AndSlotsAreKeptPerSite()
    {
        var f = Open();
        Detect(f);
        var routes = List(f, "_routes");
        // Three routes come back and line2 is selected, while the first line of pankou-sites.cfg
        // still names line1.
        Assert.Equal(3, routes.Items.Count);
        Assert.EndsWith("/line2", routes.SelectedItems[0].Text);
        Assert.Contains("/line1", File.ReadAllLines(Path.Combine(Cfg.BaseDir, "pankou-sites.cfg"))[0]);

        var site = Kit.Get<ComboBox>(f, "_cbSite");
        // An unused slot shows an empty address and no routes; going back to slot 0 restores the
        // address, code and routes and runs a new speed test.
        site.SelectedIndex = 1;
        Assert.Equal("", Kit.Get<TextBox>(f, "_nav").Text);
        Assert.Empty(routes.Items);
        site.SelectedIndex = 0;
        Assert.Equal(_site.Nav, Kit.Get<TextBox>(f, "_nav").Text);
        Assert.Equal("12345", Kit.Get<TextBox>(f, "_code").Text);
        Assert.Equal(3, routes.Items.Count);
        Kit.Until(() => Status(f).Contains("测速完成"), 15000, "speed test after switch");

        Kit.Click(f, "重新测速");
        Kit.Until(() => Status(f).Contains("测速完成"), 15000, "speed test");
        // After the re-test, every route's second column holds a timing that ends in " ms".
        Assert.All(routes.Items.Cast<ListViewItem>(), it => Assert.EndsWith(" ms", it.SubItems[1].Text));
    }

    [Fact]
    public void Detect_WrongCodeOrDeadNav_ShowsTheReason()
    {
        var f = Open();
        Detect(f, "99999");
        Assert.Contains("安全码错误", Status(f));
        Kit.Until(() => Kit.BoxSaid("安全码错误"), 5000, "popup");
        // The port from FreePort has already been released, so nothing listens there and detection
        // reports a network failure.
        Kit.Get<TextBox>(f, "_nav").Text = "127.0.0.1:" + Kit.FreePort();
        Kit.Click(f, "开始识别");
        Kit.Until(() => Status(f).Contains("网络连接失败"), 15000, "network error");
    }

    [Fact]
    public void Login_Success_WrongPassword_AndSecondFactor()
    {
        var f = Open();
        Detect(f);
        Login(f, "demo01", "nope");
        Assert.Contains("账号或密码错误", Status(f));
        Kit.Until(() => Kit.BoxSaid("账号或密码错误"), 5000, "popup");
        Assert.False(PkHub.LoggedIn);

        Login(f, "demo01", "pass123");
        Assert.Equal("demo01", PkHub.ActiveAccount);
        Assert.Equal("pass123", PkHub.Active.Pw);
        // The saved password is protected, not plain Base64; a new window reads it back, and reads
        // a file from before (plain Base64) as well.
        string cfg = Path.Combine(Cfg.BaseDir, "pankou.cfg"), plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("pass123"));
        Assert.NotEqual(plain, File.ReadAllLines(cfg)[3]);
        Assert.Equal("pass123", Kit.Get<TextBox>(Open(), "_pw").Text);
        // Writes a four-line config whose fourth line, index 3, holds the password as plain
        // Base64.
        File.WriteAllLines(cfg, new[] { "", "", "demo01", plain });
        Assert.Equal("pass123", Kit.Get<TextBox>(Open(), "_pw").Text);
        Assert.Equal("10000.00", Kit.Get<Label[]>(f, "_iv")[1].Text);
        Assert.Equal(new[] { "demo01" }, Kit.Get<FlowLayoutPanel>(f, "_tabAccts").Controls.Cast<Control>().Select(c => c.Text));

        Login(f, "demo02", "pass456");
        Assert.Contains("需要二次验证码", Status(f));
        // The attempt without a code adds no session, so only demo01's session exists.
        Assert.Single(PkHub.Sessions);
        Login(f, "demo02", "pass456", "246810");
        Assert.Equal("demo02", PkHub.ActiveAccount);
    }

    [Fact]
    public void TwoAccounts_SwitchByButton_LogoutKeepsTheOther()
    {
        var f = Open();
        Detect(f);
        Login(f, "demo01", "pass123");
        Login(f, "demo03", "pass789");
        Assert.Equal(2, PkHub.Sessions.Count);
        Assert.Equal("demo03", PkHub.ActiveAccount);
        // Clicking an account tab switches the active account at once; the account refresh that
        // follows completes later.
        Kit.Find<Button>(Kit.Get<FlowLayoutPanel>(f, "_tabAccts"), "demo01").PerformClick();
        Assert.Equal("demo01", PkHub.ActiveAccount);
        Kit.Until(() => Status(f).Contains("账户信息已刷新"));
        // Logging out the active account leaves demo03 active and shows it in the window title.
        Kit.Click(f, "退出当前账号");
        Assert.Equal("demo03", PkHub.ActiveAccount);
        Assert.Contains("当前：demo03", f.Text);

        // Closing the window with an account still logged in stops its 15-second tick.
        var timer = Kit.Get<Timer>(f, "_timer");
        // The timer is started by hand because Open stopped it.
        timer.Start();
        f.Close();
        Assert.False(timer.Enabled);
    }

    [Fact]
    public void Refresh_Account_AutoTick_SettledBets_AndOdds()
    {
        var f = Open();
        Detect(f);
        Login(f, "demo03", "pass789");
        var iv = Kit.Get<Label[]>(f, "_iv");

        // A bet placed on the site shows up in the open count on 刷新账户, then settles at the close.
        var ses = PkHub.Session;
        // Waiting for an open draw first ensures the bet does not land in the closing window.
        SiteFixture.WaitOpen(ses);
        // Two items of 10 each are placed, which gives the expected open count of 2 and total of
        // 20.00.
        string res = ses.PlaceRealBet("JND282", "A", new[] { "DX1", "HZ5" }, new[] { "大", "和值4" }, 10m, null);
        Assert.Contains("\"ok\":true", res);
        // The draw id is read before the refresh so the settled row can be matched to it later.
        string draw = ses.CloseDraw;
        Kit.Click(f, "刷新账户");
        Kit.Until(() => iv[5].Text == "2 注", 10000, "open count");
        Assert.Equal("20.00", iv[6].Text);

        // The 15-second tick refreshes by itself.
        iv[7].Text = "-";
        // Setting label 7 to "-" first makes any refresh visible; the tick is called through
        // reflection because the timer is stopped.
        Kit.Call(Kit.Get<Timer>(f, "_timer"), "OnTick", EventArgs.Empty);
        Kit.Until(() => iv[7].Text != "-", 10000, "auto refresh");

        // Waits until 300 ms past CloseTs, so the draw has closed before the profit refresh.
        Kit.Until(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > ses.CloseTs + 300, 15000, "draw close");
        Kit.Click(f, "刷新今日盈亏");
        Kit.Until(() => List(f, "_bets").Items.Count == 2, 10000, "settled rows");
        var row = List(f, "_bets").Items[0];
        Assert.Equal(draw, row.Text);
        // The bet column reads the choice, "@", then the odds from GetOddsByMid; the profit has a
        // sign and two decimals.
        Assert.Equal("大@" + ses.GetOddsByMid("DX", "JND282")["DX1"], row.SubItems[1].Text);
        Assert.Matches(@"^[+-]\d+\.\d\d$", row.SubItems[3].Text);

        Kit.Click(f, "刷新实时赔率");
        Kit.Until(() => Status(f).Contains("实时"), 10000, "odds");
        var odds = List(f, "_odds");
        var big = odds.Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == "大");
        string bigOdds = big.SubItems[2].Text;
        Assert.Equal("1.5%", big.SubItems[3].Text);
        Assert.Equal("2.071", big.SubItems[4].Text);   // 2.0 规则：(1 - 0.12) / 0.425
        Assert.EndsWith("%", big.SubItems[5].Text);
        Assert.Contains(odds.Items.Cast<ListViewItem>(), i => i.SubItems[1].Text == "二字定位(100项)");
        Assert.True(List(f, "_rebates").Items.Count > 10);

        // A rule change re-renders from the cache and asks the other lottery type only on refresh.
        Kit.Get<ComboBox>(f, "_cbRule").SelectedIndex = 1;
        // Changing the rule may re-render from the cache or fetch live odds, and either status is
        // accepted.
        Kit.Until(() => Status(f).Contains("缓存") || Status(f).Contains("实时 "), 10000, "rule change");
        Kit.Click(f, "刷新实时赔率");
        Kit.Until(() => Status(f).Contains("加拿大网盘") && Status(f).Contains("实时"), 10000, "web odds");
        // The odds fetched for the other lottery type differ from the first set.
        Assert.NotEqual(bigOdds, odds.Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == "大").SubItems[2].Text);
        // Switching to pan index 2 re-renders from the cache, and the status names C盘.
        Kit.Get<ComboBox>(f, "_cbPan").SelectedIndex = 2;
        Kit.Until(() => Status(f).Contains("C盘") && Status(f).Contains("缓存"), 10000, "pan change");
        Assert.Equal("0.9%", odds.Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == "大").SubItems[3].Text);
    }

    [Fact]
    public void PanView_OpensRouteWithTheSessionCookies()
    {
        var f = Open();
        Detect(f);
        Login(f, "demo01", "pass123");
        Kit.Click(f, "盘内查看");
        var pv = Application.OpenForms.OfType<PanViewForm>().Single();
        var wv = Kit.Get<WebView2>(pv, "_wv");
        Kit.Until(() => wv.Text.Contains("加载"), 10000, "page load");
        Assert.Contains(PkHub.Route + "/Home/Index", wv.Text);
        Assert.Contains("加载成功 200", wv.Text);
        // Developer tools are turned off in the page view.
        Assert.False(wv.CoreWebView2.Settings.AreDevToolsEnabled);

        // Ten idle minutes hide and suspend the page (a visible one cannot be); a click wakes it.
        Kit.Set(pv, "_lastActive", DateTime.Now.AddMinutes(-11));
        // An idle time of eleven minutes is past the ten-minute limit, and the idle tick is
        // invoked directly.
        Kit.Call(Kit.Get<Timer>(pv, "_idleTimer"), "OnTick", EventArgs.Empty);
        Kit.Until(() => pv.Text.Contains("空闲已休眠"), 5000, "suspend");
        Assert.False(wv.Visible);
        // A click shows the page again and removes the suspend note from the title.
        Kit.Call(pv, "OnClick", EventArgs.Empty);
        Assert.True(wv.Visible);
        Assert.DoesNotContain("休眠", pv.Text);
    }

    [Fact]
    public void Watchdog_LogsInAgainAfterSiteRestart_AndNoteReachesStatus()
    {
        // A separate server on its own port lets this test restart it without touching the shared
        // fixture server.
        int port = Kit.FreePort();
        string args = "--port " + port + " --code 12345 --account demo01:pass123";
        var p = Kit.Stub("pksite/pksite.py", args);
        try
        {
            var f = Open();
            Kit.Get<TextBox>(f, "_nav").Text = "127.0.0.1:" + port;
            Kit.Get<TextBox>(f, "_code").Text = "12345";
            Kit.Click(f, "开始识别");
            Kit.Until(() => Status(f).Contains("测速完成"));
            Login(f, "demo01", "pass123");
            Kit.Stop(p);
            p = Kit.Stub("pksite/pksite.py", args);
            // The restarted server has lost the old login, so a balance request on the existing
            // session returns null.
            Assert.Null(PkHub.Session.GetBalance());

            // The watchdog tick is called directly because the test kit keeps the watchdog timer
            // from running on its own.
            Kit.Call(typeof(PkHub), "WdogTick");
            Assert.NotNull(PkHub.Session.GetBalance());
            Assert.Contains("demo01 已自动重新登录", PkHub.ReloginNote);
            // With _autoInfo unchecked, the window tick still posts ReloginNote to the status
            // label.
            Kit.Get<CheckBox>(f, "_autoInfo").Checked = false;
            Kit.Call(Kit.Get<Timer>(f, "_timer"), "OnTick", EventArgs.Empty);
            Assert.Contains("已自动重新登录", Status(f));
        }
        finally { Kit.Stop(p); }
    }

    [Fact]
    public void AllowBetSwitch_PersistsInPankouCfg()
    {
        var f = Open();
        var ck = Kit.Get<CheckBox>(f, "_ckAllowBet");
        // After CleanBaseDir has removed the files, the switch starts checked.
        Assert.True(ck.Checked);
        ck.Checked = false;
        // Unchecking the box immediately writes 0 to line index 8 of pankou.cfg.
        Assert.Equal("0", File.ReadAllLines(Path.Combine(Cfg.BaseDir, "pankou.cfg"))[8]);
        Kit.Set(typeof(PkHub), "_allowBetInit", false);
        Assert.False(PkHub.AllowBet);
        f.Dispose();
        // A new window reads the saved 0 and shows the switch unchecked.
        Assert.False(Kit.Get<CheckBox>(Open(), "_ckAllowBet").Checked);
    }
}
