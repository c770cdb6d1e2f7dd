/*
 * Checks an online manifest and accepts it only when the RSA signature over its SHA-256 field
 * verifies and the package URL is https on the fixed host, then asks the user and hands off to
 * DownloadAndApply. RollbackAsync reads a history list instead, picks the second-to-last entry,
 * applies the same signature and host checks, writes a pin file holding the newest version, and
 * calls the same download path. The pin file is the only state the two share: CheckAsync skips any
 * online version not newer than the pin and deletes the pin once a newer one appears.
 * DownloadAndApply streams the package with a progress dialog, checks its hash, writes the new
 * executable beside the running one and exits, leaving a batch script to swap the files and
 * restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

static class Updater {
    const string VerUrl      = "https://updates.example/update/version.json";
    const string RollbackApi = "https://updates.example/api/rollback";
    // 环境变量 JND28_UPDATE_URL / JND28_ROLLBACK_URL 可改指（默认官方地址）
    /// <summary>
    /// Kept in the base directory, so the pin survives the executable swap; it holds a single
    /// version string.
    /// </summary>
    static string PinFile { get { return Path.Combine(Cfg.BaseDir, "rollback-pin.txt"); } }

    /// <summary>
    /// Returns null when the file is missing, blank after trimming or unreadable, so any read
    /// failure behaves as no pin.
    /// </summary>
    static string ReadPin() { try { if (File.Exists(PinFile)) { string p = File.ReadAllText(PinFile).Trim(); if (p.Length > 0) return p; } } catch { } return null; }
    /// <summary>
    /// Failures are swallowed, so a rollback still proceeds if the pin cannot be written.
    /// </summary>
    static void WritePin(string v) { try { if (File.Exists(PinFile)) File.SetAttributes(PinFile, FileAttributes.Normal); File.WriteAllText(PinFile, v); File.SetAttributes(PinFile, File.GetAttributes(PinFile) | FileAttributes.Hidden); } catch { } }
    static void DeletePin() { try { if (File.Exists(PinFile)) File.Delete(PinFile); } catch { } }
    /// <summary>
    /// Ordinal compare after each digit run is padded to ten places, so P1.10.0 ranks above P1.9.7.
    /// </summary>
    static int VerCmp(string a, string b) { return string.CompareOrdinal(Regex.Replace(a, "\\d+", m => m.Value.PadLeft(10, '0')), Regex.Replace(b, "\\d+", m => m.Value.PadLeft(10, '0'))); }

    // 启动时静默检查；有新版且校验通过就弹窗询问是否更新
    public static void CheckAsync() { CheckAsync(false); }
    // manual=true：用户手动点"检查更新"，无更新/失败也给出结果（不吞掉检查结果）
    public static async void CheckAsync(bool manual) {
        try {
            using (HttpClient http = new HttpClient()) {
                http.Timeout = TimeSpan.FromSeconds(15);
                http.DefaultRequestHeaders.Add("User-Agent", "AuroraPC28/" + Cfg.Ver);
                // The ticks value changes on every call, so caches along the way cannot serve an
                // old manifest.
                string json = await http.GetStringAsync((Environment.GetEnvironmentVariable("JND28_UPDATE_URL") ?? VerUrl) + "?t=" + DateTime.Now.Ticks);
                // Fields are taken by regex, not by a JSON parser, so the first match of each key
                // wins. A hash that is not exactly 64 hex digits, or a signature with other
                // characters, fails to match and is rejected below.
                Match mv = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                Match mu = Regex.Match(json, "\"url\"\\s*:\\s*\"([^\"]+)\"");
                Match mha= Regex.Match(json, "\"sha256\"\\s*:\\s*\"([0-9a-fA-F]{64})\"");
                Match msig=Regex.Match(json, "\"sig\"\\s*:\\s*\"([A-Za-z0-9]+)\"");   // 清单签名
                // Only manual checks report anything; the startup check returns silently on every
                // path.
                if (!mv.Success || !mu.Success) { if (manual) MessageBox.Show("暂未获取到版本信息，请稍后再试。", "极光PC28合集系统 · 检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // The signed message is a fixed prefix plus the lowercase hash, so the signature
                // covers the package hash only, while the URL is checked separately against the
                // host.
                string ver = mv.Groups[1].Value, url = mu.Groups[1].Value;
                // ★ 强制签名校验：清单中的 sha256 必须带有效的 RSA 签名
                //   清单没签名 / 验签不过 → 直接拒绝这条更新
                if (!mha.Success || !msig.Success || !Sec.RsaVerify("AuroraPC28-UPDATE:" + mha.Groups[1].Value.ToLowerInvariant(), msig.Groups[1].Value)) {
                    if (manual) MessageBox.Show("更新清单签名校验失败，已拒绝更新。\n请从官方渠道获取完整包。", "极光PC28合集系统 · 检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Lowercased to match the hex text that DownloadAndApply computes from the
                // downloaded bytes.
                string sha = mha.Groups[1].Value.ToLowerInvariant();
                // Requires an absolute https URL whose host equals the fixed update host, compared
                // case-insensitively; relative URLs, http and other hosts are refused.
                Uri updateUri; if (!Uri.TryCreate(url, UriKind.Absolute, out updateUri) || updateUri.Scheme != "https" || !string.Equals(updateUri.Host, "updates.example", StringComparison.OrdinalIgnoreCase)) { if (manual) MessageBox.Show("更新地址不在官方域名白名单内，已拒绝更新。", "极光PC28合集系统 · 检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                string pin = ReadPin();
                // Versions compare through VerCmp: with a pin of 2.1, an online 2.1 or 2.0 is
                // skipped while 2.2 and 2.10 pass on.
                if (pin != null && VerCmp(ver, pin) <= 0) { if (manual) MessageBox.Show("本机已回滚并钉住版本（线上 " + ver + " 已跳过）。\n发布更新版本后会再次提示；如想立即跟随线上版，删除 " + PinFile + " 即可。", "极光PC28合集系统 · 检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // A newer online version ends the hold, so normal updating resumes from here.
                if (pin != null) DeletePin();   // 线上已出比钉版本更新的 → 取消钉住恢复正常更新
                // An online version equal to the running one counts as up to date.
                if (VerCmp(ver, Cfg.Ver) <= 0) { if (manual) MessageBox.Show("当前已是最新版本（" + Cfg.Ver + "）。", "极光PC28合集系统 · 检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                DialogResult rb = MessageBox.Show("发现新版本 " + ver + "（当前 " + Cfg.Ver + "）。\n是否现在更新？\n更新会自动下载最新版并重启软件，面板设置不受影响。", "极光PC28合集系统 · 在线更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (rb != DialogResult.Yes) return;
                // DownloadAndApply catches its own errors, so the catch below mostly sees network
                // and manifest failures.
                await DownloadAndApply(ver, url, sha);
            }
        } catch (Exception ex) {
            // The method is async void and returns no task to observe, so every error has to be
            // handled here.
            if (manual) MessageBox.Show("检查更新失败：" + ex.Message + "\n请检查网络后重试。", "极光PC28合集系统 · 检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // 历史版本回滚：拉云端历史 JSON 列表，回到上一个版本；回滚也走哈希+RSA 校验，沿用更新链
    public static async void RollbackAsync() {
        try {
            using (HttpClient http = new HttpClient()) {
                http.Timeout = TimeSpan.FromSeconds(15);
                http.DefaultRequestHeaders.Add("User-Agent", "AuroraPC28/" + Cfg.Ver);
                // Uses the same cache-busting ticks as the manifest check, plus an action
                // parameter.
                string json = await http.GetStringAsync((Environment.GetEnvironmentVariable("JND28_ROLLBACK_URL") ?? RollbackApi) + "?action=status&t=" + DateTime.Now.Ticks);
                // 解析平铺数组 [{"version":"..","url":"..","sha256":"..","sig":".."}, ...]（最新在末尾）
                List<string> vs = new List<string>(), us = new List<string>(), chs = new List<string>(), sigs = new List<string>();
                // Keys must appear in exactly this order with no extra fields; entries of any
                // other shape are skipped. An empty sig still matches, so it can be refused with a
                // message later.
                foreach (Match me in Regex.Matches(json, "\\{\"version\"\\s*:\\s*\"([^\"]+)\"\\s*,\\s*\"url\"\\s*:\\s*\"([^\"]+)\"\\s*,\\s*\"sha256\"\\s*:\\s*\"([0-9a-fA-F]{64})\"\\s*,\\s*\"sig\"\\s*:\\s*\"([A-Za-z0-9]*)\"\\s*\\}")) {
                    // A repeated version overwrites the earlier entry's URL, hash and signature
                    // but keeps its position; for example, versions 1, 2, 1 give the list [1, 2]
                    // with the last data for 1.
                    int idx = vs.IndexOf(me.Groups[1].Value);
                    if (idx >= 0) { us[idx] = me.Groups[2].Value; chs[idx] = me.Groups[3].Value; sigs[idx] = me.Groups[4].Value; }
                    else { vs.Add(me.Groups[1].Value); us.Add(me.Groups[2].Value); chs.Add(me.Groups[3].Value); sigs.Add(me.Groups[4].Value); }
                }
                // At least two distinct versions are needed: the last is taken as the newest and
                // the one before it as the target.
                if (vs.Count < 2) { MessageBox.Show("云端暂无可回滚的历史版本。", "极光PC28合集系统 · 回滚", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // The target is chosen by position in the list, not by comparing version strings.
                int latestIdx = vs.Count - 1, targetIdx = vs.Count - 2;
                string latestVer = vs[latestIdx];
                // The rollback target must pass the same signed-hash check as an update.
                string ver = vs[targetIdx], url = us[targetIdx], sha = chs[targetIdx].ToLowerInvariant(), sig = sigs[targetIdx];
                // ★ 签名强制：回滚目标必须带有效签名；无签名/验签失败一律拒绝
                if (sig.Length == 0 || !Sec.RsaVerify("AuroraPC28-UPDATE:" + sha, sig)) { MessageBox.Show("回滚目标签名校验失败，已拒绝回滚。", "极光PC28合集系统 · 回滚", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // The same https and host rule as CheckAsync.
                Uri rollbackUri; if (!Uri.TryCreate(url, UriKind.Absolute, out rollbackUri) || rollbackUri.Scheme != "https" || !string.Equals(rollbackUri.Host, "updates.example", StringComparison.OrdinalIgnoreCase)) { MessageBox.Show("回滚目标地址不在官方域名白名单内，已拒绝回滚。", "极光PC28合集系统 · 回滚", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                DialogResult rb = MessageBox.Show("把本机回滚到 " + ver + "？\n（本机当前 " + Cfg.Ver + "，线上最新 " + latestVer + "）\n\n仅影响本台电脑，其他电脑不受影响。\n回滚后自动更新会跳过 " + latestVer + "，直到发布更新的版本。", "极光PC28合集系统 · 回滚", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (rb != DialogResult.Yes) return;
                // Because the pin is written before the download, a refused or failed download
                // still leaves it in place.
                WritePin(latestVer);   // 先钉住，再装目标（装完的版小于钉住版，检查更新会跳过 latestVer）
                await DownloadAndApply(ver, url, sha);
            }
        } catch (Exception ex) { MessageBox.Show("回滚失败：" + ex.Message + "\n请检查网络后重试。", "极光PC28合集系统 · 回滚", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    // ★ 共用：把指定 ver 的包下下来 → 校验哈希 → 替换 exe → 重启（更新与回滚共用这条可信链）
    static async Task DownloadAndApply(string ver, string url, string expectHash) {
        // 下载进度框：正在下载 / 多少 MB / 进度条
        Form dlg = new Form();
        dlg.Text = "极光PC28合集系统 · 正在更新到 " + ver;
        dlg.Width = 440; dlg.Height = 140; dlg.FormBorderStyle = FormBorderStyle.FixedDialog; dlg.MaximizeBox = false; dlg.MinimizeBox = false;
        dlg.StartPosition = FormStartPosition.CenterScreen;
        if (AppIcon.Value != null) dlg.Icon = AppIcon.Value;
        Label lab = new Label(); lab.Left = 16; lab.Top = 12; lab.Width = 390; lab.Text = "正在连接更新服务器…";
        ProgressBar bar = new ProgressBar(); bar.Left = 16; bar.Top = 42; bar.Width = 390; bar.Height = 18; bar.Minimum = 0; bar.Maximum = 100; bar.Value = 0;
        dlg.Controls.Add(lab); dlg.Controls.Add(bar);
        // The dialog is shown modeless, so the awaits below return to the UI thread and the label
        // and bar can be updated directly.
        dlg.Show(); dlg.BringToFront();
        try {
            byte[] data;
            // A 3xx response then fails EnsureSuccessStatusCode instead of leaving the checked
            // host.
            HttpClientHandler handler = new HttpClientHandler(); handler.AllowAutoRedirect = false;   // 不跟随重定向
            using (handler)
            using (HttpClient http = new HttpClient(handler)) {
                // This timeout is longer than the check's because the whole package body is read
                // through this client.
                http.Timeout = TimeSpan.FromSeconds(180);
                http.DefaultRequestHeaders.Add("User-Agent", "AuroraPC28/" + Cfg.Ver);
                // ResponseHeadersRead returns once the headers arrive, so the body can be read in
                // chunks for progress.
                using (HttpResponseMessage resp = await http.GetAsync(url + "?t=" + DateTime.Now.Ticks, HttpCompletionOption.ResponseHeadersRead)) {
                    resp.EnsureSuccessStatusCode();
                    // Zero when the server sends no length, which selects the label that shows
                    // only the byte count.
                    long total = resp.Content.Headers.ContentLength ?? 0;
                    using (Stream bodyStream = await resp.Content.ReadAsStreamAsync())
                    using (MemoryStream ms = new MemoryStream()) {
                        byte[] buf = new byte[65536]; long read = 0; int n;
                        while ((n = await bodyStream.ReadAsync(buf, 0, buf.Length)) > 0) {
                            ms.Write(buf, 0, n); read += n;
                            // For example, 5 MB read of 20 MB gives 25; the cap keeps the bar in
                            // range if more bytes arrive than announced.
                            if (total > 0) { int pct = (int)(read * 100 / total); bar.Value = Math.Min(100, pct); lab.Text = "正在下载新版本 " + ver + " … " + (read / 1024.0 / 1024.0).ToString("0.0") + " MB / " + (total / 1024.0 / 1024.0).ToString("0.0") + " MB（" + pct + "%）"; }
                            else { lab.Text = "正在下载新版本 " + ver + " … 已下载 " + (read / 1024.0 / 1024.0).ToString("0.0") + " MB"; }
                        }
                        // The whole package is held in memory until it is hashed and written.
                        data = ms.ToArray();
                    }
                }
            }
            // Bodies under 100 KB are refused before hashing.
            if (data.Length < 102400) throw new Exception("下载内容不完整（仅 " + data.Length + " 字节）");
            //   ① 校验通过 → 替换 → 自动重启
            //   ② 校验失败 → 关下载框 → 弹"已拒绝安装"
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                // Lowercase hex without dashes, the same form as expectHash, so plain string
                // equality decides.
                string got = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                if (got != expectHash) {
                    // Close errors are ignored so the refusal message is still shown.
                    try { dlg.Close(); } catch { }
                    MessageBox.Show("更新包校验失败（哈希与签名不符），已拒绝安装。\n可能是网络劫持或包损坏，请重试或从官方渠道获取完整包。", "极光PC28合集系统 · 在线更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                lab.Text = "校验通过，正在替换并重启软件…"; bar.Value = 100;
                string exePath = Application.ExecutablePath;   // 当前 exe 自身
                string newExe  = exePath + ".new";
                string bakExe  = exePath + ".bak";
                // The new bytes go to a side file because the running executable is locked while
                // in use; a write failure falls to the outer catch.
                File.WriteAllBytes(newExe, data);
                // 先把当前 exe 备份一份（安全网，万一替换失败能 copy 回来）
                try { if (File.Exists(bakExe)) File.SetAttributes(bakExe, FileAttributes.Normal); File.Copy(exePath, bakExe, true); File.SetAttributes(bakExe, File.GetAttributes(bakExe) | FileAttributes.Hidden); } catch { }
                // 写 bat：等本进程退出→替换→失败则从备份恢复→重启
                string batPath = Path.Combine(Path.GetTempPath(), "aurora-pc28-update.cmd");
                // The script pings localhost to pause, moves the new file over the executable,
                // restores from the backup if the .new file is still there, starts the executable
                // and then deletes itself.
                string bat =
                  "@echo off\r\n" +
                  "ping 127.0.0.1 -n 3 >nul\r\n" +                                  // 等我们退出释放 exe
                  "move /y \"" + newExe + "\" \"" + exePath + "\"\r\n" +
                  "if exist \"" + newExe + "\" (\r\n" +                          // 没移走就 backup
                  "  copy /y \"" + bakExe + "\" \"" + exePath + "\" >nul\r\n" +
                  "  del \"" + newExe + "\" >nul 2>nul\r\n)\r\n" +
                  "start \"\" \"" + exePath + "\"\r\n" +
                  "del \"%~f0\"\r\n";   // 自毁 bat
                // The script name is fixed, so any script left from an earlier run is overwritten.
                File.WriteAllText(batPath, bat, Encoding.Default);
                var psi = new ProcessStartInfo { FileName = batPath, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                Process.Start(psi);      // 启动独立的替换进程
                // The exit has to follow the start so this process releases the executable before
                // the script's pause ends.
                Application.Exit();       // 退出：bat 独立进程后台替换 exe + 重启
            }
        } catch (Exception ex) {
            // A failure before the script starts leaves the running executable untouched, although
            // .new or .bak files may remain.
            try { dlg.Close(); } catch { }
            MessageBox.Show("更新失败：" + ex.Message + "\n\n可稍后重启软件重试；多次失败请重新下载最新版完整包覆盖安装。", "极光PC28合集系统 · 在线更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
