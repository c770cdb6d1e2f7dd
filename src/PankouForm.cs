/*
 * 盘口登录窗体：路线识别 + 测速优选 + 登录 + 账户信息 + 今日已结注单。
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Login and dashboard window for one or more betting accounts. Route lookup, speed tests and the
/// next login use the PkSession in _pk. A successful login hands that session to PkHub, which from
/// then on holds every logged-in account, and all later reads (summary, settled bets, odds,
/// rebates) go through PkHub.Session or PkHub.Active. Network work runs on the thread pool through
/// Run and comes back to the UI through BeginInvoke or Invoke.
/// </summary>
class PankouForm : Form
{
    /// <summary>
    /// Settings file with one value per line, in the order SaveCfg writes them: nav, security code,
    /// account, the password protected by Sec.ProtectString (a file from before holds it as plain
    /// Base64, which is still read), separate-window flag, rule index, A–D index, site index, bet
    /// switch. The constructor reads the first eight back.
    /// </summary>
    static readonly string CfgFile = Path.Combine(Cfg.BaseDir, "pankou.cfg");
    /// <summary>
    /// Five site slots, one line each as "nav|code|route1,route2,...". An empty line means the slot
    /// is unset.
    /// </summary>
    static readonly string SiteFile = Path.Combine(Cfg.BaseDir, "pankou-sites.cfg");

    // 三颗 0~9 之和（0..27）的组合数，合计 1000
    static readonly int[] SumCnt = new int[] { 1, 3, 6, 10, 15, 21, 28, 36, 45, 55, 63, 69, 73, 75, 75, 73, 69, 63, 55, 45, 36, 28, 21, 15, 10, 6, 3, 1 };
    /// <summary>
    /// Sum lists for the three colour bets. Together they cover 1–26 except 13 and 14, so 0, 13, 14
    /// and 27 win no colour. For HongBo, PArr adds 10+28+55+73+73+55+28+10 = 332, which gives
    /// 0.332.
    /// </summary>
    static readonly int[] HongBo = new int[] { 3, 6, 9, 12, 15, 18, 21, 24 };
    static readonly int[] LanBo = new int[] { 2, 5, 8, 11, 17, 20, 23, 26 };
    static readonly int[] LvBo = new int[] { 1, 4, 7, 10, 16, 19, 22, 25 };

    /// <summary>
    /// One remembered site: navigation address, security code and the routes found for it last
    /// time, in list order.
    /// </summary>
    internal class SiteSlot
    {
        public string Nav = "nav.example";
        public string Code = "";
        public List<string> Routes = new List<string>();
    }

    /// <summary>
    /// Session for route lookup, speed tests and the next login attempt. DoLogin swaps in a new
    /// instance after a successful login, so a session handed to PkHub is never used for another
    /// account.
    /// </summary>
    PkSession _pk = new PkSession();
    readonly TextBox _nav, _code, _acc, _pw, _mfa;
    readonly ListView _routes, _bets, _odds, _rebates;
    readonly Label _status;
    readonly Button _btnLogin;
    readonly ComboBox _cbSite;
    FlowLayoutPanel _tabAccts;
    /// <summary>
    /// Active slot index, 0–4. It matches _cbSite's index and the eighth settings line, and is
    /// clamped to 0 when out of range.
    /// </summary>
    int _siteIdx = 0;
    /// <summary>
    /// Value labels in the order of the titles array: account, balance, today's PnL, today's stake,
    /// settled count, open count, open amount, update time. DoInfo fills them by index.
    /// </summary>
    readonly Label[] _iv = new Label[8];
    readonly CheckBox _autoInfo, _ckPanWin;
    CheckBox _ckAllowBet;
    Panel _root;
    ComboBox _cbRule, _cbPan;
    Label _simLbl, _lblReb, _tipReb, _lblOddsSec, _tipOdds;
    Panel _panHost;
    Splitter _panSplit;
    WebView2 _panWv;
    Label _panLbl;
    Button _btnPanToggle;
    const int RootDesignH = 859;          // Designer 默认 ClientSize.Height，其余控件按 (H - RootDesignH) 等比分配
    /// <summary>
    /// Last PkHub note the timer displayed, so the same note is not written again every tick.
    /// </summary>
    string _lastNote = "";
    /// <summary>
    /// Until this moment the timer does not overwrite the status line, so an error shown by Run
    /// stays visible for 90 seconds.
    /// </summary>
    DateTime _errUntil = DateTime.MinValue;
    readonly System.Windows.Forms.Timer _timer;
    readonly CoreWebView2Environment _env;

    // ---------------- 理论概率 ----------------
    static double P1(int sum)
    {
        // Chance of one exact sum is its count out of 1000. For example, sum 13 gives 75/1000 =
        // 0.075. The sum must be 0–27, or the array index throws.
        return SumCnt[sum] / 1000.0;
    }

    static double PSum(int lo, int hi)
    {
        // Inclusive range. PSum(0,13) adds the left half of the symmetric table, 500, and returns
        // 0.5.
        double t = 0;
        for (int s = lo; s <= hi; s++) t += SumCnt[s];
        return t / 1000.0;
    }

    static double PArr(int[] sums)
    {
        // Each listed sum adds its count once, so a sum repeated in the array would be counted
        // twice.
        double t = 0;
        foreach (int s in sums) t += SumCnt[s];
        return t / 1000.0;
    }

    static double POdd()
    {
        double t = 0;
        // Odd sums 1,3,…,27 add to 500, so POdd returns 0.5 and PEven returns 0.5 as well.
        for (int s = 1; s <= 27; s += 2) t += SumCnt[s];
        return t / 1000.0;
    }

    static double PEven()
    {
        return 1.0 - POdd();
    }

    // fair = 理论赔率；ev = 期望返还（不含退水）；b = 回本部分（2.0 规则下 13/14 按 1.6 回本）
    static void CalcFair(string key, bool rule20, double odds, out double fair, out double ev)
    {
        // p stays -1 for keys with no case, and b stays 0 when no push sum is paid back.
        double p = -1, b = 0;
        switch (key)
        {
            case "DX1":
                // Under the 2.0 rule, sum 14 no longer wins "big" but returns 1.6 per unit. Here p
                // = 425/1000 = 0.425 and b = 0.075 × 1.6 = 0.12. Under the other rule, p =
                // PSum(14,27) = 0.5.
                if (rule20) { p = PSum(15, 27); b = P1(14) * 1.6; }
                else p = PSum(14, 27);
                break;
            case "DX2":
                if (rule20) { p = PSum(0, 12); b = P1(13) * 1.6; }
                else p = PSum(0, 13);
                break;
            case "DS3":
                // Sum 13 is odd, so it is taken out of the odd win chance and paid back at 1.6
                // instead. That gives p = 0.5 − 0.075 = 0.425.
                if (rule20) { p = POdd() - P1(13); b = P1(13) * 1.6; }
                else p = POdd();
                break;
            case "DS4":
                if (rule20) { p = PEven() - P1(14); b = P1(14) * 1.6; }
                else p = PEven();
                break;
            case "ZH7":
                // Odd sums 15–27 give 73+63+45+28+15+6+1 = 231, so p = 0.231. The combination bets
                // on the other side of the centre have no push term.
                p = PArr(new int[] { 15, 17, 19, 21, 23, 25, 27 });
                break;
            case "ZH8":
                // Under 2.0, sum 14 is dropped from the wins and refunded at exactly 1× (b =
                // 0.075), not 1.6×.
                if (rule20) { p = PArr(new int[] { 16, 18, 20, 22, 24, 26 }); b = P1(14); }
                else p = PArr(new int[] { 14, 16, 18, 20, 22, 24, 26 });
                break;
            case "ZH9":
                if (rule20) { p = PArr(new int[] { 1, 3, 5, 7, 9, 11 }); b = P1(13); }
                else p = PArr(new int[] { 1, 3, 5, 7, 9, 11, 13 });
                break;
            case "ZH10":
                p = PArr(new int[] { 0, 2, 4, 6, 8, 10, 12 });
                break;
            case "SB1": p = PArr(HongBo); break;
            case "SB2": p = PArr(LanBo); break;
            case "SB3": p = PArr(LvBo); break;
            // Sums 22–27 add 21+15+10+6+3+1 = 56, so p = 0.056. JDX6 mirrors this on 0–5.
            case "JDX5": p = PSum(22, 27); break;
            case "JDX6": p = PSum(0, 5); break;
            // Fixed chances, not taken from the sum table.
            case "BZ4": p = 0.01; break;
            case "DW2": p = 0.01; break;
            case "DW3": p = 0.001; break;
            default:
                // "HZn" stands for sum n−1, so HZ1 is sum 0 and HZ28 is sum 27. A suffix that does
                // not parse or is out of range leaves p at -1.
                if (key.StartsWith("HZ"))
                {
                    int n;
                    if (int.TryParse(key.Substring(2), out n) && n >= 1 && n <= 28) p = P1(n - 1);
                }
                break;
        }
        // Keys without a price, such as TMBS5, get -1 for both outputs. OddsItem then shows "—"
        // and treats the row as having no expectation.
        if (p <= 0) { fair = -1; ev = -1; }
        else
        {
            // ev is the winning chance times the odds plus the refunded part. The fair price is
            // the odds that make ev exactly 1. For DX1 under 2.0 with odds 2.0: ev = 0.425 × 2 +
            // 0.12 = 0.97, and fair = 0.88 / 0.425 ≈ 2.071.
            ev = p * odds + b;
            fair = (1.0 - b) / p;
        }
    }

    static string OddsName(string key)
    {
        // Display names for the two-sided keys. Keys found nowhere fall through to the HZ check
        // and then come back unchanged.
        switch (key)
        {
            case "DX1": return "大";
            case "DX2": return "小";
            case "DS3": return "单";
            case "DS4": return "双";
            case "ZH7": return "大单";
            case "ZH8": return "大双";
            case "ZH9": return "小单";
            case "ZH10": return "小双";
            case "SB1": return "红波";
            case "SB2": return "蓝波";
            case "SB3": return "绿波";
            case "JDX5": return "极大";
            case "JDX6": return "极小";
            case "BZ4": return "豹子";
            case "TMBS5": return "特码包三";
            case "DW2": return "二字定位";
            case "DW3": return "三字定位";
        }
        if (key.StartsWith("HZ"))
        {
            int n;
            // HZ15 becomes "和值 14". The label shows the sum, not the key number.
            if (int.TryParse(key.Substring(2), out n) && n >= 1 && n <= 28) return "和值 " + (n - 1);
        }
        return key;
    }

    /// <summary>
    /// Maps a bet key to its row name in ses.Rebates. A null result means OddsItem shows no rebate
    /// for that row.
    /// </summary>
    static string RebateRow(string key)
    {
        if (key == "DX1" || key == "DX2") return "大小";
        if (key == "DS3" || key == "DS4") return "单双";
        if (key == "JDX5" || key == "JDX6") return "极值大小";
        // Checked after the exact DX/DS/JDX tests, so every key starting with "ZH" lands on the
        // combination row.
        if (key.StartsWith("ZH")) return "大小单双";
        if (key.StartsWith("SB")) return "色波";
        if (key == "BZ4") return "豹子";
        if (key == "TMBS5") return "特码包三";
        if (key == "DW2") return "二字定位";
        if (key == "DW3") return "三字定位";
        if (key.StartsWith("HZ"))
        {
            int n;
            if (int.TryParse(key.Substring(2), out n) && n >= 1 && n <= 28)
            {
                int s = n - 1;
                // Symmetric sums share one rebate row, smaller sum first. HZ15 (sum 14) becomes
                // "和值13,14", and HZ1 (sum 0) becomes "和值0,27".
                return "和值" + Math.Min(s, 27 - s) + "," + Math.Max(s, 27 - s);
            }
        }
        return null;
    }

    /// <summary>
    /// Lays out controls at fixed 96-DPI coordinates, restores the settings and site slot, and
    /// defers network work to the Shown event.
    /// </summary>
    public PankouForm(CoreWebView2Environment env)
    {
        _env = env;
        if (AppIcon.Value != null) Icon = AppIcon.Value;
        Text = "极光PC28合集系统 — 盘口登录";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;   // 随主窗体 DPI 等比放大
        Width = 584;
        Height = 920;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimumSize = new Size(584, 780);

        // Defaults used when the settings file is missing or a line is empty.
        string nav = "nav.example", code = "00000", acc = "", pw = "";
        bool vis = true;
        int ruleIdx = 0, panIdx = 0;
        _siteIdx = 0;
        // Everything is read inside one try. A failure partway, for example a password line that
        // is not Base64, keeps the defaults for the lines after it.
        try
        {
            if (File.Exists(CfgFile))
            {
                var vv = File.ReadAllLines(CfgFile);
                if (vv.Length > 0 && vv[0] != "") nav = vv[0];
                if (vv.Length > 1 && vv[1] != "") code = vv[1];
                if (vv.Length > 2) acc = vv[2];
                if (vv.Length > 3 && vv[3] != "") pw = Sec.UnprotectString(vv[3]) ?? Encoding.UTF8.GetString(Convert.FromBase64String(vv[3]));
                if (vv.Length > 4) vis = vv[4] != "0";
                // Only "1" selects the second rule; any other value keeps index 0.
                if (vv.Length > 5 && vv[5] == "1") ruleIdx = 1;
                if (vv.Length > 6) int.TryParse(vv[6], out panIdx);
                if (panIdx < 0 || panIdx > 3) panIdx = 0;
                if (vv.Length > 7) int.TryParse(vv[7], out _siteIdx);
                if (_siteIdx < 0 || _siteIdx > 4) _siteIdx = 0;
            }
        }
        catch { }

        var slots = LoadSiteSlots();
        // If the slot file has nothing at this index, the slot is seeded from the settings-file
        // nav and code, so the boxes still show the last values typed.
        if (slots[_siteIdx] == null) slots[_siteIdx] = new SiteSlot { Nav = nav, Code = code, Routes = new List<string>() };
        nav = slots[_siteIdx].Nav;
        code = slots[_siteIdx].Code;

        var root = _root = new Panel { Dock = DockStyle.Fill };
        Controls.Add(root);

        _cbSite = new ComboBox { Left = 8, Top = 6, Width = 62, DropDownStyle = ComboBoxStyle.DropDownList };
        for (int i = 1; i <= 5; i++) _cbSite.Items.Add("站点" + i);
        _cbSite.SelectedIndex = _siteIdx;
        // Fires only on a real change. SwitchSite also ignores the current index.
        _cbSite.SelectedIndexChanged += delegate { SwitchSite(_cbSite.SelectedIndex); };
        root.Controls.Add(_cbSite);

        MkLabel(root, "导航：", 76, 10, 40);
        _nav = MkBox(root, 118, 6, nav, 96);
        MkLabel(root, "安全码：", 220, 10, 52);
        _code = MkBox(root, 274, 6, code, 56);

        var btnDetect = new Button { Left = 336, Top = 5, Width = 102, Text = "开始识别",
                                     Anchor = AnchorStyles.Top | AnchorStyles.Right };
        // Resolving also speed-tests, and its errors pop up a message box because the user started
        // it directly.
        btnDetect.Click += delegate { Run(DoResolve, true); };
        var btnSpeed = new Button { Left = 444, Top = 5, Width = 102, Text = "重新测速",
                                    Anchor = AnchorStyles.Top | AnchorStyles.Right };
        btnSpeed.Click += delegate { Run(DoSpeedFromList, false); };
        root.Controls.Add(btnDetect);
        root.Controls.Add(btnSpeed);

        _routes = new ListView
        {
            Left = 8, Top = 36, Width = 538, Height = 112, View = View.Details, FullRowSelect = true,
            GridLines = true, MultiSelect = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        _routes.Columns.Add("会员路线", 318);
        _routes.Columns.Add("速度", 70);
        _routes.Columns.Add("状态", 118);
        // Double-clicking only reports the row. The list's selection is what SelectedRoute reads
        // at login.
        _routes.DoubleClick += delegate { if (_routes.SelectedItems.Count > 0) _status.Text = "信息：已选路线 " + _routes.SelectedItems[0].Text; };
        root.Controls.Add(_routes);

        MkLabel(root, "会员账号：", 8, 162, 70);
        _acc = MkBox(root, 82, 158, acc, 118);
        MkLabel(root, "密码：", 206, 162, 42);
        _pw = MkBox(root, 250, 158, pw, 108);
        _pw.PasswordChar = '●';
        MkLabel(root, "二次验证：", 8, 194, 70);
        _mfa = MkBox(root, 82, 190, "", 66);
        var ll = new Label { Left = 154, Top = 194, Width = 200, ForeColor = Color.Gray, Text = "（盘口开了二次验证才需填）" };
        root.Controls.Add(ll);
        _btnLogin = new Button
        {
            Left = 366, Top = 158, Width = 180, Height = 54, Text = "盘口登录\r\n（验证码自动识别）",
            BackColor = Color.MediumSeaGreen, ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        _btnLogin.Click += delegate { Run(DoLogin, true); };
        root.Controls.Add(_btnLogin);

        var btnLogout = new Button { Left = 366, Top = 218, Width = 86, Height = 24, Text = "退出当前账号",
            Anchor = AnchorStyles.Top | AnchorStyles.Right };
        btnLogout.Click += delegate { DoLogout(); };
        var btnInfo = new Button { Left = 460, Top = 218, Width = 86, Height = 24, Text = "刷新账户",
            Anchor = AnchorStyles.Top | AnchorStyles.Right };
        btnInfo.Click += delegate { Run(DoInfo, false); };
        root.Controls.Add(btnLogout);
        root.Controls.Add(btnInfo);

        // 真实下注开关
        _ckAllowBet = new CheckBox
        {
            Left = 8, Top = 220, Width = 250, Text = "允许面板真实投注（默认开启）",
            Checked = PkHub.AllowBet, ForeColor = Color.Firebrick
        };
        // The switch is written to PkHub at once and saved to the settings file on every change.
        _ckAllowBet.CheckedChanged += delegate { PkHub.AllowBet = _ckAllowBet.Checked; SaveCfg(); };
        root.Controls.Add(_ckAllowBet);

        var gbInfo = new GroupBox { Left = 8, Top = 250, Width = 538, Height = 160, Text = "账户信息（多会员并存，下拉切换当前账号）",
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        root.Controls.Add(gbInfo);
        string[] titles = { "会员账号", "余额", "今日盈亏", "今日投注", "已结注数", "未结注数", "未结金额", "更新时间" };
        var lf = new Font("Microsoft YaHei UI", 8F);
        var vf = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold);
        for (int i = 0; i < _iv.Length; i++)
        {
            // Four columns of 132 px and two rows of 40 px. For example, i = 5 lands at x = 140, y
            // = 62.
            int x = 8 + (i % 4) * 132, y = 22 + (i / 4) * 40;
            var t = new Label { Left = x, Top = y + 2, Width = 66, ForeColor = Color.DimGray, Font = lf, Text = titles[i] + "：" };
            var v = new Label { Left = x + 66, Top = y, Width = 64, Font = vf, Text = "-" };
            gbInfo.Controls.Add(t);
            gbInfo.Controls.Add(v);
            _iv[i] = v;
        }
        var la = new Label { Left = 8, Top = 104, Width = 66, ForeColor = Color.DimGray, Font = lf, Text = "已登录：" };
        gbInfo.Controls.Add(la);
        _tabAccts = new FlowLayoutPanel
        {
            Left = 74, Top = 99, Width = 452, Height = 28, FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        gbInfo.Controls.Add(_tabAccts);
        _simLbl = new Label
        {
            Left = 8, Top = 128, Width = 522, Height = 30, ForeColor = Color.FromArgb(13, 148, 136),
            Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold),
            Text = "面板投注（今日·全部会员）：虚拟 -\r\n真实 -（今日按封盘转点切割，仅统计软件面板下注）",
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        gbInfo.Controls.Add(_simLbl);

        var btnEnter = new Button { Left = 8, Top = 418, Width = 96, Text = "盘内查看" };
        btnEnter.Click += delegate { DoEnterPan(); };
        _ckPanWin = new CheckBox { Left = 110, Top = 422, Width = 76, Text = "独立窗口", Checked = vis, Visible = false };
        var btnTb = new Button { Left = 192, Top = 418, Width = 104, Text = "刷新今日盈亏" };
        btnTb.Click += delegate { Run(DoBets, false); };
        var btnOd = new Button { Left = 302, Top = 418, Width = 104, Text = "刷新实时赔率" };
        btnOd.Click += delegate { Run(DoOddsRefresh, false); };
        _autoInfo = new CheckBox { Left = 414, Top = 422, Width = 130, Text = "15 秒自动刷新", Checked = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Right };
        root.Controls.Add(btnEnter);
        root.Controls.Add(_ckPanWin);
        root.Controls.Add(btnTb);
        root.Controls.Add(btnOd);
        root.Controls.Add(_autoInfo);

        _bets = new ListView
        {
            Left = 8, Top = 448, Width = 538, Height = 108, View = View.Details, FullRowSelect = true,
            GridLines = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        _bets.Columns.Add("期数", 88);
        _bets.Columns.Add("下注内容@赔率", 216);
        _bets.Columns.Add("金额", 80, HorizontalAlignment.Right);
        _bets.Columns.Add("结果(盈亏)", 96, HorizontalAlignment.Right);
        root.Controls.Add(_bets);

        _lblOddsSec = MkLabel(root, "实时赔率：", 8, 564, 64);
        _cbRule = new ComboBox { Left = 76, Top = 560, Width = 108, DropDownStyle = ComboBoxStyle.DropDownList };
        _cbRule.Items.AddRange(new object[] { "加拿大2.0", "加拿大网盘" });
        _cbRule.SelectedIndex = ruleIdx;
        MkLabel(root, "盘口：", 192, 564, 42);
        _cbPan = new ComboBox { Left = 236, Top = 560, Width = 62, DropDownStyle = ComboBoxStyle.DropDownList };
        _cbPan.Items.AddRange(new object[] { "A盘", "B盘", "C盘", "D盘" });
        _cbPan.SelectedIndex = panIdx;
        _tipOdds = new Label { Left = 306, Top = 564, Width = 240, ForeColor = Color.Gray,
            Text = "期望返还含退水，≥100% 为正期望" };
        root.Controls.Add(_cbRule);
        root.Controls.Add(_cbPan);
        root.Controls.Add(_tipOdds);
        // Changing rule or A–D while logged in calls DoOdds without force. A cached snapshot is
        // re-rendered, and only rebates are fetched again.
        _cbRule.SelectedIndexChanged += delegate { SaveCfg(); if (LoggedIn) Run(DoOdds, false); };
        _cbPan.SelectedIndexChanged += delegate { SaveCfg(); if (LoggedIn) Run(DoOdds, false); };

        _odds = new ListView
        {
            Left = 8, Top = 586, Width = 538, Height = 110, View = View.Details, FullRowSelect = true,
            GridLines = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        _odds.Columns.Add("类别", 50);
        _odds.Columns.Add("玩法", 100);
        _odds.Columns.Add("赔率", 66, HorizontalAlignment.Right);
        _odds.Columns.Add("退水", 62, HorizontalAlignment.Right);
        _odds.Columns.Add("理论", 72, HorizontalAlignment.Right);
        _odds.Columns.Add("期望返还", 92, HorizontalAlignment.Right);
        root.Controls.Add(_odds);

        _lblReb = MkLabel(root, "退水表：", 8, 704, 64);
        _tipReb = new Label { Left = 76, Top = 704, Width = 470, ForeColor = Color.Gray,
            Text = "盘口原始退水（%），面板按玩法行+所选盘口自动回填" };
        root.Controls.Add(_tipReb);

        _rebates = new ListView
        {
            Left = 8, Top = 724, Width = 538, Height = 108, View = View.Details, FullRowSelect = true,
            GridLines = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        _rebates.Columns.Add("玩法行", 110);
        _rebates.Columns.Add("A盘", 66, HorizontalAlignment.Right);
        _rebates.Columns.Add("B盘", 66, HorizontalAlignment.Right);
        _rebates.Columns.Add("C盘", 66, HorizontalAlignment.Right);
        _rebates.Columns.Add("D盘", 66, HorizontalAlignment.Right);
        _rebates.Columns.Add("单注上限", 80, HorizontalAlignment.Right);
        _rebates.Columns.Add("单期限额", 80, HorizontalAlignment.Right);
        root.Controls.Add(_rebates);

        _status = new Label
        {
            Dock = DockStyle.Bottom, Height = 22, Text = "信息：就绪", ForeColor = Color.DimGray
        };
        Controls.Add(_status);
        _status.BringToFront();
        // Applied after every control exists, so it reaches the whole tree.
        UiFix.Apply(this);
        // 窗口尺寸变化时重新分配注单/赔率/退水列表的高度与位置
        root.Resize += delegate { RelayoutRoot(); };

        // One 15-second tick serves three jobs: note display, the panel-bet totals and the account
        // refresh.
        _timer = new System.Windows.Forms.Timer { Interval = 15000 };
        _timer.Tick += delegate
        {
            string np = PkHub.NoteNow();
            // A note is shown only if it is non-empty, new, and no Run error is still inside its
            // 90-second window.
            if (np != "" && np != _lastNote && DateTime.Now > _errUntil)
            {
                _lastNote = np;
                // Notes containing "失败" are shown red; all others orange.
                _status.ForeColor = np.IndexOf("失败", StringComparison.Ordinal) >= 0 ? Color.Firebrick : Color.DarkOrange;
                _status.Text = "信息：" + np;
            }
            _simLbl.Text = "面板投注（今日·全部会员）：虚拟 投" + PkHub.TodaySimStake.ToString("0.00") + " 盈" + (PkHub.TodaySimPnl >= 0 ? "+" : "") + PkHub.TodaySimPnl.ToString("0.00") +
                           "\r\n真实 投" + PkHub.TodayRealStake.ToString("0.00") + " 盈" + (PkHub.TodayRealPnl >= 0 ? "+" : "") + PkHub.TodayRealPnl.ToString("0.00");
            double totPnl = PkHub.TodaySimPnl + PkHub.TodayRealPnl;
            _simLbl.ForeColor = totPnl >= 0 ? Color.Firebrick : Color.FromArgb(37, 99, 235);   // 盈=红 / 亏=蓝
            // A dirty flag forces one refresh even when auto refresh is off. Otherwise auto
            // refresh runs every tick while someone is logged in.
            if (PkHub.InfoDirty && PkHub.LoggedIn) { PkHub.InfoDirty = false; Run(DoInfo, false); }
            else if (_autoInfo.Checked && PkHub.LoggedIn) Run(DoInfo, false);
        };
        _timer.Start();
        // The timer is stopped and released with the window so no further ticks run.
        FormClosed += delegate { _timer.Stop(); _timer.Dispose(); };

        RefreshAccts();
        // The form can be opened while PkHub already holds accounts, so the title, account box and
        // status line are set from the active one.
        if (PkHub.LoggedIn)
        {
            Text = "极光PC28合集系统 — 盘口登录（当前：" + PkHub.Account + "）";
            _acc.Text = PkHub.Account ?? acc;
            _status.Text = "信息：已登录 " + PkHub.Account + " @ " + PkHub.Route + "（共 " + PkHub.Sessions.Count + " 个会员在线）";
            // Deferred to Shown because the worker's BeginInvoke needs the window handle, which
            // exists only after the form is shown.
            Shown += delegate { Run(DoInfo, false); };
        }

        // Routes remembered for this slot are listed with empty speed and status cells, then
        // retested once the form is shown.
        if (slots[_siteIdx].Routes.Count > 0)
        {
            foreach (string rt in slots[_siteIdx].Routes)
                _routes.Items.Add(new ListViewItem(new string[] { rt, "", "" }));
            _status.Text = "信息：已载入站点" + (_siteIdx + 1) + " 上次识别的 " + slots[_siteIdx].Routes.Count + " 条路线，自动测速中…";
            Shown += delegate { Run(DoSpeedFromList, false); };
        }
    }

    static SiteSlot[] LoadSiteSlots()
    {
        // Always returns five entries. Slots for missing, empty or unread lines stay null.
        var arr = new SiteSlot[5];
        try
        {
            if (File.Exists(SiteFile))
            {
                string[] ss = File.ReadAllLines(SiteFile);
                // Extra lines past five are ignored.
                for (int i = 0; i < 5 && i < ss.Length; i++)
                {
                    if (ss[i] == "") continue;
                    string[] f = ss[i].Split('|');
                    var s = new SiteSlot { Nav = f[0], Code = f.Length > 1 ? f[1] : "" };
                    if (f.Length > 2 && f[2] != "")
                        foreach (string it in f[2].Split(','))
                            if (it != "" && !s.Routes.Contains(it)) s.Routes.Add(it);
                    arr[i] = s;
                }
            }
        }
        catch { }
        return arr;
    }

    void SaveSiteSlots(SiteSlot[] slots)
    {
        try
        {
            string[] ss = new string[5];
            for (int i = 0; i < 5; i++)
                ss[i] = slots[i] == null ? "" : (slots[i].Nav + "|" + slots[i].Code + "|" + string.Join(",", slots[i].Routes));
            File.WriteAllLines(SiteFile, ss);
        }
        catch { }
    }

    void SaveCurrentSite()
    {
        // The file is reread first so that only the current slot is replaced and the other four
        // survive.
        var slots = LoadSiteSlots();
        var r = new List<string>();
        // The route list is saved in on-screen order.
        foreach (ListViewItem it in _routes.Items) r.Add(it.Text);
        slots[_siteIdx] = new SiteSlot { Nav = _nav.Text.Trim(), Code = _code.Text.Trim(), Routes = r };
        SaveSiteSlots(slots);
    }

    void SwitchSite(int idx)
    {
        if (idx == _siteIdx || idx < 0 || idx > 4) return;
        // The outgoing site is saved under the old index before _siteIdx changes. Reversing these
        // two steps would write it into the new slot.
        SaveCurrentSite();
        _siteIdx = idx;
        // Persists the new index, so the next start opens on this site.
        SaveCfg();
        var slots = LoadSiteSlots();
        var t = slots[idx];
        // An unset slot clears both boxes.
        _nav.Text = t != null ? t.Nav : "";
        _code.Text = t != null ? t.Code : "";
        _routes.Items.Clear();
        if (t != null && t.Routes.Count > 0)
        {
            foreach (string rt in t.Routes) _routes.Items.Add(new ListViewItem(new string[] { rt, "", "" }));
            _status.Text = "信息：站点" + (idx + 1) + " 已载入上次识别的 " + t.Routes.Count + " 条路线，自动测速中…";
            Run(DoSpeedFromList, false);
        }
        else _status.Text = "信息：站点" + (idx + 1) + " 暂无记忆，请填导航地址+安全码后点「开始识别」";
    }

    static Label MkLabel(Control p, string text, int l, int t, int w)
    {
        // Labels sit 3 px lower than the given top so their text lines up with text boxes placed
        // at that same top.
        var lb = new Label { Left = l, Top = t + 3, Width = w, Text = text, AutoSize = true };
        p.Controls.Add(lb);
        return lb;
    }

    TextBox MkBox(Control p, int l, int t, string text, int w)
    {
        var tb = new TextBox { Left = l, Top = t, Width = w, Text = text ?? "" };
        p.Controls.Add(tb);
        return tb;
    }

    bool LoggedIn { get { return PkHub.LoggedIn; } }

    // ---------------- 异步执行 ----------------
    void Run(Action a, bool popupErr = false)
    {
        // popupErr=true 时出错另弹框提示
        UseWaitCursor = true;
        // Set on the UI thread before the work starts. Successful operations replace it with their
        // own message.
        _status.Text = "信息：处理中…";
        Task.Run(() =>
        {
            try { a(); }
            catch (Exception ex)
            {
                while (ex is AggregateException && ex.InnerException != null) ex = ex.InnerException;
                string msg;
                // HttpClient reports a request timeout as TaskCanceledException, so this case is
                // worded as an unanswered route.
                if (ex is TaskCanceledException) msg = "响应超时（15秒无应答）——当前路线不可用，请重新「开始识别」测速优选后再登录";
                else if (ex is HttpRequestException || ex is WebException || ex is System.Net.Sockets.SocketException)
                    msg = "网络连接失败（" + ex.Message.Split('\n')[0] + "）——当前路线不可用，请重新「开始识别」测速优选后再登录";
                else msg = ex.Message.Split('\n')[0];
                BeginInvoke(new Action(delegate
                {
                    _status.ForeColor = Color.Firebrick;
                    _status.Text = "信息：" + msg;
                    // Holds the error against timer notes for 90 seconds.
                    _errUntil = DateTime.Now.AddSeconds(90);
                    if (popupErr) MessageBox.Show(msg, "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            }
            finally { BeginInvoke(new Action(delegate { UseWaitCursor = false; })); }
        });
    }

    void DoResolve()
    {
        // Runs on a worker. The nav text is passed as typed, while the code is trimmed.
        var routes = _pk.ResolveRoutes(_nav.Text, _code.Text.Trim());
        // Posted before SpeedAll posts any speed result. BeginInvoke runs posts in order, so the
        // rows exist before their speed cells are filled.
        BeginInvoke(new Action(delegate
        {
            _routes.Items.Clear();
            foreach (string rt in routes) _routes.Items.Add(new ListViewItem(new string[] { rt, "", "" }));
            _status.Text = "信息：识别到 " + routes.Count + " 条会员路线，自动测速中…";
            SaveCfg();
            SaveCurrentSite();
        }));
        SpeedAll(routes);
    }

    void DoSpeedFromList()
    {
        var list = new List<string>();
        // Invoke, not BeginInvoke, because the list must be copied before this worker thread
        // continues.
        Invoke(new Action(delegate { foreach (ListViewItem it in _routes.Items) list.Add(it.Text); }));
        if (list.Count == 0) throw new Exception("请先「开始识别」获取路线");
        SpeedAll(list);
    }

    void SpeedAll(List<string> routes)
    {
        var sp = new Dictionary<string, int>();
        // Routes are tested one at a time, and each row updates as soon as its own result arrives.
        foreach (string rt in routes)
        {
            int ms = _pk.SpeedTest(rt);
            sp[rt] = ms;
            string r = rt;
            BeginInvoke(new Action(delegate
            {
                foreach (ListViewItem it in _routes.Items)
                {
                    if (it.Text != r) continue;
                    // A negative time means the test failed. Under 400 ms is shown as fast,
                    // anything else as fair.
                    it.SubItems[1].Text = ms < 0 ? "-" : ms + " ms";
                    it.SubItems[2].Text = ms < 0 ? "失败" : (ms < 400 ? "极快" : "一般");
                    it.ForeColor = ms < 0 ? Color.Gray : (ms < 400 ? Color.Green : Color.DarkOrange);
                }
            }));
        }
        string best = null; int bm = int.MaxValue;
        // Only successful tests are considered, and strict < keeps the first of equal times.
        foreach (var kv in sp) if (kv.Value >= 0 && kv.Value < bm) { bm = kv.Value; best = kv.Key; }
        BeginInvoke(new Action(delegate
        {
            if (best != null)
            {
                // Selecting the fastest row makes SelectedRoute, and so the next login, use it.
                foreach (ListViewItem it in _routes.Items) it.Selected = (it.Text == best);
                _status.Text = "信息：测速完成，已自动优选最快路线（" + bm + " ms），点击「盘口登录」即可";
            }
            else _status.Text = "信息：测速完成（全部失败），双击选用路线";
        }));
    }

    string SelectedRoute()
    {
        // With no selection, the first row is used.
        if (_routes.SelectedItems.Count > 0) return _routes.SelectedItems[0].Text;
        if (_routes.Items.Count > 0) return _routes.Items[0].Text;
        throw new Exception("请先「开始识别」获取路线");
    }

    void RefreshAccts()
    {
        // Can be called from workers, so it re-posts itself to the UI thread.
        if (InvokeRequired) { BeginInvoke(new Action(RefreshAccts)); return; }
        _tabAccts.SuspendLayout();
        // The old buttons and the font they share are released, not just removed.
        Font oldFont = _tabAccts.Controls.Count > 0 ? _tabAccts.Controls[0].Font : null;
        for (int i = _tabAccts.Controls.Count - 1; i >= 0; i--) _tabAccts.Controls[i].Dispose();
        if (oldFont != null) oldFont.Dispose();
        _tabAccts.Controls.Clear();
        var f = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold);
        foreach (string a in PkHub.AccountList())
        {
            // The active account's button gets the dark fill with white text; the others are
            // light.
            bool sel = (a == PkHub.ActiveAccount);
            var b = new Button
            {
                Text = a, AutoSize = true, Height = 23, Margin = new Padding(0, 1, 4, 0),
                FlatStyle = FlatStyle.Flat, Font = f, Cursor = Cursors.Hand,
                BackColor = sel ? Color.FromArgb(5, 122, 85) : Color.FromArgb(226, 232, 240),
                ForeColor = sel ? Color.White : Color.FromArgb(71, 85, 105)
            };
            b.FlatAppearance.BorderColor = sel ? Color.FromArgb(5, 122, 85) : Color.FromArgb(203, 213, 225);
            b.Click += delegate
            {
                // Sets the active account by the button text, then rebuilds the buttons so the
                // highlight moves, and refreshes that account's info.
                PkHub.SetActive(b.Text);
                Text = "极光PC28合集系统 — 盘口登录（当前：" + PkHub.Account + "）";
                RefreshAccts();
                if (LoggedIn) Run(DoInfo, false);
            };
            _tabAccts.Controls.Add(b);
        }
        _tabAccts.ResumeLayout();
    }

    void DoLogin()
    {
        // 路线列表回 UI 线程读取
        string route = null, routeErr = null, acc = null, pw = null, mfa = null, nav = null, code = null;
        // The route and the boxes are read on the UI thread. The exception is captured, so the
        // worker throws the message itself. The password is not trimmed; the other boxes are.
        Invoke(new Action(delegate
        {
            acc = _acc.Text.Trim(); pw = _pw.Text; mfa = _mfa.Text.Trim(); nav = _nav.Text.Trim(); code = _code.Text.Trim();
            try { route = SelectedRoute(); }
            catch (Exception e) { routeErr = e.Message; }
        }));
        if (route == null) throw new Exception(routeErr ?? "请先「开始识别」获取路线");
        if (acc == "" || pw == "") throw new Exception("请输入会员账号和密码");
        // The result is "OK", a string starting "MFA:", or another string whose first four
        // characters are a prefix. Only the text after the prefix is shown.
        string result = _pk.Login(route, acc, pw, mfa);
        if (result == "OK")
        {
            // Registers the logged-in session with PkHub under the label "站点N" for the current
            // slot.
            PkHub.SetLogin(_pk, "站点" + (_siteIdx + 1));
            var entry = PkHub.EntryOf(PkHub.ActiveAccount);
            // Keeps the password, nav and code on the hub entry for this account.
            if (entry != null) { entry.Pw = pw; entry.Nav = nav; entry.Code = code; }
            // The hub key may differ from the typed account when that name is already online; the
            // status line notes this.
            string dispKey = PkHub.ActiveAccount;
            // The next login starts from a new session, so the one now held by PkHub is not
            // reused.
            _pk = new PkSession();
            BeginInvoke(new Action(delegate
            {
                _status.ForeColor = Color.DimGray;
                _status.Text = "信息：登录成功！" + dispKey + " @ " + route + (dispKey != acc ? "（与已有会员同名，已按盘口区分）" : "") + "（可在账户信息区下拉切换会员）";
                Text = "极光PC28合集系统 — 盘口登录（当前：" + dispKey + "）";
                RefreshAccts();
                SaveCfg();
            }));
            // Called directly, since this is already on the worker thread, so the account box
            // fills right after login.
            DoInfo();
        }
        else if (result.StartsWith("MFA:"))
        {
            // No exception is thrown here. The user only has to fill the second box and press
            // login again.
            BeginInvoke(new Action(delegate
            {
                _status.ForeColor = Color.DarkOrange;
                _status.Text = "信息：需要二次验证码——请填入后重新点登录（" + result.Substring(4) + "）";
            }));
        }
        else
        {
            BeginInvoke(new Action(delegate
            {
                _status.ForeColor = Color.Firebrick;
                _status.Text = "信息：登录失败——" + result.Substring(4);
                MessageBox.Show("盘口返回：\n\n" + result.Substring(4) + "\n\n请核对后重试；若提示验证码相关，可直接再点一次「盘口登录」自动重试。",
                    "登录失败 · " + acc, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }));
        }
    }

    void DoLogout()
    {
        var who = PkHub.Account;
        // After this, LoggedIn and PkHub.Account describe whichever account remains, if any.
        PkHub.Logout();                       // 仅移除当前账号，其它会员继续在线
        // The embedded view is collapsed only when no account is left.
        if (_panHost != null && !LoggedIn) { _panHost.Visible = false; _panSplit.Visible = false; _btnPanToggle.Text = "展开盘口 ◂"; }
        // Value labels go back to "-" and black, since PnL colouring may have changed them.
        for (int i = 0; i < _iv.Length; i++) { _iv[i].Text = "-"; _iv[i].ForeColor = Color.Black; }
        _bets.Items.Clear(); _odds.Items.Clear(); _rebates.Items.Clear();
        RefreshAccts();
        Text = LoggedIn ? "极光PC28合集系统 — 盘口登录（当前：" + PkHub.Account + "）" : "极光PC28合集系统 — 盘口登录";
        _status.Text = LoggedIn ? "信息：已退出 " + who + "；当前切换到 " + PkHub.Account : "信息：已退出盘口登录（全部账号均已退出）";
        // Loads the next active account straight away.
        if (LoggedIn) Run(DoInfo, false);
    }

    void DoInfo()
    {
        if (!LoggedIn) throw new Exception("请先盘口登录");
        // The active entry is captured once, so its summary and the stored fields belong to the
        // same account.
        var active = PkHub.Active;
        string bal, tBet, tPnl, oBet;
        int tCnt, oCnt;
        active.Session.GetSummary(out bal, out tCnt, out tBet, out tPnl, out oCnt, out oBet);
        // 回写会话
        active.Balance = bal; active.TodayCnt = tCnt; active.TodayBet = tBet; active.TodayPnl = tPnl;
        active.OpenCnt = oCnt; active.OpenBet = oBet; active.InfoTime = DateTime.Now;
        BeginInvoke(new Action(delegate
        {
            // The account label names the captured entry, so it always matches the figures beside
            // it.
            _iv[0].Text = active.Account ?? "-";
            _iv[1].Text = bal;
            _iv[2].Text = tPnl;
            _iv[2].ForeColor = PnlColor(tPnl);
            _iv[3].Text = tBet;
            _iv[4].Text = tCnt + " 注";
            _iv[5].Text = oCnt + " 注";
            _iv[6].Text = oBet;
            _iv[7].Text = DateTime.Now.ToString("HH:mm:ss");
            _status.ForeColor = Color.DimGray;
            _status.Text = "信息：账户信息已刷新";
        }));
    }

    static Color PnlColor(string pnl)
    {
        decimal v;
        // Commas and plus signs are removed before parsing. "+1,234.50" parses as 1234.50 and is
        // shown red; negatives are blue; zero or unparsable text is black.
        if (decimal.TryParse((pnl ?? "").Replace(",", "").Replace("+", ""), out v))
            return v > 0 ? Color.FromArgb(200, 30, 30) : (v < 0 ? Color.FromArgb(30, 90, 200) : Color.Black);
        return Color.Black;
    }

    void DoBets()
    {
        if (!LoggedIn) throw new Exception("请先盘口登录");
        List<string[]> rows; string sumBet, sumPnl;
        // Rows are string arrays in the column order of _bets; the sums come back as strings.
        PkHub.Session.GetTodaySettled(out rows, out sumBet, out sumPnl);
        BeginInvoke(new Action(delegate
        {
            _bets.Items.Clear();
            foreach (var r in rows)
            {
                var li = new ListViewItem(r);
                // The fourth cell is the result, which decides the row colour.
                if (r.Length > 3) li.ForeColor = PnlColor(r[3]);
                _bets.Items.Add(li);
            }
            // Empty totals are shown as "-".
            _status.Text = "信息：今日已结 " + rows.Count + " 注；合计下注 " + (sumBet == "" ? "-" : sumBet) + "，盈亏 " + (sumPnl == "" ? "-" : sumPnl);
        }));
    }

    /// <summary>
    /// Used after a rule or A–D change; reuses the cache.
    /// </summary>
    void DoOdds() { DoOdds(false); }
    /// <summary>
    /// Used by the refresh button; always fetches.
    /// </summary>
    void DoOddsRefresh() { DoOdds(true); }

    class OddsSnap
    {
        /// <summary>
        /// Raw odds strings keyed by bet key, as the session returned them, plus the time of the
        /// fetch.
        /// </summary>
        public Dictionary<string, string> Mid, Dw2, Dw3;
        public DateTime At;
    }
    /// <summary>
    /// One snapshot per lottery type. It lives as long as the form and is not tied to any account.
    /// </summary>
    readonly Dictionary<string, OddsSnap> _oddsCache = new Dictionary<string, OddsSnap>();

    void DoOdds(bool force)
    {
        if (!LoggedIn) throw new Exception("请先盘口登录");
        bool rule20 = true;
        int pan = 0;
        // Combo box indexes are read on the UI thread before any network work.
        Invoke(new Action(delegate
        {
            rule20 = (_cbRule.SelectedIndex == 0);
            pan = _cbPan.SelectedIndex;
        }));
        // Rule 0 queries one lottery type and rule 1 the other. The cache key is the same string.
        string lt = rule20 ? "JND282" : "JND28WEB";
        // All fetches and rebate lookups below use this one session, even if the active account
        // changes meanwhile.
        PkSession ses = PkHub.Session; // 先固定会话
        OddsSnap snap;
        if (!force && _oddsCache.TryGetValue(lt, out snap))
        {
            // A cache hit still reloads rebates, so the rebate table and expectation column follow
            // the current session.
            ses.LoadRebates();
            RenderOdds(snap, rule20, pan, ses, "缓存 " + snap.At.ToString("HH:mm:ss"));
            return;
        }
        ses.LoadRebates();
        // The grouped odds and both digit-position lists are requested at once. WaitAll ends with
        // an AggregateException if any fails, and Run unwraps it.
        var trMid = Task.Run(() => ses.GetOddsByMid("HZ,DX,DS,ZH,SB,TMBS,JDX,BZ", lt));
        var trDw2 = Task.Run(() => ses.GetOdds("DW2", lt));
        var trDw3 = Task.Run(() => ses.GetOdds("DW3", lt));
        Task.WaitAll(trMid, trDw2, trDw3);
        snap = new OddsSnap { Mid = trMid.Result, Dw2 = trDw2.Result, Dw3 = trDw3.Result, At = DateTime.Now };
        // Replaces any older snapshot for this lottery type.
        _oddsCache[lt] = snap;
        RenderOdds(snap, rule20, pan, ses, "实时 " + snap.At.ToString("HH:mm:ss"));
    }

    void RenderOdds(OddsSnap snap, bool rule20, int pan, PkSession ses, string tag)
    {
        // Dictionaries are taken from the snapshot before posting, so the UI step does not read
        // the snapshot object.
        var mid = snap.Mid; var dw2 = snap.Dw2; var dw3 = snap.Dw3;
        BeginInvoke(new Action(delegate
        {
            _odds.Items.Clear();
            // Two-sided rows follow TwoSidedOrder, and keys the site did not return are skipped.
            foreach (string key in TwoSidedOrder)
            {
                if (mid.ContainsKey(key)) _odds.Items.Add(OddsItem("两面", key, mid[key], rule20, pan, ses));
            }
            // Sum rows in sum order, HZ1 (sum 0) to HZ28 (sum 27).
            for (int s = 1; s <= 28; s++)
            {
                string key = "HZ" + s;
                if (mid.ContainsKey(key)) _odds.Items.Add(OddsItem("和值", key, mid[key], rule20, pan, ses));
            }
            // Each digit-position list is shown as one row using its first value. Its size appears
            // in the name.
            if (dw2.Count > 0) _odds.Items.Add(OddsItem("定位", "DW2", FirstVal(dw2), rule20, pan, ses, "二字定位(" + dw2.Count + "项)"));
            if (dw3.Count > 0) _odds.Items.Add(OddsItem("定位", "DW3", FirstVal(dw3), rule20, pan, ses, "三字定位(" + dw3.Count + "项)"));
            double best = -2; string bestName = "";
            foreach (ListViewItem it in _odds.Items)
                if (it.Tag is double && (double)it.Tag > best) { best = (double)it.Tag; bestName = it.SubItems[1].Text; }
            // "ABCD"[pan] turns index 2 into 'C' for the message.
            _status.Text = "信息：赔率 " + _odds.Items.Count + " 行（" + (rule20 ? "加拿大2.0" : "加拿大网盘") + " / " + "ABCD"[pan] + "盘 · " + tag + "，切换不重新加载）" + (bestName == "" ? "" : "｜期望最高 " + bestName + " " + (best * 100).ToString("0.##") + "%");

            _rebates.Items.Clear();
            if (ses.Rebates != null)
            {
                foreach (var kv in ses.Rebates)
                    _rebates.Items.Add(new ListViewItem(new string[] { kv.Key, kv.Value[0], kv.Value[1], kv.Value[2], kv.Value[3], kv.Value[4], kv.Value[5] }));
            }
        }));
    }

    static ListViewItem OddsItem(string cat, string key, string oddsStr, bool rule20, int pan, PkSession ses, string nameOverride = null)
    {
        string nm = nameOverride ?? OddsName(key);
        // Unparsable odds leave 0, so ev drops to just the refunded part b.
        double odds; double.TryParse(oddsStr, out odds);
        double fair, ev;
        CalcFair(key, rule20, odds, out fair, out ev);
        double rebate = -1; string rebStr = "—";
        string row = RebateRow(key);
        if (row != null && ses.Rebates != null && ses.Rebates.ContainsKey(row))
        {
            // The first run of digits and dots in the chosen column is taken as a percent. "1.5%"
            // gives 1.5, which becomes 0.015.
            var m = Regex.Match(ses.Rebates[row][pan] ?? "", @"([\d.]+)");
            if (m.Success) { rebate = double.Parse(m.Groups[1].Value) / 100.0; rebStr = m.Groups[1].Value + "%"; }
        }
        // The rebate is added only when both ev and the rebate exist. With ev 0.97 and a 1.5%
        // rebate, exp = 0.985 and is shown "98.5%".
        double exp = ev >= 0 ? ev + Math.Max(rebate, 0) : -1;
        var li = new ListViewItem(new string[] {
            cat, nm, oddsStr, rebStr,
            fair > 0 ? fair.ToString("0.###") : "—",
            exp >= 0 ? (exp * 100).ToString("0.##") + "%" : "—"
        });
        // The expectation is kept on the row so RenderOdds can find the best one without parsing
        // text.
        li.Tag = exp;
        // 1 or more is red (positive), 0.96 up to 1 is black, and lower is dim gray. Rows with no
        // expectation keep the default colour.
        if (exp >= 0) li.ForeColor = exp >= 1 ? Color.FromArgb(200, 30, 30) : (exp >= 0.96 ? Color.Black : Color.DimGray);
        return li;
    }

    // 两面(MID)项名显示顺序
    static readonly string[] TwoSidedOrder = new string[] { "DX1", "DX2", "DS3", "DS4", "ZH7", "ZH8", "ZH9", "ZH10", "SB1", "SB2", "SB3", "JDX5", "JDX6", "BZ4", "TMBS5" };

    static string FirstVal(Dictionary<string, string> d)
    {
        // Returns the first value the dictionary enumerates, or "-" when empty.
        foreach (var kv in d) return kv.Value;
        return "-";
    }

    // 盘内查看：独立窗口（PanViewForm）
    void DoEnterPan()
    {
        // A route is required as well, because the view is opened against it.
        if (!LoggedIn || PkHub.Route == null)
        {
            _status.Text = "信息：请先盘口登录";
            return;
        }
        try
        {
            // The new window gets the active account's session and the shared WebView2
            // environment.
            new PanViewForm(_env, PkHub.Session).Show();   // 传入当前账号的会话
            _status.Text = "信息：已打开盘内查看（独立窗口）";
        }
        catch (Exception ex) { _status.Text = "信息：盘内查看失败 " + ex.Message; }
    }

    // 右侧盘内查看（WebView2 内嵌 + 缩放适配）
    void BuildEmbedPan()
    {
        // Hidden until a page is shown. Fill docking makes it take the space left beside the
        // splitter.
        _panHost = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Color.White };
        // The splitter keeps at least 420 px for the left side and 320 px for the pane.
        _panSplit = new Splitter { Dock = DockStyle.Left, Width = 4, Visible = false, BackColor = Color.FromArgb(148, 163, 184), MinExtra = 320, MinSize = 420 };
        _panWv = new WebView2 { Dock = DockStyle.Fill };

        var bar = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(226, 232, 240) };
        _panLbl = new Label { Left = 8, Top = 5, Width = 480, ForeColor = Color.FromArgb(15, 23, 42), Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold), Text = "盘内查看" };
        var btnOut = new Button { Text = "−", Width = 34, Height = 20, Top = 3, Anchor = AnchorStyles.Top | AnchorStyles.Right, ForeColor = Color.FromArgb(15, 23, 42) };
        var btnIn = new Button { Text = "+", Width = 34, Height = 20, Top = 3, Anchor = AnchorStyles.Top | AnchorStyles.Right, ForeColor = Color.FromArgb(15, 23, 42) };
        var btnFit = new Button { Text = "适配", Width = 48, Height = 20, Top = 3, Anchor = AnchorStyles.Top | AnchorStyles.Right, ForeColor = Color.FromArgb(15, 23, 42) };
        _btnPanToggle = new Button { Text = "收起盘口 ▸", Width = 86, Height = 20, Top = 3, Anchor = AnchorStyles.Top | AnchorStyles.Right, ForeColor = Color.FromArgb(15, 23, 42) };
        bar.Controls.Add(_panLbl); bar.Controls.Add(btnOut); bar.Controls.Add(btnIn); bar.Controls.Add(btnFit); bar.Controls.Add(_btnPanToggle);
        // The buttons are placed from the bar's right edge on every layout, so they keep their
        // spacing as the bar resizes.
        bar.Layout += (s, e) => { btnOut.Left = bar.Width - 260; btnIn.Left = bar.Width - 220; btnFit.Left = bar.Width - 180; _btnPanToggle.Left = bar.Width - 126; };

        var tlp = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0) };
        // A fixed 26 px toolbar row above a page row that takes the rest.
        tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tlp.Controls.Add(bar, 0, 0);
        tlp.Controls.Add(_panWv, 0, 1);
        _panHost.Controls.Add(tlp);

        Controls.Add(_panHost);
        Controls.Add(_panSplit);
        // Child indexes set the z-order, which WinForms also uses for docking order. The status
        // bar is moved to the last index.
        Controls.SetChildIndex(_panHost, 0);
        Controls.SetChildIndex(_panSplit, 1);
        Controls.SetChildIndex(_root, 2);
        Controls.SetChildIndex(_status, Controls.Count - 1);

        btnOut.Click += (s, e) => SetEmbedZoom(-0.1);
        btnIn.Click += (s, e) => SetEmbedZoom(0.1);
        btnFit.Click += (s, e) => FitEmbedZoom();
        // The timer acts as a 250 ms delay. Each size change restarts it, so the fit runs once
        // after resizing stops.
        var fitTimer = new System.Windows.Forms.Timer { Interval = 250 };
        fitTimer.Tick += delegate { fitTimer.Stop(); if (_panHost.Visible) FitEmbedZoom(); };
        SizeChanged += delegate { if (_panHost != null && _panHost.Visible) { fitTimer.Stop(); fitTimer.Start(); } };
        _btnPanToggle.Click += (s, e) =>
        {
            // Collapsing hides the pane and splitter and returns to a fixed normal-state size.
            // Expanding goes through DoEnterPan.
            if (_panHost.Visible) { _panHost.Visible = false; _panSplit.Visible = false; _btnPanToggle.Text = "展开盘口 ◂"; WindowState = FormWindowState.Normal; Width = 584; Height = 736; }
            else DoEnterPan();
        };
    }

    // ---- 高 DPI 自适应：所有布局/字体常量按屏幕 DPI 等比放大 ----
    float DpiS()
    {
        // Scale factor against 96 DPI, for example 1.5 at 144 DPI. It falls back to 1 if no
        // Graphics can be made.
        try { using (var g = CreateGraphics()) return g.DpiX / 96f; } catch { return 1f; }
    }
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        float s = DpiS();
        // The constructor's minimum size is in 96-DPI pixels, so it is scaled here once the handle
        // exists.
        MinimumSize = new Size((int)(584 * s), (int)(780 * s));
    }

    // 根 Panel 尺寸变化时按 DPI 等比重排注单/赔率/退水列表的高度与纵坐标，其余控件不动
    void RelayoutRoot()
    {
        // Resize can fire before all lists exist, so nothing happens until they do.
        if (_root == null || _odds == null || _rebates == null || _bets == null) return;
        float s = DpiS();
        Func<int, int> S = v => (int)Math.Round(v * s);
        // Extra root height beyond the design height, shared out: a quarter each to bets and odds,
        // and the rest to rebates. At scale 1 with a 1059 px root: delta = 200 and share = 50, so
        // bets are 158 high, the odds section starts at 614, odds at 636 are 160 high, and rebates
        // start at 826 and get 229.
        int delta = _root.Height - S(RootDesignH);
        int share = delta / 4;
        // 今日注单：加高该组本身，下面的赔率组随之下移
        int bHt = Math.Max(S(60), S(108) + share);
        _bets.Height = bHt;
        int oTop = S(448) + bHt + S(8);
        if (_lblOddsSec != null) _lblOddsSec.Top = oTop + S(3);
        // The combo boxes sit 4 px above the section top, and the label 3 px below it, matching
        // the constructor's offsets.
        if (_cbRule != null) _cbRule.Top = oTop - S(4);
        if (_cbPan != null) _cbPan.Top = oTop - S(4);
        if (_tipOdds != null) _tipOdds.Top = oTop;
        int tTop = oTop + S(22);
        _odds.Top = tTop;
        int oHt = Math.Max(S(60), S(110) + share);
        _odds.Height = oHt;
        int tbTop = tTop + oHt + S(10);
        if (_lblReb != null) _lblReb.Top = tbTop + S(3);
        if (_tipReb != null) _tipReb.Top = tbTop;
        _rebates.Top = tbTop + S(20);
        // The rebate list takes whatever height is left down to 4 px above the root's bottom, with
        // at least 50 scaled pixels.
        _rebates.Height = Math.Max(S(50), _root.Height - _rebates.Top - S(4));
    }

    // ---- 缩放 + 适配 ----
    void SetEmbedZoom(double delta)
    {
        // Does nothing until the WebView2 core exists.
        if (_panWv == null || _panWv.CoreWebView2 == null) return;
        try
        {
            // Each step changes zoom by 0.1, kept within 0.3 to 2.5.
            _panWv.ZoomFactor = Math.Max(0.3, Math.Min(2.5, _panWv.ZoomFactor + delta));
        }
        catch { }
    }

    async void FitEmbedZoom()
    {
        // Skipped when the core is missing or the control is under 100 px wide.
        if (_panWv == null || _panWv.CoreWebView2 == null || _panWv.Width < 100) return;
        try
        {
            // 取 documentElement/body.scrollWidth 与各同源 iframe 的 scrollWidth 最大值
            string jsw = await _panWv.CoreWebView2.ExecuteScriptAsync(
                "(function(){var w=0;try{w=Math.max(document.body?document.body.scrollWidth:0,document.documentElement?document.documentElement.scrollWidth:0);}catch(e){}" +
                "try{var fs=window.frames;for(var i=0;i<fs.length;i++){try{var d=fs[i].document;var fw=Math.max(d.body?d.body.scrollWidth:0,d.documentElement.scrollWidth);if(fw>w)w=fw;}catch(e){}}}catch(e){}" +
                "return (w||1200).toString();})()");
            double pageW;
            // The script result is a JSON string, so its quotes are trimmed. Widths under 400 or
            // unparsable text fall back to 1200.
            if (!double.TryParse(jsw.Trim('"'), out pageW) || pageW < 400) pageW = 1200;
            // Zoom is control width over page width. A 900 px view of a 1200 px page gives 0.75,
            // kept within 0.2 to 2.5.
            _panWv.ZoomFactor = Math.Max(0.2, Math.Min(2.5, _panWv.Width / pageW));
        }
        catch { }
    }

    // 用当前登录账号的会话取路线、同步 Cookie 并导航
    async void EmbedNavigate()
    {
        try
        {
            // Uses the environment passed to the constructor, so this view shares it with other
            // WebView2 windows.
            await _panWv.EnsureCoreWebView2Async(_env);
            WvSec.HardenBrowser(_panWv.CoreWebView2.Settings);
            var cm = _panWv.CoreWebView2.CookieManager;
            // PkHub.Route must be an absolute URL, or the Uri constructor throws and the catch
            // reports it.
            var u = new Uri(PkHub.Route);
            foreach (Cookie c in PkHub.Session.Cookies.GetCookies(u))
                cm.AddOrUpdateCookie(cm.CreateCookie(c.Name, c.Value, u.Host, c.Path == "" ? "/" : c.Path));
            _panLbl.Text = PkHub.Route + "（可用 − / + / 适配 调整画面比例）";
            // Every finished navigation triggers a fit. The direct call just below also fits once
            // right away.
            _panWv.CoreWebView2.NavigationCompleted += delegate { FitEmbedZoom(); };   // 导航完成自动适配
            _panWv.CoreWebView2.Navigate(PkHub.Route + "/Home/Index");
            FitEmbedZoom();
            _status.Text = "信息：盘内查看已嵌入窗口右侧";
        }
        catch (Exception ex) { _status.Text = "信息：盘内查看初始化失败 " + ex.Message; }
    }

    void SaveCfg()
    {
        try
        {
            // The line order here is the order the constructor reads back. Any new value must be
            // appended at the end to keep older files readable.
            File.WriteAllLines(CfgFile, new string[] { _nav.Text.Trim(), _code.Text.Trim(), _acc.Text.Trim(), _pw.Text == "" ? "" : (Sec.ProtectString(_pw.Text) ?? ""), _ckPanWin.Checked ? "1" : "0", _cbRule.SelectedIndex.ToString(), _cbPan.SelectedIndex.ToString(), _siteIdx.ToString(), _ckAllowBet.Checked ? "1" : "0" });
        }
        catch { }
    }
}
