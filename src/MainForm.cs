/*
 * Hosts the dashboard page in a WebView2 control, served from the application folder through a
 * virtual host mapping, and answers the JSON messages the page posts. OnWebMessage tries its
 * patterns in a fixed order and dispatches each message. History requests go to an external HTTP
 * source, and the HTML reply is turned into JSON rows. Account, odds, open-bet, reconciliation and
 * bet requests go to PkHub entries and their PkSession, mostly on background tasks that marshal
 * the reply back through BeginInvoke. Each reply echoes the numeric id from its request so the
 * page can match it. Three UI timers drive the expiry bar, the account summary refresh and the
 * login heartbeat.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

class MainForm : Form
{
    // 历史开奖数据源（环境变量 JND28_HISTORY_URL 可改指）
    const string EXT_SOURCE = "http://203.0.113.10:6699/jnd/new666.php";
    // 共享 HttpClient，避免每次 new
    static readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient();

    readonly string _appDir;
    readonly WebView2 _wv;
    CoreWebView2Environment _env;
    NotifyIcon _tray;
    bool _trayHintShown;
    bool _forceExit;   // 托盘【退出】时设为 true
    /// <summary>
    /// Set only by OnFormClosing and consumed once by OnResize, so a minimize the user makes
    /// directly stays an ordinary minimize.
    /// </summary>
    bool _toTray;      // 再次唤起左上角关闭按钮：最小化 → 缩到托盘
    /// <summary>
    /// Kept apart from Text so UpdateExpBar can prefix a status marker every minute without markers
    /// piling up.
    /// </summary>
    string _titleBase = "";   // 标题基底（不含到期信息，到期提醒时换标题）

    PankouForm _pkForm;          // 独立「盘口登录」窗口
    readonly long _expTs;        // 授权到期(13位毫秒, UTC)
    Label _expBar;               // 顶部到期提醒条（≤3天才显示）
    System.Windows.Forms.Timer _expTimer;  // 每分钟刷新到期提醒条
    System.Windows.Forms.Timer _hbTimer;   // 每45秒上报心跳（查是否被顶号）
    /// <summary>
    /// _hbBusy stops a new heartbeat post from starting while a slow one is still running; _kicked
    /// makes OnKicked run only once and blocks later heartbeats.
    /// </summary>
    bool _hbBusy, _kicked;
    /// <summary>
    /// Keys must appear in exactly this order with no spaces. Groups 1–2 are always present, groups
    /// 3–8 form one optional block, and groups 9–10 are a nested optional pair inside it.
    /// </summary>
    static readonly Regex SimTotRe = new Regex("\"__simTotals\":1,\"stake\":([\\d.]+),\"pnl\":(-?[\\d.]+)(?:,\"simStake\":([\\d.]+),\"simPnl\":(-?[\\d.]+),\"realStake\":([\\d.]+),\"realPnl\":(-?[\\d.]+),\"todaySimPnl\":(-?[\\d.]+),\"todayRealPnl\":(-?[\\d.]+)(?:,\"todaySimStake\":([\\d.]+),\"todayRealStake\":([\\d.]+))?)?", RegexOptions.Compiled);
    System.Windows.Forms.Timer _pkTimer;        // 导航栏账号/余额刷新
    bool _pkRefreshing;                          // 单次刷新互斥
    internal static MainForm Current;            // 盘口窗口也能触发同一次登录刷新

    // 把盘口账号信息推到页面导航栏（账号/线路/余额）
    void RefreshPkInfo()
    {
        // Runs on the UI thread (timer tick, window close, switch message), so only the network
        // call is moved off-thread.
        PkEntry en = PkHub.Active;
        // Skips silently when no account is active or an earlier refresh has not finished yet.
        if (en == null || _pkRefreshing) return;
        _pkRefreshing = true; PkSession ses = en.Session;
        // GetSummary is a blocking session call; its results are cached on the entry so later
        // __pkInfo requests can answer without a new fetch.
        Task.Run(delegate
        {
            bool fetched = false;
            try
            {
                string b, a, p, ob; int c, o;
                ses.GetSummary(out b, out c, out a, out p, out o, out ob);
                // Fields are written one by one without a lock, so a concurrent reader may briefly
                // see a mix of old and new values.
                en.Balance = b; en.TodayCnt = c; en.TodayBet = a; en.TodayPnl = p; en.OpenCnt = o; en.OpenBet = ob;
                en.InfoTime = DateTime.Now;
                fetched = true;
            }
            catch
            {
            }
            finally { _pkRefreshing = false; }
            // A failed fetch leaves the entry's previous values and InfoTime untouched and pushes
            // nothing.
            if (fetched) PushPkInfoToWeb(en);
        });
    }

    // 把账号信息【推送】给页面（Web 消息）
    internal static void PushPkInfoToWeb(PkEntry en)
    {
        // Current is null until a MainForm has been constructed; the method is static so other
        // windows can call it.
        MainForm f = Current;
        if (f == null || en == null) return;
        try
        {
            string[] all = PkHub.AccountList();
            StringBuilder sb = new StringBuilder();
            foreach (string a in all) { if (sb.Length > 0) sb.Append(','); sb.Append(JsonStr(a)); }
            // Builds a normal reply with id 0 and then renames the key, so the page treats it as
            // an unsolicited push. This depends on BuildPkInfoBody emitting "__pkInfo":0 text
            // exactly.
            string body = BuildPkInfoBody(0, en, sb.ToString()).Replace("\"__pkInfo\":0", "\"__pkInfoPush\":1");
            // Callers run on worker threads, and CoreWebView2 must be used on the UI thread, hence
            // BeginInvoke.
            f.BeginInvoke((Action)delegate
            {
                // Posting throws when CoreWebView2 is not yet created; the push is then dropped.
                try { f._wv.CoreWebView2.PostWebMessageAsJson(body); } catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// Splits on '&amp;' and on the first '='. A key without '=' maps to "", and a later duplicate
    /// key overwrites an earlier one. Example: "?a=1&amp;b=x+y" gives a → "1" and b → "x y"; '+' is
    /// replaced before unescaping, so an encoded %2B still becomes a literal plus.
    /// </summary>
    static Dictionary<string, string> ParseQuery(string query)
    {
        Dictionary<string, string> d = new Dictionary<string, string>();
        foreach (string kv in query.TrimStart('?').Split('&'))
        {
            if (kv.Length == 0) continue;
            int i = kv.IndexOf('=');
            string k = i < 0 ? kv : kv.Substring(0, i);
            string v = i < 0 ? "" : kv.Substring(i + 1);
            d[Uri.UnescapeDataString(k)] = Uri.UnescapeDataString(v.Replace("+", " "));
        }
        return d;
    }

    // 页 "2026-05-16 11:05" -> datetime-local 值 "2026-05-16T11:05"
    static string ToFormDt(string s)
    {
        // Accepts either a space or a 'T' between date and time and keeps only the date and HH:mm,
        // dropping seconds. Example: "yyyy-MM-dd HH:mm:ss" becomes "yyyy-MM-ddTHH:mm". Any other
        // shape returns "", which the history handler rejects.
        Match m = Regex.Match((s ?? "").Trim().Replace('T', ' '), @"^(\d{4}-\d{2}-\d{2}) (\d{2}:\d{2})");
        return m.Success ? m.Groups[1].Value + "T" + m.Groups[2].Value : "";
    }

    /// <summary>
    /// Escapes through CloudApi.Escape and wraps the result in quotes; null becomes "" (an empty
    /// JSON string). Example: a"b becomes "a\"b".
    /// </summary>
    static string JsonStr(string s) { return "\"" + CloudApi.Escape(s) + "\""; }
    // 账号信息消息体（余额/今日/未结/提示）
    static string BuildPkInfoBody(int iid, PkEntry en, string accountsJson)
    {
        // The request id is echoed first so the page can pair the reply. Missing string fields
        // become "-", counts are written as raw numbers, and time is "-" while InfoTime is still
        // DateTime.MinValue, meaning the summary was never fetched.
        return "{\"__pkInfo\":" + iid + ",\"loggedIn\":true,\"account\":" + JsonStr(en.Account ?? "")
            + ",\"route\":" + JsonStr(en.Route ?? "") + ",\"accounts\":[" + accountsJson + "]"
            + ",\"balance\":" + JsonStr(en.Balance ?? "-") + ",\"todayPnl\":" + JsonStr(en.TodayPnl ?? "-")
            + ",\"todayBet\":" + JsonStr(en.TodayBet ?? "-") + ",\"todayCnt\":" + en.TodayCnt
            + ",\"openCnt\":" + en.OpenCnt + ",\"openBet\":" + JsonStr(en.OpenBet ?? "-")
            + ",\"time\":" + JsonStr(en.InfoTime == DateTime.MinValue ? "-" : en.InfoTime.ToString("HH:mm:ss"))
            + ",\"note\":" + JsonStr(PkHub.NoteNow() ?? "") + "}";
    }

    static string RowsToJson(string html, int page)
    {
        // The total page count comes from a marker in the source HTML; when that marker is
        // missing, totalPages falls back to "1".
        Match pi = Regex.Match(html, @"表格：第 \d+/(\d+) 页");
        StringBuilder sb = new StringBuilder("{\"ok\":true,\"rows\":[");
        bool first = true;
        // Row groups are digit-only by the pattern, so they are appended into the JSON unquoted.
        // numbers and sorted_numbers are identical copies of the three values in source order.
        foreach (Match m in RowRe.Matches(html))
        {
            if (!first) sb.Append(',');
            first = false;
            string n1 = m.Groups[3].Value, n2 = m.Groups[4].Value, n3 = m.Groups[5].Value;
            sb.Append("{\"id\":").Append(m.Groups[1].Value)
              .Append(",\"draw_number\":").Append(m.Groups[1].Value)          // 历史开奖面板按 draw_number 匹配
              .Append(",\"draw_date\":\"").Append(m.Groups[2].Value).Append('"')
              .Append(",\"bonus_multiplier\":0,\"numbers\":[").Append(n1).Append(',').Append(n2).Append(',').Append(n3).Append("]")
              .Append(",\"sorted_numbers\":[").Append(n1).Append(',').Append(n2).Append(',').Append(n3).Append("]")
              .Append(",\"canada28_num1\":").Append(n1).Append(",\"canada28_num2\":").Append(n2).Append(",\"canada28_num3\":").Append(n3)
              .Append(",\"canada28_result\":").Append(m.Groups[6].Value).Append('}');
        }
        // page is the requested page echoed back, not a value read from the HTML.
        sb.Append("],\"page\":").Append(page).Append(",\"totalPages\":").Append(pi.Success ? pi.Groups[1].Value : "1").Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Group 1 is the draw id, group 2 the timestamp, groups 3–5 the three numbers and group 6 the
    /// result; one numeric column and two free-text columns are skipped. The tag layout is matched
    /// literally, so any attribute or extra whitespace in a row yields no rows rather than an
    /// error.
    /// </summary>
    static readonly Regex RowRe = new Regex(
        @"<tr><td>(\d+)</td><td>(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})</td><td>(\d+),(\d+),(\d+)</td><td>\d+</td><td>[^<]*</td><td>[^<]*</td><td>(\d+)</td>",
        RegexOptions.Compiled);
    /// <summary>
    /// Groups: request id, start, end, page. The four keys must be adjacent and in this order.
    /// </summary>
    static readonly Regex HistReqRe = new Regex("\"__historyReq\":(\\d+),\"start\":\"([^\"]*)\",\"end\":\"([^\"]*)\",\"page\":(\\d+)", RegexOptions.Compiled);
    static readonly Regex PkStateRe = new Regex("\"__pkState\":(\\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Groups: id, lt, pan (a single letter A–D), keys and names as comma lists, unit, and an
    /// optional comma list of per-key amounts in group 7.
    /// </summary>
    static readonly Regex PkBetRe = new Regex("\"__pkBet\":(\\d+),\"lt\":\"([A-Za-z0-9]+)\",\"pan\":\"([A-D])\",\"keys\":\"([^\"]*)\",\"names\":\"([^\"]*)\",\"unit\":([\\d.]+)(?:,\"amounts\":\"([^\"]*)\")?", RegexOptions.Compiled);
    /// <summary>
    /// Anchored whitelist applied to each bet key. Example: "HZ1" through "HZ28" match, while "HZ0"
    /// and "HZ29" do not.
    /// </summary>
    static readonly Regex PkKeyRe = new Regex(@"^(HZ([1-9]|1\d|2[0-8])|DX[12]|DS[34]|ZH([7-9]|10)|SB[1-3]|JDX[56]|BZ4|B[123](LM_(DA|X|D|S)|QH\d)|LHH_(L|H|HE))$", RegexOptions.Compiled);
    /// <summary>
    /// pan and acct are optional, so groups 3 and 4 may be unsuccessful; the handler reads acct
    /// only when group 4 succeeded.
    /// </summary>
    static readonly Regex PkOddsRe = new Regex("\"__pkOdds\":(\\d+),\"lt\":\"([A-Za-z0-9]+)\"(?:,\"pan\":\"([A-D])\")?(?:,\"acct\":\"([^\"]*)\")?", RegexOptions.Compiled);
    static readonly Regex PkSwitchRe = new Regex("\"__pkSwitch\":\"([^\"]*)\"", RegexOptions.Compiled);
    static readonly Regex PkInfoRe = new Regex("\"__pkInfo\":(\\d+)", RegexOptions.Compiled);
    static readonly Regex PkInfoFreshRe = new Regex("\"__pkInfoF\":(\\d+)", RegexOptions.Compiled);
    static readonly Regex PkRefreshRe = new Regex("\"__pkRefresh\":(\\d+)", RegexOptions.Compiled);
    static readonly Regex PkBuildRe = new Regex("\"__pkBuild\":(\\d+)", RegexOptions.Compiled);
    static readonly Regex PkOpenBetsRe = new Regex("\"__pkOpenBets\":(\\d+)", RegexOptions.Compiled);
    static readonly Regex PkReconRe = new Regex("\"__pkRecon\":(\\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Searched anywhere in the message, so the first "acct" field in the text wins.
    /// </summary>
    static readonly Regex PkAcctRe = new Regex("\"acct\":\"([^\"]*)\"", RegexOptions.Compiled);

    public MainForm(string appDir, long expTs)
    {
        _appDir = appDir;
        _expTs = expTs;
        if (AppIcon.Value != null) Icon = AppIcon.Value;
        // With key-only login and no account name, the title shows a label built from the key's
        // third dash-separated part when it has at least three parts.
        string acct = AuthSession.Account;
        if (string.IsNullOrEmpty(acct) && !string.IsNullOrEmpty(AuthSession.Key))
        {
            string[] ks = AuthSession.Key.Split('-');
            acct = ks.Length >= 3 ? ("密钥-" + ks[2]) : "密钥直登";
        }
        _titleBase = "极光PC28合集系统 " + Program.VERSION + " · 用户:" + (acct ?? "-") + " · 到期时间:" + Program.BjTime(expTs).ToString("yyyy-MM-dd HH:mm:ss");
        Text = _titleBase;
        Width = 1440; Height = 900;
        StartPosition = FormStartPosition.CenterScreen;
        _wv = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(_wv);

        // The bar exists only if less than three days (259,200,000 ms) remain at construction; it
        // is not added later if the window stays open past that point.
        if (expTs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < 3L * 24 * 3600 * 1000)
        {
            _expBar = new Label
            {
                Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Firebrick, ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold)
            };
            Controls.Add(_expBar);
            UpdateExpBar();
            // The minute timer keeps the countdown and the title marker current once the bar
            // exists.
            _expTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            _expTimer.Tick += (s, e) => UpdateExpBar();
            _expTimer.Start();
        }

        // WinForms timers tick on the UI thread, so RefreshPkInfo and Heartbeat can check their
        // busy flags without a lock before handing work to Task.Run.
        _pkTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        _pkTimer.Tick += (s, e) => RefreshPkInfo();
        _pkTimer.Start();

        _hbTimer = new System.Windows.Forms.Timer { Interval = 45000 };
        _hbTimer.Tick += (s, e) => Heartbeat();
        _hbTimer.Start();

        // Set before the WebView is initialised, so early pushes can reach a null CoreWebView2;
        // PushPkInfoToWeb swallows that.
        Current = this;

        // 托盘：再次唤起左上角关闭按钮后取消关闭并隐藏到托盘；右键退出/托盘「退出」真正退出
        _tray = new NotifyIcon { Icon = AppIcon.Value ?? SystemIcons.Application, Text = "极光PC28合集系统", Visible = false, ContextMenuStrip = new ContextMenuStrip() };
        _tray.ContextMenuStrip.Items.Add("显示主窗口", null, (s, e) => RestoreFromTray());
        // _forceExit makes OnFormClosing skip the tray/exit prompt and go straight to disposal.
        _tray.ContextMenuStrip.Items.Add("退出", null, (s, e) => { _forceExit = true; _tray.Visible = false; Close(); });
        _tray.DoubleClick += (s, e) => RestoreFromTray();

        // WebView2 setup is async and is deferred to the Load event, so the constructor returns
        // before the page exists.
        Load += OnLoad;
    }

    // 唤起：点左上角关闭按钮设最小化，随即缩到托盘（窗口本体不销毁，WebView2 保留，重新打开瞬间恢复）；
    // 托盘气泡提示只在第一次出，以后静默
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Acts only when the close handler asked for it; the flag is reset at once so a later
        // manual minimize does not hide the window.
        if (WindowState == FormWindowState.Minimized && _tray != null && _toTray)
        {
            _toTray = false;
            // Hiding rather than closing keeps the form and its WebView (and the page state) alive
            // for RestoreFromTray.
            Hide();
            _tray.Visible = true;
            if (!_trayHintShown)
            {
                _trayHintShown = true;
                try { _tray.ShowBalloonTip(2500, "极光PC28合集系统", "已最小化到系统托盘：双击托盘图标恢复窗口，右键可退出", ToolTipIcon.Info); } catch { }
            }
        }
    }

    private void RestoreFromTray()
    {
        // Show must come before setting Normal so the window is visible again before it is
        // un-minimized and activated.
        Show(); WindowState = FormWindowState.Normal; Activate();
        if (_tray != null) _tray.Visible = false;
    }

    // 点×：首次弹一次选择框（记得后永不再问）→ 要托盘=最小化进托盘+保持登录；要退出=关软件
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Applies only to a user-initiated close that is not already cancelled and not coming from
        // the tray Exit item; every other close reason goes straight to disposal.
        if (!e.Cancel && !_forceExit && e.CloseReason == CloseReason.UserClosing && _tray != null)
        {
            // An empty string means no saved choice, so the dialog is shown.
            string opt = CloseOpt.Load();
            if (opt == "")
            {
                CloseOptDialog.Result r = CloseOptDialog.Ask(this);
                // The choice is saved only when the user ticked remember and actually picked
                // something.
                if (r.Remember && r.Choice != "") CloseOpt.Save(r.Choice);
                opt = r.Choice;
            }
            // Cancels the close and minimizes; OnResize then sees _toTray and hides the window
            // into the tray.
            if (opt == "tray") { e.Cancel = true; _toTray = true; WindowState = FormWindowState.Minimized; return; }
            // A dismissed dialog (empty choice) cancels the close and leaves the window as it was.
            if (opt == "") { e.Cancel = true; return; }
            // 选「退出」：掉落到下面真退出流程（托盘图标隐藏释放）
        }
        // The tray icon is disposed only when the close really proceeds, so it does not linger
        // after the process ends.
        if (!e.Cancel && _tray != null) { _tray.Visible = false; _tray.Dispose(); }
        base.OnFormClosing(e);
    }

    private void UpdateExpBar()
    {
        if (_expBar == null) return;
        // Remaining time is clamped at zero once expiry has passed.
        long sec = (_expTs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000;
        if (sec < 0) sec = 0;
        // With a day or more left it shows days and hours, otherwise hours and minutes. Example:
        // 90,061 s gives 1 天 1 小时, and 5,400 s gives 1 小时 30 分.
        string rem = sec >= 86400 ? (sec / 86400) + " 天 " + (sec % 86400 / 3600) + " 小时" : (sec / 3600) + " 小时 " + (sec % 3600 / 60) + " 分";
        _expBar.Text = sec <= 0 ? "⚠ 授权已到期，请续期后重启软件（Telegram @example_support）"
            : "⚠ 授权即将到期：" + Program.BjTime(_expTs).ToString("yyyy-MM-dd HH:mm:ss") + "（剩余 " + rem + "），请及时续期（Telegram @example_support）";
        // The title is rebuilt from _titleBase each tick, so the marker switches from 即将到期 to 已到期
        // without stacking.
        Text = (sec <= 0 ? "【已到期】" : "【即将到期】") + _titleBase;
    }

    void OpenPankou()
    {
        // _env is assigned in OnLoad only after WebView2 initialisation succeeds; PankouForm
        // shares that same environment.
        if (_env == null) { MessageBox.Show("正在初始化，请稍候再点。", "极光PC28合集系统"); return; }
        // The login window is reused while open and recreated after the user closes it, because a
        // closed form is disposed.
        if (_pkForm == null || _pkForm.IsDisposed)
        {
            _pkForm = new PankouForm(_env);
            // Each new instance gets one handler, so closing the window triggers one summary
            // refresh.
            _pkForm.FormClosed += delegate { RefreshPkInfo(); };  // 登录/登出后刷新导航栏
        }
        _pkForm.Show(); _pkForm.Activate();
    }

    // 登录互斥心跳：每45秒上报，被另一客户端顶号则进入「被登出」收尾
    void Heartbeat()
    {
        // No session id means nothing to report; a post still in flight or an earlier kick also
        // suppresses the tick.
        if (AuthSession.Id == null || _kicked || _hbBusy) return;
        _hbBusy = true;
        Task.Run(delegate
        {
            try
            {
                // The heartbeat identifies the client by account when there is one, otherwise by
                // key, always together with the session id.
                string j = AuthSession.Account == null
                    ? "{\"action\":\"heartbeat\",\"key\":\"" + CloudApi.Escape(AuthSession.Key) + "\",\"session\":\"" + CloudApi.Escape(AuthSession.Id) + "\"}"
                    : "{\"action\":\"heartbeat\",\"account\":\"" + CloudApi.Escape(AuthSession.Account) + "\",\"session\":\"" + CloudApi.Escape(AuthSession.Id) + "\"}";
                string body = CloudApi.Post(j);
                // Only the literal "kicked":true substring triggers logout; a null body or an
                // exception is ignored, so a network outage never logs the user out.
                if (body != null && body.Contains("\"kicked\":true"))
                    BeginInvoke((Action)OnKicked);
            }
            catch { }
            finally { _hbBusy = false; }
        });
    }

    // 被顶号：停心跳、删离线凭据(免下次再自动登录顶掉对方)、提示后重启到登录页
    void OnKicked()
    {
        // Guards against a second call, since BeginInvoke from an overlapping heartbeat could
        // queue it twice.
        if (_kicked) return;
        _kicked = true;
        _hbTimer.Stop();
        try { File.Delete(Path.Combine(Cfg.BaseDir, "account.cfg")); } catch { }
        MessageBox.Show("该" + (AuthSession.Account != null ? "账号" : "密钥") + "已在其他客户端登录，本客户端将被退出。\n如需在此继续使用，请重新登录（另一客户端将自动下线）。", "极光PC28合集系统", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Restarting goes back through program start-up; with account.cfg deleted, automatic login
        // is not repeated.
        Application.Restart();
    }

    // 追加写 log.txt
    static void SLog(string m)
    {
        // Stamps only the time of day, and any write failure is swallowed so logging can never
        // break a caller.
        try { File.AppendAllText(Path.Combine(Cfg.BaseDir, "log.txt"), DateTime.Now.ToString("HH:mm:ss") + " " + m + "\r\n"); }
        catch { }
    }

    async void OnLoad(object sender, EventArgs e)
    {
        string logPath = Path.Combine(Cfg.BaseDir, "log.txt");
        try   // 启动时 log.txt 超 2MB 截断保留尾部，避免长跑膨胀
        {
            FileInfo fi = new FileInfo(logPath);
            // Above 2 MiB the file is rewritten with only its last 512,000 bytes, after a marker
            // line.
            if (fi.Exists && fi.Length > 2 * 1024 * 1024)
            { using (FileStream fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { fs.Seek(-512000, SeekOrigin.End); using (StreamReader sr = new StreamReader(fs)) { string tail = sr.ReadToEnd(); File.WriteAllText(logPath, "……（已截断旧日志）……\r\n" + tail); } } }
        }
        catch { }
        // A local copy of SLog bound to the same path, used for start-up tracing.
        Action<string> log = m => { try { File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss") + " " + m + "\r\n"); } catch { } };
        try
        {
            log("init start, appDir=" + _appDir);
            // additional browser args: unmute autoplay + keep timers running in background
            string wv2Data = Path.Combine(Cfg.BaseDir, "wv2data");
            // GPU rendering stays off unless the flag file exists in the data directory.
            bool gpuOn = File.Exists(Path.Combine(Cfg.BaseDir, "gpu-on.flag"));
            string gpuArg = gpuOn ? "" : "--disable-gpu ";   // 默认禁 GPU（软件渲染）；gpu-on.flag 存在则启用
            // The throttling switches keep page timers and rendering running while the window is
            // hidden or in the tray, so polling on the page continues.
            CoreWebView2EnvironmentOptions opts = new CoreWebView2EnvironmentOptions(
                gpuArg + "--autoplay-policy=no-user-gesture-required "
                + "--disable-background-timer-throttling --disable-backgrounding-occluded-windows --disable-renderer-backgrounding "
                + "--disable-features=IntensiveWakeUpThrottling,TimerThrottlingForBackgroundTabs,TimerThrottlingForHiddenFrames");
            // Uses the runtime folder from Program.FixedRuntimeDir and a private user-data folder
            // under the data directory.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(Program.FixedRuntimeDir, wv2Data, opts);
            log("env ok");
            // _env is assigned only after this succeeds, which is what OpenPankou checks before
            // opening the login window.
            await _wv.EnsureCoreWebView2Async(env);
            log("core ok");
            _env = env;
            CoreWebView2Settings s = _wv.CoreWebView2.Settings;
            s.AreDevToolsEnabled = false;
            s.AreDefaultScriptDialogsEnabled = true;
            s.IsStatusBarEnabled = false;
            s.AreDefaultContextMenusEnabled = false;    // 禁浏览器右键菜单
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsPinchZoomEnabled = false;               // 禁双指捏合缩放
            // 导航白名单：只允许加载本地文件域(jnd28app.local)；杜绝任何远程 http(s) 把本程序变浏览器
            _wv.CoreWebView2.NavigationStarting += (s2, e2) =>
            {
                // Any navigation outside the mapped local host is cancelled, including a null URI
                // and any case where the check itself throws.
                try { if (e2.Uri == null || !e2.Uri.StartsWith("https://jnd28app.local/", StringComparison.OrdinalIgnoreCase)) e2.Cancel = true; }
                catch { e2.Cancel = true; }
            };
            // 渲染进程退出/无响应时原地 Reload 自恢复
            _wv.CoreWebView2.ProcessFailed += (s2, e2) => { log("process failed kind=" + e2.ProcessFailedKind); try { if (e2.ProcessFailedKind==CoreWebView2ProcessFailedKind.RenderProcessExited || e2.ProcessFailedKind==CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) _wv.BeginInvoke((Action)(() => { try { _wv.Reload(); } catch { } })); } catch { } };
            // Registered before Navigate so messages the page sends while loading are not missed.
            _wv.CoreWebView2.WebMessageReceived += OnWebMessage;
            // Serves files from _appDir under the virtual host name the navigation filter and
            // OnWebMessage both check.
            _wv.CoreWebView2.SetVirtualHostNameToFolderMapping("jnd28app.local", _appDir, CoreWebView2HostResourceAccessKind.Allow);
            _wv.CoreWebView2.NavigationCompleted += (s2, e2) => log("nav success=" + e2.IsSuccess + " status=" + e2.WebErrorStatus);
            // Every popup is marked handled so no WebView window opens; http(s) links go to the
            // system default browser via the shell, and other schemes are dropped.
            _wv.CoreWebView2.NewWindowRequested += (s2, e2) =>
            {
                e2.Handled = true;
                try { string u = e2.Uri ?? ""; if (u.StartsWith("http://") || u.StartsWith("https://")) System.Diagnostics.Process.Start(u); }
                catch { }
            };
            // The query string only changes the URL; the mapping still serves index.html from
            // _appDir.
            _wv.CoreWebView2.Navigate("https://jnd28app.local/index.html?v=" + Program.BUILD);
            log("navigate called");

            // 自动检查更新
            Updater.CheckAsync();
            // 盘口存活看门狗
            PkHub.StartWatchdog();
        }
        catch (Exception ex) { log("ERR " + ex); MessageBox.Show(this, "初始化失败：" + ex.Message, "极光PC28合集系统", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any other origin are ignored; a failing check is treated the same way.
        try { if (e.Source == null || !e.Source.StartsWith("https://jnd28app.local/", StringComparison.OrdinalIgnoreCase)) return; }   // 仅接受本地文件页，永不响应远程页面的消息
        catch { return; }
        string msg = e.WebMessageAsJson;
        // 页面脚本错误/拒绝→留档 + 标题提示
        if (msg.StartsWith("\"ERR ") || msg.StartsWith("\"REJ "))
        {
            // Page errors arrive as JSON strings, so msg begins with a quote character.
            try { File.AppendAllText(Path.Combine(Cfg.BaseDir, "js-error.log"), DateTime.Now.ToString("s") + " " + msg + "\r\n"); } catch { }
            // The warning prefix is added only once, however many errors follow.
            try { BeginInvoke((Action)(() => { if (!this.Text.StartsWith("⚠")) this.Text = "⚠ " + this.Text + "（页面脚本错误，详见数据目录 js-error.log）"; })); } catch { }
            return;
        }
        // Checks run in a fixed order and the first match returns. The specific key patterns must
        // stay ahead of the history fallback, which logs anything unmatched.
        Match mx = SimTotRe.Match(msg);
        if (mx.Success)
        {
            // Groups 1–2 are assigned even when parsing fails, since TryParse then yields 0.
            // Groups in the optional block update only on a successful parse. Group 3 (simStake)
            // is stored as SimOnlyStake.
            double mxT, mxV; double.TryParse(mx.Groups[1].Value, out mxT); double.TryParse(mx.Groups[2].Value, out mxV); PkHub.SimStake = mxT; PkHub.SimPnl = mxV; if (mx.Groups[3].Success) { if (double.TryParse(mx.Groups[4].Value, out mxV)) PkHub.SimOnlyPnl = mxV; if (double.TryParse(mx.Groups[5].Value, out mxV)) PkHub.RealStake = mxV; if (double.TryParse(mx.Groups[6].Value, out mxV)) PkHub.RealPnl = mxV; if (double.TryParse(mx.Groups[7].Value, out mxV)) PkHub.TodaySimPnl = mxV; if (double.TryParse(mx.Groups[8].Value, out mxV)) PkHub.TodayRealPnl = mxV; if (double.TryParse(mx.Groups[3].Value, out mxV)) PkHub.SimOnlyStake = mxV; if (mx.Groups[9].Success) { if (double.TryParse(mx.Groups[9].Value, out mxV)) PkHub.TodaySimStake = mxV; if (double.TryParse(mx.Groups[10].Value, out mxV)) PkHub.TodayRealStake = mxV; } }
            return;
        }
        // Plain substring tests; these flags carry no id and get no reply.
        if (msg.Contains("\"__pkOpen\":1")) { OpenPankou(); return; }
        if (msg.Contains("\"__doUpdate\":1")) { Updater.CheckAsync(true); return; }   // 标题栏更新入口：手动更新后弹提示
        if (msg.Contains("\"__doRollback\":1")) { Updater.RollbackAsync(); return; }   // 标题栏回滚入口
        Match mBuild = PkBuildRe.Match(msg);
        if (mBuild.Success)
        {
            // Echoes the request id with the program's build string.
            try { _wv.CoreWebView2.PostWebMessageAsJson("{\"__pkBuild\":" + mBuild.Groups[1].Value + ",\"build\":\"" + Program.BUILD + "\"}"); }
            catch { }
            return;
        }
        Match mP = PkSwitchRe.Match(msg);
        if (mP.Success)
        {
            // Switches the active account, then refreshes it; if the name has no entry,
            // RefreshPkInfo returns without pushing.
            PkHub.SetActive(mP.Groups[1].Value);
            RefreshPkInfo();
            return;
        }
        if (PkRefreshRe.IsMatch(msg)) { RefreshPkInfo(); return; }
        // PkInfoRe requires a colon right after the key, so "__pkInfoF" and "__pkInfoPush"
        // messages do not match here.
        Match mIn = PkInfoRe.Match(msg);
        if (mIn.Success)
        {
            int iidI = int.Parse(mIn.Groups[1].Value);
            Match mAcI = PkAcctRe.Match(msg);
            string acctI = mAcI.Success ? mAcI.Groups[1].Value : "";
            // An explicit acct selects that entry; otherwise the active entry is used.
            PkEntry enI = acctI != "" ? PkHub.EntryOf(acctI) : PkHub.Active;
            StringBuilder accI = new StringBuilder();
            foreach (string a in PkHub.AccountList()) { if (accI.Length>0) accI.Append(','); accI.Append(JsonStr(a)); }
            string infoBody;
            if (enI == null) infoBody = "{\"__pkInfo\":" + iidI + ",\"loggedIn\":false,\"accounts\":[" + accI + "]}";
            else
            {
                // Asking about a non-active account calls RefreshEntry first, but the reply is
                // built right after from whatever values the entry already holds.
                if (acctI != "" && PkHub.ActiveAccount != acctI) PkHub.RefreshEntry(enI);
                infoBody = BuildPkInfoBody(iidI, enI, accI.ToString());
            }
            try { _wv.CoreWebView2.PostWebMessageAsJson(infoBody); }
            catch { }
            return;
        }
        Match mIf = PkInfoFreshRe.Match(msg);
        if (mIf.Success)
        {
            // There are three paths: not logged in (immediate false), cached within 8 s and not
            // forced (immediate cached reply), or a background fetch with a wait.
            int fid = int.Parse(mIf.Groups[1].Value);
            bool bgForce = msg.Contains("\"force\":1");   // 强制刷新
            Match mAc = PkAcctRe.Match(msg);
            string acct = mAc.Success ? mAc.Groups[1].Value : "";
            PkEntry enF = acct != "" ? PkHub.EntryOf(acct) : PkHub.Active;
            StringBuilder accA = new StringBuilder();
            foreach (string a in PkHub.AccountList()) { if (accA.Length>0) accA.Append(','); accA.Append(JsonStr(a)); }
            string acctsJsonF = accA.ToString();
            if (enF == null) { try { _wv.CoreWebView2.PostWebMessageAsJson("{\"__pkInfo\":" + fid + ",\"loggedIn\":false,\"accounts\":[" + acctsJsonF + "]}"); } catch { } }
            else if (!bgForce && enF.InfoTime != DateTime.MinValue && (DateTime.Now - enF.InfoTime).TotalSeconds < 8)
            {
                try { _wv.CoreWebView2.PostWebMessageAsJson(BuildPkInfoBody(fid, enF, acctsJsonF)); }
                catch { }
            }
            else Task.Run(delegate
            {
                DateTime t0 = DateTime.Now;
                // The compare-exchange lets only one fetch per entry run; other requests for the
                // same entry just wait on InfoTime.
                if (Interlocked.CompareExchange(ref enF.InfoFetching, 1, 0) == 0)
                    Task.Run(delegate
                    {
                        try
                        {
                            string b, a, p, ob; int c, o;
                            // A successful fetch also pushes to the page, so the page may receive
                            // both a push and this reply.
                            try { enF.Session.GetSummary(out b, out c, out a, out p, out o, out ob); enF.Balance = b; enF.TodayCnt = c; enF.TodayBet = a; enF.TodayPnl = p; enF.OpenCnt = o; enF.OpenBet = ob; enF.InfoTime = DateTime.Now; PushPkInfoToWeb(enF); }
                            catch { }
                        }
                        finally { Interlocked.Exchange(ref enF.InfoFetching, 0); }
                    });
                // Polls every 150 ms for up to 8.5 s. Example: a fetch that finishes after 2 s
                // gives a fresh reply after about 2 s, while a failed fetch replies after 8.5 s
                // with the old values.
                while ((DateTime.Now - t0).TotalSeconds < 8.5)
                {
                    if (enF.InfoTime > t0) break;
                    Thread.Sleep(150);
                }
                string bodyF = BuildPkInfoBody(fid, enF, acctsJsonF);
                // Worker thread, so the reply is marshalled to the UI thread.
                try { BeginInvoke((Action)delegate { try { _wv.CoreWebView2.PostWebMessageAsJson(bodyF); } catch { } }); }
                catch { }
            });
            return;
        }
        Match mO = PkOpenBetsRe.Match(msg);
        if (mO.Success)
        {
            int bid0 = int.Parse(mO.Groups[1].Value);
            // Open bets use PkHub's active session, not a per-account entry.
            if (!PkHub.LoggedIn)
            {
                try { _wv.CoreWebView2.PostWebMessageAsJson("{\"__pkOpenBets\":" + bid0 + ",\"ok\":false}"); }
                catch { }
            }
            else
                Task.Run(delegate
                {
                    string body2;
                    try
                    {
                        int total; string sum;
                        List<string[]> rows = PkHub.Session.GetUnsettledRows(out total, out sum);
                        StringBuilder ob = new StringBuilder("{\"__pkOpenBets\":").Append(bid0).Append(",\"ok\":true,\"total\":").Append(total).Append(",\"sum\":").Append(JsonStr(sum)).Append(",\"rows\":[");
                        for (int i = 0; i < rows.Count; i++)
                        {
                            if (i > 0) ob.Append(',');
                            // Only the first three columns of each unsettled row are sent.
                            ob.Append('[').Append(JsonStr(rows[i][0])).Append(',').Append(JsonStr(rows[i][1])).Append(',').Append(JsonStr(rows[i][2])).Append(']');
                        }
                        body2 = ob.Append("]}").ToString();
                    }
                    catch { body2 = "{\"__pkOpenBets\":" + bid0 + ",\"ok\":false}"; }
                    try { BeginInvoke((Action)delegate { try { _wv.CoreWebView2.PostWebMessageAsJson(body2); } catch { } }); }
                    catch { }
                });
            return;
        }
        Match mR = PkReconRe.Match(msg);
        if (mR.Success)
        {
            int bidR = int.Parse(mR.Groups[1].Value);
            Match mAcR = PkAcctRe.Match(msg);
            // A missing acct field looks up "", and when no entry is found the reply is ok:false.
            PkEntry entryR = PkHub.EntryOf(mAcR.Success ? mAcR.Groups[1].Value : "");
            if (entryR == null)
            {
                try { _wv.CoreWebView2.PostWebMessageAsJson("{\"__pkRecon\":" + bidR + ",\"ok\":false}"); }
                catch { }
            }
            else
                Task.Run(delegate
                {
                    string bodyR;
                    try
                    {
                        int total; string sum;
                        List<string[]> open = entryR.Session.GetUnsettledRows(out total, out sum);
                        List<string[]> settled; string settledA, settledB;
                        // Settled rows may have fewer than four columns; a missing fourth is sent
                        // as "".
                        entryR.Session.GetTodaySettled(out settled, out settledA, out settledB);
                        StringBuilder rb = new StringBuilder("{\"__pkRecon\":").Append(bidR).Append(",\"ok\":true,\"open\":[");
                        for (int i = 0; i < open.Count; i++)
                        {
                            if (i > 0) rb.Append(',');
                            rb.Append('[').Append(JsonStr(open[i][0])).Append(',').Append(JsonStr(open[i][1])).Append(',').Append(JsonStr(open[i][2])).Append(']');
                        }
                        rb.Append("],\"settled\":[");
                        for (int i = 0; i < settled.Count; i++)
                        {
                            if (i > 0) rb.Append(',');
                            string[] r = settled[i];
                            // Each settled row becomes a four-string array.
                            rb.Append('[').Append(JsonStr(r[0])).Append(',').Append(JsonStr(r[1])).Append(',').Append(JsonStr(r[2])).Append(',').Append(JsonStr(r.Length > 3 ? r[3] : "")).Append(']');
                        }
                        bodyR = rb.Append("]}").ToString();
                    }
                    catch { bodyR = "{\"__pkRecon\":" + bidR + ",\"ok\":false}"; }
                    try { BeginInvoke((Action)delegate { try { _wv.CoreWebView2.PostWebMessageAsJson(bodyR); } catch { } }); }
                    catch { }
                });
            return;
        }
        Match mS = PkStateRe.Match(msg);
        if (mS.Success)
        {
            int iidS = int.Parse(mS.Groups[1].Value);
            StringBuilder accS = new StringBuilder();
            foreach (string a in PkHub.AccountList()) { if (accS.Length>0) accS.Append(','); accS.Append(JsonStr(a)); }
            // Reports PkHub's global login state and active account along with the full account
            // list.
            string stateBody = "{\"__pkState\":" + iidS + ",\"loggedIn\":" + (PkHub.LoggedIn ? "true" : "false")
                + ",\"account\":" + JsonStr(PkHub.Account ?? "") + ",\"route\":" + JsonStr(PkHub.Route ?? "")
                + ",\"accounts\":[" + accS + "]}";
            try { if (_wv.CoreWebView2 != null) _wv.CoreWebView2.PostWebMessageAsJson(stateBody); }
            catch { }
            return;
        }
        Match mO2 = PkOddsRe.Match(msg);
        if (mO2.Success)
        {
            int oid = int.Parse(mO2.Groups[1].Value);
            string olt = mO2.Groups[2].Value;
            // The account comes only from the optional acct group, so a request without it looks
            // up "".
            string oAcct = (mO2.Groups.Count>4 && mO2.Groups[4].Success)?mO2.Groups[4].Value:"";
            PkEntry oentry = PkHub.EntryOf(oAcct);
            // Needs both a global login and an entry for the account, and lt must be one of the
            // two accepted codes.
            if (!PkHub.LoggedIn || oentry == null || (olt != "JND282" && olt != "JND28WEB"))
            {
                try { _wv.CoreWebView2.PostWebMessageAsJson("{\"__pkOdds\":" + oid + ",\"ok\":false}"); }
                catch { }
            }
            else
            {
                Task.Run(delegate
                {
                    string send;
                    try
                    {
                        PkSession oses = oentry.Session;
                        // Two batches are merged; a key that appears in both takes the second
                        // batch's value.
                        Dictionary<string, string> odds = oses.GetOddsByMid("HZ,DX,DS,ZH,SB,TMBS,JDX,BZ", olt);
                        foreach (KeyValuePair<string, string> kv in oses.GetOddsByMid("B1LM,B2LM,B3LM,B1QH,B2QH,B3QH,LHH", olt)) odds[kv.Key] = kv.Value;
                        StringBuilder ob = new StringBuilder("{\"__pkOdds\":").Append(oid).Append(",\"ok\":true,\"odds\":{");
                        bool fst = true;
                        foreach (KeyValuePair<string, string> kv in odds)
                        {
                            if (!fst) ob.Append(',');
                            fst = false;
                            ob.Append(JsonStr(kv.Key)).Append(':').Append(JsonStr(kv.Value));
                        }
                        ob.Append('}');
                        // Seal lead and close info are added only when positive or set, so the
                        // page must treat them as optional.
                        if (oses.SealLead > 0) ob.Append(",\"sealLead\":").Append(oses.SealLead);   // 封盘提前量(秒)
                        if (oses.CloseTs > 0 && oses.CloseDraw != "") ob.Append(",\"closeTs\":").Append(oses.CloseTs).Append(",\"closeDraw\":").Append(JsonStr(oses.CloseDraw));
                        // Fire-and-forget, so the reply does not wait; the close values already
                        // added come from before this refresh.
                        Task.Run(() => oses.RefreshClose(olt));   // 刷新封盘状态
                        try
                        {
                            // Rebates are optional; a failure here only leaves them out and does
                            // not fail the odds reply.
                            oses.LoadRebates();
                            if (oses.Rebates != null && oses.Rebates.Count>0)
                            {
                                ob.Append(",\"rebates\":{");
                                bool firstR=true;
                                foreach (KeyValuePair<string,string[]> kv in oses.Rebates) { if(!firstR) ob.Append(','); firstR=false; ob.Append(JsonStr(kv.Key)).Append(":["); for(int ri=0;ri<kv.Value.Length;ri++){if(ri>0)ob.Append(','); ob.Append(JsonStr(kv.Value[ri]));} ob.Append(']'); }
                                ob.Append('}');
                            }
                        }
                        catch { }
                        // Closes the outer object after the optional fields.
                        ob.Append('}');
                        send = ob.ToString();
                    }
                    catch { send = "{\"__pkOdds\":" + oid + ",\"ok\":false}"; }
                    BeginInvoke((Action)delegate { try { _wv.CoreWebView2.PostWebMessageAsJson(send); } catch { } });
                });
            }
            return;
        }
        Match mB = PkBetRe.Match(msg);
        if (mB.Success)
        {
            int bid = int.Parse(mB.Groups[1].Value);
            string lt = mB.Groups[2].Value, pan = mB.Groups[3].Value;
            string keysRaw = mB.Groups[4].Value, namesRaw = mB.Groups[5].Value;
            decimal unit;
            // An unparsable unit becomes 0, which the range check rejects unless per-key amounts
            // are used.
            if (!decimal.TryParse(mB.Groups[6].Value, out unit)) unit = 0;
            decimal[] amounts = null;
            // Unparsable amount entries become 0, so they fail the 1–50000 range check instead of
            // being skipped.
            if (mB.Groups.Count > 7 && mB.Groups[7].Success && mB.Groups[7].Value != "")
            { string[] ts = mB.Groups[7].Value.Split(','); List<decimal> al = new List<decimal>(); foreach (string s in ts) { decimal v; al.Add(decimal.TryParse(s, out v) ? v : 0); } amounts = al.ToArray(); }
            Match mAc = PkAcctRe.Match(msg);
            string acctName = mAc.Success ? mAc.Groups[1].Value : "";
            PkEntry entry = PkHub.EntryOf(acctName);
            string err = null;
            string[] keys = keysRaw.Split(',');
            string[] names = namesRaw.Split(',');
            // Per-key amounts apply only when their count equals the key count. Example: keys
            // "A,B" with amounts "5,10" uses them, while amounts "5" falls back to unit.
            bool useAmounts = amounts != null && amounts.Length == keys.Length;
            // Checks run in order (entry, lt, amount range, key count 1–28, key whitelist,
            // AllowBet) and the first failure becomes the message.
            if (entry == null) err = acctName == "" ? "盘口未登录——请先在「盘口登录」窗口登录" : "会员 " + acctName + " 未登录——请先在「盘口登录」窗口登录该账号";
            else if (lt != "JND282" && lt != "JND28WEB") err = "未知玩法 " + lt;
            else if (useAmounts)
            {
                foreach (decimal v in amounts)
                    if (v < 1 || v > 50000) { err = "单注金额须为 1-50000"; break; }
            }
            else if (unit < 1 || unit > 50000) err = "单注金额须为 1-50000";
            if (err == null && (keys.Length == 0 || keys.Length > 28)) err = "投注玩法键不合法";
            if (err == null)
                foreach (string k in keys)
                    if (!PkKeyRe.IsMatch(k)) { err = "投注玩法键不合法"; break; }
            // Even a fully valid bet is refused until the login window's allow flag is set.
            if (err == null && !PkHub.AllowBet) err = "请先在「盘口登录」窗口勾选「允许面板真实投注」";
            if (err != null)
            {
                try { _wv.CoreWebView2.PostWebMessageAsJson("{\"__pkBet\":" + bid + ",\"ok\":false,\"msg\":" + JsonStr(err) + "}"); }
                catch { }
                return;
            }
            // Session and values are captured before the task so the background work does not
            // reread the message.
            PkSession ses = entry.Session;
            string amountsRaw = mB.Groups[7].Value;
            Task.Run(delegate
            {
                string res;
                try
                {
                    // The bet runs in its own task so the outer task can stop waiting after 90 s;
                    // on timeout the bet task keeps running and its result is never reported.
                    Task<string> bet = Task.Run(() => ses.PlaceRealBet(lt, pan, keys, names, unit, useAmounts ? amounts : null));
                    string desc = entry.Account + "] " + lt + " " + pan + " " + keysRaw + (useAmounts ? " x[" + amountsRaw + "]" : " x" + unit);
                    SLog("pkbet-req[" + desc);
                    if (Task.WhenAny(bet, Task.Delay(90000)).Result == bet) res = bet.Result;
                    else res = "{\"ok\":false,\"msg\":\"下注链超时（90秒无结果），请核实盘口未结注单\"}";
                    SLog("pkbet[" + desc + " => " + res);
                    // Marks account info as stale after any bet the session reported ok.
                    if (res.Contains("\"ok\":true")) PkHub.InfoDirty = true;
                    // Runs after any attempt that completed or timed out without throwing.
                    PkHub.ClearBetTimeout(entry.Account);
                }
                catch (Exception ex)
                {
                    Exception c = ex;
                    while (c is AggregateException && c.InnerException != null) c = c.InnerException;
                    // AggregateException wrappers are unwrapped first; a TaskCanceledException is
                    // reported as a timeout, anything else by its first message line.
                    string reason = c is TaskCanceledException ? "盘口响应超时（8秒无响应）" : c.Message.Split('\n')[0];
                    res = "{\"ok\":false,\"msg\":" + JsonStr("下注异常 " + reason) + "}";
                    // Only a cancellation is recorded as a bet timeout for the account.
                    if (c is TaskCanceledException) PkHub.NoteBetTimeout(entry.Account);
                }
                // Splices the id in by dropping res's leading '{', so res must always be a JSON
                // object string.
                string body = "{\"__pkBet\":" + bid + "," + res.Substring(1);
                BeginInvoke((Action)delegate { try { _wv.CoreWebView2.PostWebMessageAsJson(body); } catch { } });
            });
            return;
        }
        Match mH = HistReqRe.Match(msg);
        if (!mH.Success)
        {
            string txt;
            // TryGetWebMessageAsString throws for non-string messages, in which case the raw JSON
            // is logged instead.
            try { txt = e.TryGetWebMessageAsString(); } catch { txt = msg; }
            SLog("page: " + txt);
            return;
        }
        int id = int.Parse(mH.Groups[1].Value);
        // Dates are normalised before the task, and a bad format becomes "" so the failure is
        // reported through the same reply path.
        string start = ToFormDt(mH.Groups[2].Value), end = ToFormDt(mH.Groups[3].Value);
        int page = int.Parse(mH.Groups[4].Value);
        SLog("history req id=" + id + " " + start + " ~ " + end + " p" + page);
        Task.Run(async () =>
        {
            string body;
            try
            {
                // Validated inside the task so the page gets an ok:false reply carrying the
                // message.
                if (start == "" || end == "") throw new Exception("start/end 参数缺失或格式错误");
                Dictionary<string, string> form = new Dictionary<string, string>();
                form.Add("query_mode", "range");
                form.Add("start_datetime", start);
                form.Add("end_datetime", end);
                // Requests 500 rows per page; the page number the client sent is passed through
                // unchanged.
                form.Add("page_size", "500");
                form.Add("table_page", page.ToString());
                using (System.Net.Http.FormUrlEncodedContent content = new System.Net.Http.FormUrlEncodedContent(form))
                {
                    var resp = await _http.PostAsync(Environment.GetEnvironmentVariable("JND28_HISTORY_URL") ?? EXT_SOURCE, content);
                    // A non-success status throws and becomes an ok:false reply with the exception
                    // text.
                    resp.EnsureSuccessStatusCode();
                    string html = await resp.Content.ReadAsStringAsync();
                    string json = RowsToJson(html, page);
                    // The id is inserted by replacing RowsToJson's opening brace.
                    body = "{\"__history\":" + id + "," + json.Substring(1);
                    SLog("history ok id=" + id + " len=" + html.Length);
                }
            }
            catch (Exception ex)
            {
                body = "{\"__history\":" + id + ",\"ok\":false,\"error\":" + JsonStr(ex.Message) + "}";
                SLog("history ERR id=" + id + " " + ex.Message);
            }
            // Both success and error replies are posted from the UI thread.
            BeginInvoke((Action)delegate { try { _wv.CoreWebView2.PostWebMessageAsJson(body); } catch { } });
        });
    }
}
