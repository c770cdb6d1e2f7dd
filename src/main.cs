/*
 * Supplies small desktop helpers that share state only through AppIcon.Value and the close-option
 * file. AppIcon.Load should run before CloseOptDialog.Ask so the dialog can carry the icon, and
 * CloseOpt stores a remembered dialog choice as "tray" or "exit". UiFix walks a control tree once
 * to flatten input borders; for a form it also waits until Load and Shown to push apart controls
 * that overlap within a row. CloudApi posts a JSON string and returns the raw reply text, which
 * Field, Ok and Num then scan with regular expressions rather than a JSON parser.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class AppIcon
{
    // 优先读取内嵌资源 app.ico，失败时取可执行文件的关联图标。
    public static Icon Value;

    public static void Load(Assembly asm)
    {
        try {
            // The resource name must match exactly; a null stream skips straight to the fallback.
            Stream s = asm.GetManifestResourceStream("app.ico");
            if (s != null) {
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                // Rewind after copying so the Icon constructor reads the data from the first byte.
                ms.Position = 0;
                Value = new Icon(ms);
            }
        } catch {}
        // Runs when there was no resource or decoding threw; if this also fails, Value stays null,
        // which is why callers such as CloseOptDialog check it before use.
        if (Value == null) {
            try { Value = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        }
    }
}

// ==========================================================================
//  CloseOpt — 关闭窗口时「退出 / 最小化到系统托盘」的用户选择，持久化到 per-user 目录。
// ==========================================================================
internal static class CloseOpt
{
    private static readonly string OptFile = Path.Combine(Cfg.BaseDir, "closeopt.txt");
    public static string Load() {
        try {
            // Only the two known tokens are accepted after trimming; other content, a missing file
            // or a read error all return the empty string, meaning no remembered choice.
            if (File.Exists(OptFile)) { string t = File.ReadAllText(OptFile).Trim(); if (t == "tray" || t == "exit") return t; }
        } catch {}
        return "";
    }
    /// <summary>
    /// The directory is created first so the very first save can succeed; errors are swallowed, so
    /// after a failed save Load simply returns empty.
    /// </summary>
    public static void Save(string v) { try { Directory.CreateDirectory(Cfg.BaseDir); File.WriteAllText(OptFile, v); } catch {} }
}

// ==========================================================================
//  CloseOptDialog — 模态的「最小化 / 退出」选择框。
// ==========================================================================
internal static class CloseOptDialog
{
    public class Result { public string Choice = ""; public bool Remember; }

    public static Result Ask(IWin32Window owner)
    {
        // The button handlers fill r; closing through the title bar leaves Choice empty and
        // Remember false.
        Result r = new Result();
        using (Form f = new Form())
        {
            f.Text = "极光PC28合集系统 — 关闭";
            f.ClientSize = new Size(360, 132);
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false; f.MinimizeBox = false;
            f.Font = new Font("Microsoft YaHei UI", 9f);
            if (AppIcon.Value != null) f.Icon = AppIcon.Value;

            Label lbl = new Label();
            lbl.Left = 16; lbl.Top = 12; lbl.Width = 330; lbl.Height = 20;
            lbl.Text = "要最小化到系统托盘继续后台运行，还是退出软件？";

            CheckBox chk = new CheckBox();
            chk.Left = 16; chk.Top = 40; chk.Width = 200;
            chk.Text = "记住我的选择，下次不再询问";

            Button bMin = new Button();
            bMin.Left = 16; bMin.Top = 76; bMin.Width = 104; bMin.Height = 32;
            bMin.Text = "最小化到托盘";

            Button bEx = new Button();
            bEx.Left = 130; bEx.Top = 76; bEx.Width = 104; bEx.Height = 32;
            bEx.Text = "退出软件";

            Button bCancel = new Button();
            bCancel.Left = 244; bCancel.Top = 76; bCancel.Width = 100; bCancel.Height = 32;
            bCancel.Text = "取消";

            // Remember is recorded only for the two real choices; Cancel leaves it at false.
            bMin.Click += delegate { r.Choice = "tray"; r.Remember = chk.Checked; f.DialogResult = DialogResult.OK; };
            bEx.Click += delegate { r.Choice = "exit"; r.Remember = chk.Checked; f.DialogResult = DialogResult.OK; };
            bCancel.Click += delegate { r.Choice = ""; f.DialogResult = DialogResult.Cancel; };

            f.Controls.Add(lbl); f.Controls.Add(chk);
            f.Controls.Add(bMin); f.Controls.Add(bEx); f.Controls.Add(bCancel);
            // Enter picks the tray option and Esc cancels.
            f.AcceptButton = bMin; f.CancelButton = bCancel;
            // Blocks until a button sets DialogResult; r is read after the form is disposed,
            // because it lives outside the using block.
            f.ShowDialog(owner);
        }
        return r;
    }
}

// ==========================================================================
//  UiFix — WinForms 控件渲染兼容处理。
//   1) NumericUpDown / TextBox 边框统一改为 FixedSingle，ComboBox 改为 Flat，
//      DateTimePicker 用 UxTheme 移除视觉样式。
//   2) 同一行内左右重叠的非 Dock 控件依次右移，必要时收窄宽度以不超出容器。
// ==========================================================================
internal static class UiFix
{
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr h, string sub, string desc);

    public static void Apply(Control root)
    {
        // Borders are fixed at once, but for a form the overlap pass waits until Load and runs
        // again on Shown, so positions changed by Load handlers are also covered.
        FixBorders(root);
        Form f = root as Form;
        if (f != null) {
            f.Load += delegate { FixOverlaps(root); };
            f.Shown += delegate { FixOverlaps(root); };
        } else {
            FixOverlaps(root);
        }
    }

    private static void FixBorders(Control root)
    {
        foreach (Control c in root.Controls) {
            if (c is NumericUpDown) ((NumericUpDown)c).BorderStyle = BorderStyle.FixedSingle;
            else if (c is TextBox) ((TextBox)c).BorderStyle = BorderStyle.FixedSingle;
            else if (c is ComboBox) ((ComboBox)c).FlatStyle = FlatStyle.Flat;
            else if (c is DateTimePicker) {
                DateTimePicker d = (DateTimePicker)c;
                // A theme can only be set on an existing window handle, so a picker without a
                // handle gets it once the handle is created.
                if (d.IsHandleCreated) SetWindowTheme(d.Handle, " ", " ");
                else d.HandleCreated += delegate { SetWindowTheme(d.Handle, " ", " "); };
            }
            // Recurses so that inputs nested in panels and group boxes are fixed too; an up-down's
            // own inner edit box is left as it is.
            if (c.HasChildren && !(c is NumericUpDown)) FixBorders(c);
        }
    }

    private static void FixOverlaps(Control parent)
    {
        // Nested containers are settled before this level's rows are examined.
        foreach (Control c in parent.Controls) if (c.HasChildren) FixOverlaps(c); // 自底向上

        List<Control> rows = new List<Control>();
        foreach (Control c in parent.Controls) {
            // Docked controls and thin ones, 4 px or less tall, are never moved.
            if (c.Dock == DockStyle.None && c.Height > 4) rows.Add(c);
        }
        // Sorting by Top and then Left lets rows be collected in a single pass.
        rows.Sort(delegate(Control a, Control b) {
            if (a.Top != b.Top) return a.Top - b.Top;
            return a.Left - b.Left;
        });

        List<Control> row = new List<Control>();
        int rowTop = -100;
        // The loop runs one step past the end with c null, which flushes the last row. Because
        // rowTop is the first control's Top, Tops 10, 15 and 40 give one row {10, 15} and a new
        // row at 40.
        for (int idx = 0; idx <= rows.Count; idx++) {
            Control c = idx < rows.Count ? rows[idx] : null;
            if (c != null && row.Count > 0 && c.Top - rowTop <= 10) {
                row.Add(c);
            } else {
                FlushRow(row);
                row.Clear();
                if (c != null) { row.Add(c); rowTop = c.Top; }
            }
        }
    }

    private static void FlushRow(List<Control> row)
    {
        // A single control has nothing to overlap.
        if (row.Count < 2) return;
        row.Sort(delegate(Control a, Control b) { return a.Left - b.Left; });
        int cur = int.MinValue;
        int clientW = int.MaxValue;
        // The width limit comes from the nearest ancestor with a positive client width; with none,
        // it stays unbounded.
        for (Control p = row[0].Parent; p != null; p = p.Parent) if (p.ClientSize.Width > 0) { clientW = p.ClientSize.Width; break; }
        foreach (Control c in row) {
            // cur starts at int.MinValue, so the first control never moves. Example: A at Left 10
            // and Width 100 gives cur 110; B at Left 100 is below 112, so it moves to 114. With
            // clientW 200 and B 100 wide, 214 exceeds 196, so B's width becomes max(40, 82) = 82.
            if (c.Left < cur + 2) {
                int nl = cur + 4;
                if (nl + c.Width > clientW - 4 && c.Width > 40) c.Width = Math.Max(40, clientW - 4 - nl); // Must not exceed container
                c.Left = nl;
            }
            // cur keeps the furthest right edge seen, so a wide earlier control still pushes later
            // ones.
            if (c.Right > cur) cur = c.Right;
        }
    }
}

// ==========================================================================
//  CloudApi — 账户接口的 JSON POST 与简单字段解析
// ==========================================================================
internal static class CloudApi
{
    public const string URL = "https://account-service.example/api/account";   // 环境变量 JND28_ACCOUNT_URL 可改指

    // POST(JSON 字符串) -> 返回响应体文本（忽略 HTTP 状态码，便于解析 {ok:false,error}）
    public static string Post(string json)
    {
        // Adds TLS 1.2 to the allowed protocols without removing the others; the setting applies
        // to the whole process.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        using (HttpClient hc = new HttpClient())
        {
            hc.Timeout = TimeSpan.FromSeconds(15);
            StringContent sc = new StringContent(json, Encoding.UTF8, "application/json");
            // Blocks on Result, so a timeout or network failure reaches the caller as an
            // exception; the status code is not checked, so error bodies are returned as text.
            HttpResponseMessage wr = hc.PostAsync(Environment.GetEnvironmentVariable("JND28_ACCOUNT_URL") ?? URL, sc).Result;
            return wr.Content.ReadAsStringAsync().Result;
        }
    }

    public static string Field(string json, string name)
    {
        // name is used as regex text as it stands. Only string values written without spaces
        // around the colon and without escaped quotes match, and the first occurrence at any
        // nesting depth wins: {"token":"ab"} with "token" returns "ab".
        Match m = Regex.Match(json ?? "", "\"" + name + "\":\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }
    /// <summary>
    /// Requires the exact text "ok":true with no space after the colon.
    /// </summary>
    public static bool Ok(string json) { return Regex.IsMatch(json ?? "", "\"ok\":true"); }
    public static long Num(string json, string name)
    {
        Match m = Regex.Match(json ?? "", "\"" + name + "\":(-?\\d+)");
        // A missing field, a non-integer or an out-of-range number all return 0, the same as a
        // real 0.
        long v; return (m.Success && long.TryParse(m.Groups[1].Value, out v)) ? v : 0;
    }
    // JSON 字符串最小转义
    public static string Escape(string s)
    {
        // null becomes the empty string rather than a JSON null.
        if (s == null) return "";
        StringBuilder sb = new StringBuilder(s.Length + 8);
        foreach (char ch in s)
        {
            switch (ch)
            {
                case '\\': sb.Append("\\\\"); break;
                case '"':  sb.Append("\\\""); break;
                case '\r': sb.Append("\\r");  break;
                case '\n': sb.Append("\\n");  break;
                case '\t': sb.Append("\\t");  break;
                default:
                    if (ch < 0x20) sb.Append("\\u" + ((int)ch).ToString("x4"));
                    else sb.Append(ch);
                    break;
            }
        }
        return sb.ToString();
    }
}
