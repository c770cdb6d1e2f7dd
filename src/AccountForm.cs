/*
 * Shows a tabbed sign-in dialog in which each tab gathers input, checks it locally and posts one
 * JSON action through CloudApi. On success it records the session in AuthSession and closes with
 * OK, leaving Key and ExpTs for the caller. Login, register and renew all end in FinishWithKey,
 * which re-checks the key with Lic.Parse and fills in a missing expiry. The direct-key tab also
 * works offline: it prefers the cloud's answer, else uses a date key's own date or a locally
 * stored first-use time. The remembered account and password live in a two-line file that the
 * constructor reads and SaveRemember writes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// 登录窗口（账号功能）：注册、登录、修改密码、密钥续期、密钥直登；账号密码保存到 cfg 目录。
/// 同一账号可在任意电脑登录使用。
/// </summary>
internal class AccountForm : Form
{
    /// <summary>
    /// Set only just before the dialog closes with OK; ExpTs is a UTC Unix time in milliseconds,
    /// the same scale as DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() used throughout.
    /// </summary>
    public string Key;
    public long ExpTs;
    /// <summary>
    /// Line one holds the remembered account and line two the protected password; either line may
    /// be empty.
    /// </summary>
    private static readonly string AccFile = Path.Combine(Cfg.BaseDir, "account.cfg");
    /// <summary>
    /// Accepts 4 to 24 ASCII letters and digits with at least one of each: "abc1" passes, while
    /// "abcd" (no digit) and "ab1" (too short) fail.
    /// </summary>
    private static readonly Regex AccountRe = new Regex("^(?=.*[A-Za-z])(?=.*\\d)[A-Za-z0-9]{4,24}$", RegexOptions.Compiled);

    private readonly Label _status;
    private readonly TextBox _liAcc, _liPw;
    private readonly CheckBox _liRemAcc, _liRemPw;
    private readonly TextBox _rgAcc, _rgPw, _rgKey;
    private readonly TextBox _cpAcc, _cpOld, _cpNew;
    private readonly TextBox _rkAcc, _rkPw, _rkKey;
    private readonly TextBox _dkKey;

    public AccountForm(string currentKey)
    {
        if (AppIcon.Value != null) Icon = AppIcon.Value;
        Text = "极光PC28合集系统 " + Program.VERSION + " — 账号登录"; Width = 500; Height = 352;
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false;

        // Any failure reading the remember file is swallowed, so the form opens with empty fields
        // instead of failing.
        string lastAccount = "", lastPassword = ""; bool remAcc = false, remPw = false;
        try
        {
            if (File.Exists(AccFile))
            {
                var f = File.ReadAllLines(AccFile);
                // An empty first line leaves the remember-account box unchecked.
                if (f.Length >= 1) { lastAccount = f[0]; remAcc = f[0].Length > 0; }
                if (f.Length >= 2 && f[1].Length > 0)
                {
                    // When unprotecting returns null, the line is tried as plain Base64 of UTF-8
                    // text; if that also fails, the password stays empty and remember-password
                    // stays unchecked.
                    var pw = Sec.UnprotectString(f[1]);
                    if (pw == null)
                    {
                        try { pw = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(f[1])); }
                        catch { pw = null; }
                    }
                    if (pw != null) { lastPassword = pw; remPw = true; }
                }
            }
        }
        catch { }

        var tabs = new TabControl { Left = 8, Top = 8, Width = 468, Height = 236 };

        var tabLogin = new TabPage("登录");
        MkLabel(tabLogin, "账号：", 20, 22);
        _liAcc = MkBox(tabLogin, 90, 18, lastAccount);
        MkLabel(tabLogin, "密码：", 20, 58);
        _liPw = MkBox(tabLogin, 90, 54, lastPassword); _liPw.PasswordChar = '●';
        // Both boxes start checked or unchecked according to what the remember file held.
        _liRemAcc = new CheckBox { Left = 90, Top = 90, Width = 90, Text = "记住账号", Checked = remAcc };
        _liRemPw = new CheckBox { Left = 190, Top = 90, Width = 90, Text = "记住密码", Checked = remPw };
        var btnLogin = new Button { Left = 340, Top = 18, Width = 104, Height = 96, Text = "登 录" };
        btnLogin.Click += (s, e) => DoLogin(false);
        var linkReg = new LinkLabel { Left = 90, Top = 120, Width = 160, Text = "没有账号？点这里注册" };
        // Switches to the register tab, which is index 1 by the order in which the pages are added
        // below.
        linkReg.LinkClicked += (s, e) => tabs.SelectedIndex = 1;
        tabLogin.Controls.Add(_liRemAcc); tabLogin.Controls.Add(_liRemPw);
        tabLogin.Controls.Add(btnLogin); tabLogin.Controls.Add(linkReg);
        tabs.TabPages.Add(tabLogin);

        var tabReg = new TabPage("注册");
        MkLabel(tabReg, "账号：", 20, 18);
        _rgAcc = MkBox(tabReg, 100, 14, "");
        MkLabel(tabReg, "密码：", 20, 50);
        _rgPw = MkBox(tabReg, 100, 46, ""); _rgPw.PasswordChar = '●';
        MkLabel(tabReg, "密钥：", 20, 82);
        // Prefilled with the key passed in by the caller, so a user who already has one only adds
        // an account and password.
        _rgKey = MkBox(tabReg, 100, 78, currentKey ?? ""); _rgKey.Width = 340;
        var hintR = new Label { Left = 20, Top = 112, Width = 430, Height = 40, ForeColor = Color.Gray, Text = "账号需为 4-24 位字母+数字组合，密码 6 位以上。\n注册后账号与密钥绑定，同一账号可在任意电脑登录使用。" };
        var btnReg = new Button { Left = 100, Top = 158, Width = 160, Height = 34, Text = "注册并登录" };
        btnReg.Click += (s, e) => DoRegister();
        tabReg.Controls.Add(hintR); tabReg.Controls.Add(btnReg);
        tabs.TabPages.Add(tabReg);

        // 修改密码
        var tabChp = new TabPage("修改密码");
        MkLabel(tabChp, "账号：", 20, 18);
        _cpAcc = MkBox(tabChp, 100, 14, lastAccount);
        MkLabel(tabChp, "原密码：", 6, 50);
        _cpOld = MkBox(tabChp, 100, 46, ""); _cpOld.PasswordChar = '●';
        MkLabel(tabChp, "新密码：", 6, 82);
        _cpNew = MkBox(tabChp, 100, 78, ""); _cpNew.PasswordChar = '●';
        var btnChp = new Button { Left = 100, Top = 120, Width = 160, Height = 34, Text = "修改密码" };
        btnChp.Click += (s, e) => DoChpass();
        tabChp.Controls.Add(btnChp);
        tabs.TabPages.Add(tabChp);

        // 密钥续期（用原账号密码绑定新密钥时长）
        var tabRekey = new TabPage("密钥续期");
        MkLabel(tabRekey, "账号：", 20, 18);
        _rkAcc = MkBox(tabRekey, 100, 14, lastAccount);
        MkLabel(tabRekey, "密码：", 20, 50);
        _rkPw = MkBox(tabRekey, 100, 46, ""); _rkPw.PasswordChar = '●';
        MkLabel(tabRekey, "新密钥：", 6, 82);
        _rkKey = MkBox(tabRekey, 100, 78, ""); _rkKey.Width = 340;
        var hintRk = new Label { Left = 20, Top = 112, Width = 430, Height = 34, ForeColor = Color.Gray, Text = "到期前绑入新密钥=续期：在剩余有效期上累加新密钥时长；已过期则从现在开始。" };
        var btnRk = new Button { Left = 100, Top = 152, Width = 160, Height = 34, Text = "续期并登录" };
        btnRk.Click += (s, e) => DoRekey();
        tabRekey.Controls.Add(hintRk); tabRekey.Controls.Add(btnRk);
        tabs.TabPages.Add(tabRekey);

        // 密钥直登（离线可用：本地校验密钥）
        var tabDirect = new TabPage("密钥直登");
        var dkInfo = new Label { Left = 16, Top = 14, Width = 430, Height = 34, Text = "无网络时使用。输入授权密钥（JND28-到期日/时长-标识-校验码）：" };
        _dkKey = new TextBox { Left = 16, Top = 52, Width = 430, Text = currentKey ?? "" };
        var btnDk = new Button { Left = 240, Top = 92, Width = 100, Text = "确定" };
        var btnDkExit = new Button { Left = 352, Top = 92, Width = 94, Text = "退出" };
        btnDk.Click += (s, e) =>
        {
            // The third value from Lic.Parse is handed to LocalActivate as the hour count for
            // duration keys.
            string k = _dkKey.Text.Trim(); int t; DateTime d; int idh;
            if (!Lic.Parse(k, out t, out d, out idh)) { SetStatus("密钥无效。"); return; }
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long exp = 0;
            // A type 1 (fixed date) key is rejected here, before any network call, once its date
            // has passed; a type 2 key gets no expiry at this point.
            if (t == 1) { exp = Lic.DateExpTs(d); if (exp < now) { SetStatus("密钥已过期。"); return; } }
            // 有网则以云端返回的到期时间为准
            try
            {
                UseWaitCursor = true;
                string raw = CloudApi.Post("{\"action\":\"keylogin\",\"key\":\"" + CloudApi.Escape(k) + "\"}");
                // A positive expTs from the cloud replaces the local one; a rejection whose
                // message contains 到期 stops the login, while other rejections and any exception
                // fall through to the offline path.
                if (CloudApi.Ok(raw)) { AuthSession.Id = CloudApi.Field(raw, "session"); long e0 = CloudApi.Num(raw, "expTs"); if (e0 > 0) exp = e0; }
                else { string em = CloudApi.Field(raw, "error"); if (em != null && em.Contains("到期")) { SetStatus(em); return; } }
            }
            catch { }
            finally { UseWaitCursor = false; }
            // Only a duration key that still has no expiry uses the local first-use clock; for
            // example, first use at 1,000,000 ms with 24 hours gives 1,000,000 + 86,400,000 =
            // 87,400,000.
            if (t == 2 && exp <= 0) { exp = LocalActivate(k, idh); if (exp < now) { SetStatus("密钥已到期，请续期。"); return; } }
            Key = k; ExpTs = exp;
            // Account is cleared because this path signs in by key alone; AuthSession.Id was set
            // above only if the cloud accepted the key.
            AuthSession.Account = null; AuthSession.Key = k; AuthSession.ExpTs = exp;
            DialogResult = DialogResult.OK; Close();
        };
        btnDkExit.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        tabDirect.Controls.Add(dkInfo); tabDirect.Controls.Add(_dkKey);
        tabDirect.Controls.Add(btnDk); tabDirect.Controls.Add(btnDkExit);
        tabs.TabPages.Add(tabDirect);

        // The initial text contains 初始化, so it matches the grey that SetStatus's colour rule gives
        // such messages.
        _status = new Label { Left = 10, Top = 250, Width = 292, Height = 20, ForeColor = Color.DimGray, Text = "信息：应用程序初始化成功！" };
        var btnUpd = new Button { Left = 306, Top = 246, Width = 82, Height = 24, Text = "检查更新" };
        btnUpd.Click += (s, e) => Updater.CheckAsync(true);
        var btnCs = new Button { Left = 394, Top = 246, Width = 82, Height = 24, Text = "联系客服" };
        btnCs.Click += (s, e) => { try { System.Diagnostics.Process.Start("https://support.example/contact"); } catch { } };
        var btnRb = new Button { Left = 306, Top = 276, Width = 170, Height = 24, Text = "回滚本机到上一版" };
        btnRb.Click += (s, e) => Updater.RollbackAsync();
        Controls.Add(tabs); Controls.Add(_status); Controls.Add(btnUpd); Controls.Add(btnCs); Controls.Add(btnRb);
        // Enter triggers login from any tab, and Escape closes with Cancel just as the exit button
        // does.
        AcceptButton = btnLogin; CancelButton = btnDkExit;
        UiFix.Apply(this);
    }

    private static Label MkLabel(Control p, string text, int l, int t)
    {
        // Shifted 3 pixels down so the label text lines up with a text box placed at the same top.
        var lb = new Label { Left = l, Top = t + 3, Width = 68, Text = text }; p.Controls.Add(lb); return lb;
    }
    private TextBox MkBox(Control p, int l, int t, string text)
    {
        var tb = new TextBox { Left = l, Top = t, Width = 230, Text = text ?? "" }; p.Controls.Add(tb); return tb;
    }

    private void SetStatus(string m)
    {
        _status.Text = "信息：" + m;
        // The colour follows the message text: 成功 gives green, otherwise 初始化 gives grey, and
        // anything else red; m must not be null, since Contains is called on it.
        _status.ForeColor = m.Contains("成功") ? Color.DarkGreen : (m.Contains("初始化") ? Color.DimGray : Color.Firebrick);
    }

    /// <summary>密钥直登本地激活计时（无网兜底）：时间记录落在 keyact-&lt;标识&gt;.txt（UTC毫秒）。</summary>
    private static long LocalActivate(string key, int hours)
    {
        // On any file error the hours count from now and nothing is kept, so each such call starts
        // a fresh period.
        try
        {
            string[] p = key.Split('-');
            // The file name uses the third dash-separated part of the key, so "A-B-C-D" maps to
            // keyact-C.txt, and keys with fewer parts share keyact-x.txt.
            string f = Path.Combine(Cfg.BaseDir, "keyact-" + (p.Length >= 3 ? p[2] : "x") + ".txt");
            long first;
            // An existing positive timestamp is reused, so the expiry counts from first activation
            // rather than from each launch.
            if (File.Exists(f) && long.TryParse(File.ReadAllText(f).Trim(), out first) && first > 0)
                return first + (long)hours * 3600000L;
            // On first activation on this machine the current time is stored, so later launches
            // reuse it.
            first = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            File.WriteAllText(f, first.ToString());
            return first + (long)hours * 3600000L;
        }
        catch { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)hours * 3600000L; }
    }

    private void SaveRemember(string acc, string pw)
    {
        try
        {
            // The account is written when either box is checked, so a remembered password always
            // comes with its account.
            string a = (_liRemAcc.Checked || _liRemPw.Checked) ? acc : "";
            // The password is stored only in protected form; a null from ProtectString writes an
            // empty line, which the constructor treats as nothing remembered.
            string p = _liRemPw.Checked ? (Sec.ProtectString(pw) ?? "") : "";
            // The whole file is rewritten each time, so unchecking both boxes replaces what was
            // remembered with two empty lines.
            File.WriteAllLines(AccFile, new string[] { a, p });
        }
        catch { }
    }

    private void FinishWithKey(string key, long expTs, string expText, string session, string acc)
    {
        int t; DateTime d; int id;
        // A server-supplied key that fails local parsing blocks the login and leaves AuthSession
        // untouched.
        if (key == null || !Lic.Parse(key, out t, out d, out id))
        {
            SetStatus("云端返回的密钥本地校验失败，请重试或用「密钥直登」。"); return;
        }
        // With no expiry from the server, a date key falls back to its own date; a duration key
        // has nothing local to count from on this path, so it stops.
        if (expTs <= 0)
        {
            if (t == 1) expTs = Lic.DateExpTs(d);
            else { SetStatus("时长密钥需联网激活计时（当前服务端未返回到期时间）。"); return; }
        }
        // AuthSession is filled before Key, ExpTs and the OK result, so everything read after the
        // dialog closes is already set.
        AuthSession.Id = session; AuthSession.Account = acc; AuthSession.Key = key; AuthSession.ExpTs = expTs;
        SetStatus("登录成功！授权至 " + (expText ?? "") + "，正在进入…");
        Key = key; ExpTs = expTs; DialogResult = DialogResult.OK; Close();
    }

    private void DoLogin(bool auto)
    {
        string acc = _liAcc.Text.Trim(), pw = _liPw.Text;
        // These are the same local rules the register tab uses, checked before any network call.
        if (!AccountRe.IsMatch(acc)) { SetStatus("账号需为 4-24 位字母+数字组合。"); return; }
        if (pw.Length < 6) { SetStatus("密码需 6 位以上。"); return; }
        UseWaitCursor = true;
        try
        {
            string raw = CloudApi.Post("{\"action\":\"login\",\"account\":\"" + CloudApi.Escape(acc) + "\",\"password\":\"" + CloudApi.Escape(pw) + "\"}");
            if (CloudApi.Ok(raw))
            {
                // Saved only after the server accepts, so a rejected password is never remembered.
                SaveRemember(acc, pw);
                FinishWithKey(CloudApi.Field(raw, "key"), CloudApi.Num(raw, "expTs"), CloudApi.Field(raw, "exp"), CloudApi.Field(raw, "session"), acc);
            }
            else SetStatus(CloudApi.Field(raw, "error") ?? "登录失败。");
        }
        catch (Exception ex) { SetStatus("网络连接失败：" + ex.Message + "（可用「密钥直登」）"); }
        finally { UseWaitCursor = false; }
    }

    private void DoRegister()
    {
        string acc = _rgAcc.Text.Trim(), pw = _rgPw.Text, key = _rgKey.Text.Trim();
        if (!AccountRe.IsMatch(acc)) { SetStatus("账号需为 4-24 位字母+数字组合。"); return; }
        if (pw.Length < 6) { SetStatus("密码需 6 位以上。"); return; }
        int t; DateTime d; int idh;
        if (!Lic.Parse(key, out t, out d, out idh)) { SetStatus("密钥无效，请核对。"); return; }
        // An expired date key is refused locally; a duration key is not time-checked here.
        if (t == 1 && Lic.DateExpTs(d) < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { SetStatus("该固定日密钥已过期。"); return; }
        UseWaitCursor = true;
        try
        {
            string raw = CloudApi.Post("{\"action\":\"register\",\"account\":\"" + CloudApi.Escape(acc)
                + "\",\"password\":\"" + CloudApi.Escape(pw) + "\",\"key\":\"" + CloudApi.Escape(key) + "\"}");
            if (CloudApi.Ok(raw))
            {
                // Registering turns on both remember boxes, so the new account and password are
                // always saved.
                _liRemAcc.Checked = _liRemPw.Checked = true;
                SaveRemember(acc, pw);
                // The key the user typed, not one returned by the server, is passed on for
                // checking and session setup.
                FinishWithKey(key, CloudApi.Num(raw, "expTs"), CloudApi.Field(raw, "exp"), CloudApi.Field(raw, "session"), acc);
            }
            else SetStatus(CloudApi.Field(raw, "error") ?? "注册失败。");
        }
        catch (Exception ex) { SetStatus("网络连接失败：" + ex.Message); }
        finally { UseWaitCursor = false; }
    }

    private void DoChpass()
    {
        string acc = _cpAcc.Text.Trim(), oldPw = _cpOld.Text, newPw = _cpNew.Text;
        if (!AccountRe.IsMatch(acc)) { SetStatus("账号需为 4-24 位字母+数字组合。"); return; }
        // Only the new password's length is checked locally; the old one is sent as typed.
        if (newPw.Length < 6) { SetStatus("新密码需 6 位以上。"); return; }
        UseWaitCursor = true;
        try
        {
            string raw = CloudApi.Post("{\"action\":\"chpass\",\"account\":\"" + CloudApi.Escape(acc)
                + "\",\"oldPassword\":\"" + CloudApi.Escape(oldPw) + "\",\"newPassword\":\"" + CloudApi.Escape(newPw) + "\"}");
            // The form stays open after a password change, so the user still signs in from the
            // login tab.
            SetStatus(CloudApi.Ok(raw) ? "密码修改成功！" : (CloudApi.Field(raw, "error") ?? "修改失败。"));
        }
        catch (Exception ex) { SetStatus("网络连接失败：" + ex.Message); }
        finally { UseWaitCursor = false; }
    }

    private void DoRekey()
    {
        string acc = _rkAcc.Text.Trim(), pw = _rkPw.Text, key = _rkKey.Text.Trim();
        if (!AccountRe.IsMatch(acc)) { SetStatus("账号需为 4-24 位字母+数字组合。"); return; }
        int t; DateTime d; int idh;
        // The new key gets the same parse and expiry checks as at registration.
        if (!Lic.Parse(key, out t, out d, out idh)) { SetStatus("新密钥无效，请核对。"); return; }
        if (t == 1 && Lic.DateExpTs(d) < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { SetStatus("该固定日密钥已过期。"); return; }
        UseWaitCursor = true;
        try
        {
            string raw = CloudApi.Post("{\"action\":\"rekey\",\"account\":\"" + CloudApi.Escape(acc)
                + "\",\"password\":\"" + CloudApi.Escape(pw) + "\",\"key\":\"" + CloudApi.Escape(key) + "\"}");
            // Renewal neither saves remembered credentials nor changes the remember boxes.
            if (CloudApi.Ok(raw)) FinishWithKey(key, CloudApi.Num(raw, "expTs"), CloudApi.Field(raw, "exp"), CloudApi.Field(raw, "session"), acc);
            else SetStatus(CloudApi.Field(raw, "error") ?? "续期失败。");
        }
        catch (Exception ex) { SetStatus("网络连接失败：" + ex.Message); }
        finally { UseWaitCursor = false; }
    }
}
