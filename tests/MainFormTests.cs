/*
 * Runs MainForm with its page folder mapped into the WebView2 control, hands it JSON messages as
 * if the page had posted them, and reads the replies the form posts back. Each reply is matched by
 * its leading key and request id. The fixture adds a draw-history service and unpacks the web.zip
 * resource into a temporary folder. The betting site that PkSession logs in to comes from the
 * SiteFixture base through its Nav address. PkHub keeps sessions and flags in static state and
 * forms outlive a test, so each test resets PkHub, the base directory and the recorded boxes
 * first, and disposes every open form afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>The betting-site and draw-history stand-ins, and the dashboard folder unpacked from the built web.zip.</summary>
public class MainFixture : SiteFixture
{
    public readonly string UiDir = Path.Combine(Path.GetTempPath(), "jnd28-ui-" + Guid.NewGuid().ToString("N"));
    readonly Process _hist;
    public MainFixture()
    {
        int port = Kit.FreePort();
        _hist = Kit.Stub("history/history_source.py", "--port " + port);
        Environment.SetEnvironmentVariable("JND28_HISTORY_URL", "http://127.0.0.1:" + port + "/jnd/new666.php");
        // The embedded web.zip holds the page, including index.html, which MainForm serves from
        // this folder under its virtual host.
        using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("web.zip"))
        using (var z = new ZipArchive(s)) z.ExtractToDirectory(UiDir);
    }
    /// <summary>
    /// Stops the history process before the base fixture cleans up its own part.
    /// </summary>
    public override void Dispose() { Kit.Stop(_hist); base.Dispose(); }
}

public class MainFormTests : IClassFixture<MainFixture>, IDisposable
{
    readonly MainFixture _fx;
    MainForm _f;
    WebView2 _wv;

    public MainFormTests(MainFixture fx)
    {
        _fx = fx;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Kit.CleanBaseDir();
        // PkHub is static, so sessions and the active account from one test would otherwise leak
        // into the next; AllowBet starts true because only one test turns real betting off.
        PkHub.Sessions.Clear(); PkHub.ActiveAccount = null; PkHub.InfoDirty = false; PkHub.AllowBet = true;
        Kit.CloseBoxes();
        lock (Kit.Boxes) Kit.Boxes.Clear();
    }
    /// <summary>
    /// Every open form is disposed, including PankouForm and dialogs that tests opened. Timers are
    /// stopped first so no tick runs on a disposed form. ToList takes a snapshot because disposing
    /// changes OpenForms while it is being walked.
    /// </summary>
    public void Dispose() { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) { Kit.StopTimers(f); f.Dispose(); } }

    void Open(double daysLeft = 30)
    {
        // The second argument is the licence expiry in Unix milliseconds. For example, 1.5 days
        // adds 129600000 ms (36 h); a few milliseconds later the remainder reads as 1 day 11
        // hours, which is what the expiry test expects.
        _f = new MainForm(_fx.UiDir, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)(daysLeft * 86400000));
        // Stopped before Show so that the form's timers cannot change state or post messages while
        // the test asserts.
        Kit.StopTimers(_f);
        _f.Show();
        _wv = Kit.Get<WebView2>(_f, "_wv");
        // "加载" appears in both the success and the failure text of the control, so this waits for
        // the first navigation to finish either way.
        Kit.Until(() => _wv.CoreWebView2 != null && _wv.Text.Contains("加载"), 10000, "page load");
    }

    void Send(string json) { _wv.CoreWebView2.SimulateWebMessage(json); }
    /// <summary>
    /// Polls the posted messages for the (skip+1)-th one starting with the prefix. Putting the
    /// request id in the prefix keeps replies to other requests from matching.
    /// </summary>
    string Reply(string prefix, int skip = 0, int ms = 15000)
    {
        string r = null;
        Kit.Until(() => (r = _wv.CoreWebView2.PostedMessages().Where(m => m.StartsWith(prefix)).Skip(skip).FirstOrDefault()) != null, ms, prefix);
        return r;
    }

    PkSession Member(string acc, string pw)
    {
        var s = new PkSession();
        // Login must answer "OK", so these accounts never need a second factor; the session is
        // then registered in PkHub and becomes its Active entry.
        Assert.Equal("OK", s.Login("http://" + _fx.Nav + "/line2", acc, pw, ""));
        PkHub.SetLogin(s, "站点1");
        PkHub.Active.Pw = pw;
        return s;
    }

    /// <summary>
    /// Checks four things: the page from the mapped host loads with status 200, context menus are
    /// off, navigation to any other host is cancelled with Source unchanged, and a new-window
    /// request is marked handled.
    /// </summary>
    [Fact]
    public void Page_LoadsFromTheMappedFolder_OtherAddressesAreCancelled_NewWindowsHandled()
    {
        Open();
        Assert.Contains("https://jnd28app.local/index.html", _wv.Text);
        Assert.Contains("加载成功 200", _wv.Text);
        Assert.True(File.Exists(Path.Combine(_fx.UiDir, "index.html")));
        Assert.False(_wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled);

        _wv.CoreWebView2.Navigate("https://evil.example/");
        Assert.Contains("导航已取消", _wv.Text);
        Assert.StartsWith("https://jnd28app.local/", _wv.CoreWebView2.Source);

        // An event cannot be raised from outside its class, so the test reads the private delegate
        // field behind the field-like event and invokes it directly.
        var h = (EventHandler<CoreWebView2NewWindowRequestedEventArgs>)typeof(CoreWebView2).GetField("NewWindowRequested", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_wv.CoreWebView2);
        var a = new CoreWebView2NewWindowRequestedEventArgs("about:blank");
        h(_wv.CoreWebView2, a);
        Assert.True(a.Handled);
    }

    // The page's own script under Node with a bare document; what it posts at load and on 查询 is
    // handed to MainForm as WebView2 hands it (WebMessageAsJson is the JSON of the posted value).
    [Fact]
    public void PageScript_ItsLoadAndHistoryMessagesAreAnswered()
    {
        string js = Path.Combine(_fx.UiDir, "page-test.js");
        // Evaluates the first script block of index.html with a fake document, localStorage and
        // webview, clicks the history button, and prints each posted value as the JSON string that
        // WebView2 would deliver.
        File.WriteAllText(js, @"
const html = require('fs').readFileSync(process.argv[2], 'utf8'), els = {}, posted = [];
global.document = { getElementById: id => els[id] || (els[id] = { value: '' }) };
global.localStorage = { getItem: () => null, setItem: () => {} };
global.window = { addEventListener: () => {}, chrome: { webview: { postMessage: v => posted.push(JSON.stringify(v)), addEventListener: () => {} } } };
eval(html.split('<script>')[1].split('</script>')[0]);
els.btnHist.onclick();
console.log(posted.join('\n'));");
        var p = Process.Start(new ProcessStartInfo("node", "\"" + js + "\" \"" + Path.Combine(_fx.UiDir, "index.html") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        string[] sent = p.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Four messages are expected: three sent at load (build, state, info) and one from the
        // history click, carrying ids 1 to 4.
        Assert.Equal(4, sent.Length);

        Open();
        foreach (string m in sent) Send(m);
        Assert.Contains("\"build\":", Reply("{\"__pkBuild\":1,"));
        Assert.Contains("\"loggedIn\":false", Reply("{\"__pkState\":2,"));
        Assert.Contains("\"loggedIn\":false", Reply("{\"__pkInfo\":3,"));
        Assert.Contains("\"ok\":true", Reply("{\"__history\":4,"));
    }

    [Fact]
    public void HistoryRequest_RowsFromTheSource_AndMalformedDateRefused()
    {
        Open();
        // The start and end use a space and a "T" separator, and both forms must be accepted.
        Send("{\"__historyReq\":41,\"start\":\"2026-12-15 10:00\",\"end\":\"2026-12-15T11:00\",\"page\":1}");
        string r = Reply("{\"__history\":41,");
        Assert.Contains("\"ok\":true", r);
        Assert.Contains("\"draw_date\":\"2026-12-15 10:58:00\"", r);   // closes every 210 s
        Assert.Contains("\"page\":1,\"totalPages\":1}", r);
        // With one close every 210 s, an hour holds 17 draws (3600 / 210 ≈ 17.1), so the single
        // page has 17 rows.
        Assert.Equal(17, r.Split(new[] { "\"draw_number\"" }, StringSplitOptions.None).Length - 1);

        Send("{\"__historyReq\":42,\"start\":\"15/12/2026\",\"end\":\"2026-12-15 11:00\",\"page\":1}");
        // A day/month/year start must get exactly this error reply, with no rows.
        Assert.Equal("{\"__history\":42,\"ok\":false,\"error\":\"start/end 参数缺失或格式错误\"}", Reply("{\"__history\":42,"));
    }

    [Fact]
    public void AccountMessages_StateInfoCachedForcedSwitchAndRefresh()
    {
        Open();
        Send("{\"__pkState\":1}");
        Assert.Contains("\"loggedIn\":false", Reply("{\"__pkState\":1,"));
        Member("demo01", "pass123");
        var s3 = Member("demo03", "pass789");
        // Skip 1 passes over the push from the first login: the later login, demo03, is the one
        // that becomes active.
        Assert.Contains("\"account\":\"demo03\"", Reply("{\"__pkInfoPush\":1,", 1));

        Send("{\"__pkState\":2}");
        Assert.Contains("\"loggedIn\":true,\"account\":\"demo03\"", Reply("{\"__pkState\":2,"));
        Send("{\"__pkInfo\":3}");
        Assert.Contains("\"balance\":\"-\"", Reply("{\"__pkInfo\":3,"));

        SiteFixture.WaitOpen(s3);
        // Extracts the open-bet count from an info reply so it can be compared before and after a
        // bet.
        Func<string, int> open = m => int.Parse(System.Text.RegularExpressions.Regex.Match(m, "\"openCnt\":(\\d+)").Groups[1].Value);
        Send("{\"__pkInfoF\":4}");
        int before = open(Reply("{\"__pkInfo\":4,"));
        // The bet goes straight to the site and bypasses the page, so only a refetch can reveal
        // it.
        Assert.Contains("\"ok\":true", s3.PlaceRealBet("JND282", "A", new[] { "DX2" }, new[] { "小" }, 7m, null));
        Send("{\"__pkInfoF\":5}");
        Assert.Equal(before, open(Reply("{\"__pkInfo\":5,")));     // within 8 s: the cached values
        // With force set, the cache is bypassed and the count rises by one for the bet just
        // placed.
        Send("{\"__pkInfoF\":6,\"force\":1}");
        Assert.Equal(before + 1, open(Reply("{\"__pkInfo\":6,")));

        // Counting the pushes so far makes the reply to the switch the next push, found with skip
        // = pushes; the refresh must then produce one more.
        int pushes = _wv.CoreWebView2.PostedMessages().Count(m => m.StartsWith("{\"__pkInfoPush\":1,"));
        Send("{\"__pkSwitch\":\"demo01\"}");
        Assert.Equal("demo01", PkHub.ActiveAccount);
        Assert.Contains("\"account\":\"demo01\"", Reply("{\"__pkInfoPush\":1,", pushes));
        Send("{\"__pkRefresh\":7}");
        Reply("{\"__pkInfoPush\":1,", pushes + 1);
    }

    [Fact]
    public void Odds_ForALoggedInAccount_UnknownTypeRefused()
    {
        Open();
        Member("demo01", "pass123");
        Send("{\"__pkOdds\":8,\"lt\":\"JND282\",\"pan\":\"A\",\"acct\":\"demo01\"}");
        string r = Reply("{\"__pkOdds\":8,");
        Assert.Contains("\"ok\":true", r);
        Assert.Contains("\"DX1\":\"", r);
        Assert.Contains("\"B1LM_DA\":\"", r);
        // Rebates come back with the odds, one row per play with six cells as strings.
        Assert.Contains("\"rebates\":{\"大小\":[\"1.5\",\"1.2\",\"0.9\",\"0.0\",\"50000\",\"200000\"]", r);
        // CloseDraw is filled in the background after the first odds request; waiting for it lets
        // the next reply be compared with a known draw.
        Kit.Until(() => PkHub.Session.CloseDraw != "", 5000, "close refresh");
        Send("{\"__pkOdds\":9,\"lt\":\"JND28WEB\",\"acct\":\"demo01\"}");
        string r2 = Reply("{\"__pkOdds\":9,");
        Assert.Contains("\"sealLead\":2,", r2);
        Assert.Contains("\"closeDraw\":\"" + PkHub.Session.CloseDraw + "\"", r2);
        Send("{\"__pkOdds\":10,\"lt\":\"XYZ\",\"acct\":\"demo01\"}");
        // An unknown lottery type gets a bare ok:false with no message.
        Assert.Equal("{\"__pkOdds\":10,\"ok\":false}", Reply("{\"__pkOdds\":10,"));
    }

    [Fact]
    public void Bet_PlacedOnTheSite_AndEachRefusalHasItsMessage()
    {
        Open();
        Send("{\"__pkBet\":20,\"lt\":\"JND282\",\"pan\":\"A\",\"keys\":\"DX1\",\"names\":\"大\",\"unit\":10}");
        // Without any login the bet is refused before anything is sent.
        Assert.Contains("盘口未登录", Reply("{\"__pkBet\":20,"));
        var s = Member("demo01", "pass123");
        SiteFixture.WaitOpen(s);
        // The amounts list overrides the unit of 10 bet by bet, so the total is 5 + 12 = 17.00,
        // and the site then shows two open bets.
        Send("{\"__pkBet\":21,\"lt\":\"JND282\",\"pan\":\"B\",\"keys\":\"DX1,HZ5\",\"names\":\"大,和值4\",\"unit\":10,\"amounts\":\"5,12\",\"acct\":\"demo01\"}");
        string ok = Reply("{\"__pkBet\":21,");
        Assert.True(ok.Contains("\"ok\":true"), ok);
        Assert.Contains("共 17.00", ok);
        string bal; int tc, oc; string tb, tp, ob;
        s.GetSummary(out bal, out tc, out tb, out tp, out oc, out ob);
        Assert.Equal(2, oc);

        Action<int, string, string> refused = (id, body, msg) =>
        {
            Send("{\"__pkBet\":" + id + "," + body);
            string r = Reply("{\"__pkBet\":" + id + ",");
            Assert.Contains("\"ok\":false", r);
            Assert.Contains(msg, r);
        };
        refused(22, "\"lt\":\"JND282\",\"pan\":\"A\",\"keys\":\"DX1\",\"names\":\"大\",\"unit\":10,\"acct\":\"nobody\"}", "会员 nobody 未登录");
        refused(23, "\"lt\":\"PK10\",\"pan\":\"A\",\"keys\":\"DX1\",\"names\":\"大\",\"unit\":10}", "未知玩法 PK10");
        // 50001 is one above the 50000 cap; request 25 fails the same range with a 0 inside the
        // amounts list.
        refused(24, "\"lt\":\"JND282\",\"pan\":\"A\",\"keys\":\"DX1\",\"names\":\"大\",\"unit\":50001}", "单注金额须为 1-50000");
        refused(25, "\"lt\":\"JND282\",\"pan\":\"A\",\"keys\":\"DX1,DX2\",\"names\":\"大,小\",\"unit\":10,\"amounts\":\"5,0\"}", "单注金额须为 1-50000");
        refused(26, "\"lt\":\"JND282\",\"pan\":\"A\",\"keys\":\"HZ29\",\"names\":\"x\",\"unit\":10}", "投注玩法键不合法");
        PkHub.AllowBet = false;
        refused(27, "\"lt\":\"JND282\",\"pan\":\"A\",\"keys\":\"DX1\",\"names\":\"大\",\"unit\":10}", "允许面板真实投注");
        // The open count still being 2 shows that none of the six refused bets reached the site.
        s.GetSummary(out bal, out tc, out tb, out tp, out oc, out ob);
        Assert.Equal(2, oc);
    }

    [Fact]
    public void Bet_TimesOutAfter8Seconds_AndCountsForTheAccount()
    {
        Open();
        // The listener accepts connections but never answers, so every request to it runs into its
        // timeout.
        var stall = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);   // accepts, never answers
        stall.Start();
        try
        {
            // Account and Route are set directly without a login, so the session points at the
            // silent listener.
            var s = new PkSession { Account = "slow01", Route = "http://" + stall.LocalEndpoint };
            PkHub.SetLogin(s, "站点1");
            PkHub.Active.Pw = "pw";
            var sw = Stopwatch.StartNew();
            Send("{\"__pkBet\":28,\"lt\":\"JND282\",\"pan\":\"A\",\"keys\":\"DX1\",\"names\":\"大\",\"unit\":10,\"acct\":\"slow01\"}");
            // The draw lookup at the start of PlaceRealBet stalls and gives up after 8 s, so the
            // bet request itself is never sent. That is why the elapsed time falls near 8 s and
            // not 16.
            Assert.Contains("盘口响应超时（8秒无响应）", Reply("{\"__pkBet\":28,", 0, 20000));
            Assert.InRange(sw.ElapsedMilliseconds, 7500, 12000);
            // The timeout counts against the account: its timeout streak rises to 1.
            Assert.Equal(1, PkHub.Active.BetTimeoutStreak);
        }
        finally { stall.Stop(); }
    }

    [Fact]
    public void OpenBetsAndReconciliation()
    {
        Open();
        Send("{\"__pkOpenBets\":30}");
        // With no member logged in, the open-bets request gets a bare ok:false.
        Assert.Equal("{\"__pkOpenBets\":30,\"ok\":false}", Reply("{\"__pkOpenBets\":30,"));
        var s = Member("demo03", "pass789");
        SiteFixture.WaitOpen(s);
        Assert.Contains("\"ok\":true", s.PlaceRealBet("JND282", "A", new[] { "SB1" }, new[] { "红波" }, 3m, null));
        Send("{\"__pkOpenBets\":31}");
        string r = Reply("{\"__pkOpenBets\":31,");
        Assert.Contains("\"ok\":true", r);
        Assert.Contains("[\"" + s.CloseDraw + "\",\"红波@", r);
        Send("{\"__pkRecon\":32,\"acct\":\"demo03\"}");
        string rc = Reply("{\"__pkRecon\":32,");
        // Reconciliation returns the account's open rows, led by the draw just bet on, together
        // with a settled list.
        Assert.Contains("\"ok\":true,\"open\":[[\"" + s.CloseDraw + "\",\"红波@", rc);
        Assert.Contains("\"settled\":[", rc);
        Send("{\"__pkRecon\":33,\"acct\":\"nobody\"}");
        Assert.Equal("{\"__pkRecon\":33,\"ok\":false}", Reply("{\"__pkRecon\":33,"));
    }

    [Fact]
    public void SimTotals_SetPkHub_AndThePankouLabelShowsThem()
    {
        Open();
        // A single message carries every total; the test checks that PkHub takes the real stake
        // and P&L from it.
        Send("{\"__simTotals\":1,\"stake\":15,\"pnl\":-5.5,\"simStake\":0,\"simPnl\":0,\"realStake\":15,\"realPnl\":-5.5,\"todaySimPnl\":0,\"todayRealPnl\":-5.5,\"todaySimStake\":0,\"todayRealStake\":15}");
        Assert.Equal(15, PkHub.RealStake);
        Assert.Equal(-5.5, PkHub.TodayRealPnl);
        Assert.Equal(15, PkHub.TodayRealStake);
        var pk = new PankouForm(CoreWebView2Environment.CreateAsync(null, null, null).Result);
        pk.Show();
        // Invoking the timer's OnTick directly refreshes the label without waiting for the
        // interval; 15 and -5.5 are shown as 投15.00 and 盈-5.50.
        Kit.Call(Kit.Get<System.Windows.Forms.Timer>(pk, "_timer"), "OnTick", EventArgs.Empty);
        Assert.Contains("真实 投15.00 盈-5.50", Kit.Get<Label>(pk, "_simLbl").Text);
    }

    [Fact]
    public void OpenPankou_Update_AndRollbackReachTheirHandlers()
    {
        Open();
        Send("{\"__pkOpen\":1}");
        // Exactly one PankouForm must be open after the open request.
        Assert.Single(Application.OpenForms.OfType<PankouForm>());
        string dead = "http://127.0.0.1:" + Kit.FreePort();
        string u = Environment.GetEnvironmentVariable("JND28_UPDATE_URL"), rb = Environment.GetEnvironmentVariable("JND28_ROLLBACK_URL");
        // Both addresses point at an unused port so each handler must end in its failure message;
        // the finally block restores them because environment variables are process-wide.
        Environment.SetEnvironmentVariable("JND28_UPDATE_URL", dead + "/update/version.json");
        Environment.SetEnvironmentVariable("JND28_ROLLBACK_URL", dead + "/api/rollback");
        try
        {
            Send("{\"__doUpdate\":1}");
            Kit.Until(() => Kit.BoxSaid("检查更新失败"), 10000, "update message");
            Send("{\"__doRollback\":1}");
            Kit.Until(() => Kit.BoxSaid("回滚失败"), 10000, "rollback message");
        }
        finally { Environment.SetEnvironmentVariable("JND28_UPDATE_URL", u); Environment.SetEnvironmentVariable("JND28_ROLLBACK_URL", rb); }
    }

    [Fact]
    public void ScriptErrorsAndUnmatchedMessagesAreLogged()
    {
        Open();
        // Page errors arrive as JSON strings. An "ERR" text marks the title with ⚠ and is appended
        // to js-error.log.
        Send("\"ERR boom @index.html:3\"");
        Kit.Until(() => _f.Text.StartsWith("⚠"), 5000, "title marker");
        Assert.Contains("ERR boom", File.ReadAllText(Path.Combine(Cfg.BaseDir, "js-error.log")));
        Send("\"REJ nope\"");
        Application.DoEvents();
        // The "REJ" text must not add a second ⚠ to the title, so the marker count stays at one.
        Assert.Equal(1, _f.Text.Split('⚠').Length - 1);
        Send("\"hello page\"");
        // Any other string is written to log.txt with the prefix "page: ".
        Assert.Contains("page: hello page", File.ReadAllText(Path.Combine(Cfg.BaseDir, "log.txt")));
    }

    [Fact]
    public void ExpiryBar_UnderThreeDays_AndCloseChoiceAskedOnceAndRemembered()
    {
        Open(10);
        // With 10 days left there is no expiry bar at all; it appears only under three days.
        Assert.Null(Kit.Get<Label>(_f, "_expBar"));
        _f.Dispose();
        Open(1.5);
        Assert.Contains("授权即将到期", Kit.Get<Label>(_f, "_expBar").Text);
        Assert.Contains("剩余 1 天 11 小时", Kit.Get<Label>(_f, "_expBar").Text);
        Assert.StartsWith("【即将到期】", _f.Text);

        int asked = 0;
        var t = new System.Windows.Forms.Timer { Interval = 50 };
        // Polls for the close dialog by its title, ticks its remember box and picks the tray,
        // counting how often it is shown.
        t.Tick += delegate
        {
            var d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "极光PC28合集系统 — 关闭");
            if (d == null) return;
            asked++;
            Kit.All(d).OfType<CheckBox>().First().Checked = true;
            Kit.Click(d, "最小化到托盘");
        };
        t.Start();
        // Without a window manager (Xvfb) the minimize that hides into the tray may not take effect:
        // the close is cancelled and the tray requested either way.
        _f.Close();
        Kit.Until(() => asked == 1 && !_f.IsDisposed && (!_f.Visible || Kit.Get<bool>(_f, "_toTray")), 5000, "tray");
        Assert.Equal("tray", File.ReadAllText(Path.Combine(Cfg.BaseDir, "closeopt.txt")));
        // Resetting the flag makes the second close prove the tray path again, now without the
        // dialog, because the choice was saved to closeopt.txt.
        Kit.Set(_f, "_toTray", false);
        _f.Close();
        Kit.Until(() => !_f.Visible || Kit.Get<bool>(_f, "_toTray"), 5000, "tray again");
        t.Stop();
        // The dialog must have been shown only once across both closes, and the form must still
        // exist.
        Assert.Equal(1, asked);
        Assert.False(_f.IsDisposed);
    }
}
