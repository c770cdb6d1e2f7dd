/*
 * Starts the launcher by installing a crash logger and an assembly resolver that serves
 * dependencies from embedded resources. Run then loops on the key dialog until it gets an
 * unexpired key, which it saves. After a possible expiry warning, it unpacks the embedded web.zip
 * into a folder named by its hash and writes the WebView2 loader into a folder added to the DLL
 * search path. It then picks a browser runtime, preferring a bundled fixed one, and records that
 * choice in FixedRuntimeDir. If no runtime is found it offers the download page and exits;
 * otherwise it runs MainForm.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

internal static class Program
{
    public const string BUILD = "20260915-1013";
    public const string VERSION = "P1.9.7";
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool SetDllDirectory(string lpPathName);
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [STAThread]
    static void Main()
    {
        // Crash details are appended to crash.log, and errors while logging are swallowed so the
        // handler itself never throws.
        AppDomain.CurrentDomain.UnhandledException += (s,e)=>{ try { Directory.CreateDirectory(Cfg.BaseDir); File.AppendAllText(Path.Combine(Cfg.BaseDir,"crash.log"), DateTime.Now.ToString("s")+"\r\n"+e.ExceptionObject+"\r\n\r\n"); } catch{} };
        try { SetProcessDPIAware(); } catch { }
        // Leftover .bak and .new copies next to the executable are only hidden, never removed.
        try { foreach (var path in new string[]{ Application.ExecutablePath + ".bak", Application.ExecutablePath + ".new" }) if (File.Exists(path)) File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The |= adds protocols to those already enabled instead of replacing them.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; ServicePointManager.DefaultConnectionLimit = 64; } catch { }

        Assembly asm = Assembly.GetExecutingAssembly();
        // Maps a requested assembly to an embedded resource named "<Name>.dll". Returning null
        // leaves the load to fail as it normally would. This is registered before Run so that
        // types from those assemblies can resolve.
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) => {
            string n = new AssemblyName(e.Name).Name + ".dll";
            using (Stream st = asm.GetManifestResourceStream(n)) {
                if (st == null) return null;
                byte[] b = new byte[st.Length]; st.Read(b, 0, b.Length);
                return Assembly.Load(b);
            }
        };
        Run(asm);
    }

    /// <summary>
    /// The named resource must exist; a missing one leaves s null and the CopyTo call throws.
    /// </summary>
    private static byte[] ReadRes(Assembly asm, string name)
    {
        using (Stream s = asm.GetManifestResourceStream(name))
        using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
    }


    private static void Run(Assembly asm)
    {
        Directory.CreateDirectory(Cfg.BaseDir);
        AppIcon.Load(asm);

        // 每次启动先验授权，再放行进界面
        string key=null; long expTs=0;
        // The saved key prefills the dialog. Cancelling ends the program, and the loop repeats
        // until a key passes both checks.
        while (key == null)
        {
            string saved = File.Exists(Cfg.LicFile) ? File.ReadAllText(Cfg.LicFile).Trim() : "";
            using (var figS = new AccountForm(saved))
            {
                if (figS.ShowDialog() != DialogResult.OK) return;   // 无有效密钥
                key = figS.Key; expTs = figS.ExpTs;
                // An expTs of zero or less means AccountForm produced no usable expiry for the
                // key.
                if (string.IsNullOrEmpty(key) || expTs <= 0) { MessageBox.Show("密钥无效，请核对后重试。", "极光PC28合集系统", MessageBoxButtons.OK, MessageBoxIcon.Warning); key=null;continue; }
                if (expTs < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { MessageBox.Show("授权已到期，请续期后重试。", "极光PC28合集系统", MessageBoxButtons.OK, MessageBoxIcon.Warning); key=null;continue; }
                // The key is saved only after it has passed both checks.
                File.WriteAllText(Cfg.LicFile, key);
            }
        }

        long __rem = expTs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // 259200000 ms is three days (3 × 86400000).
        if (__rem < 259200000L)
        {
            long __s = Math.Max(0, __rem / 1000);
            // For example, 183600 s gives "2 天 3 小时", and under a day 5400 s gives "1 小时 30 分钟".
            string __left = __s >= 86400 ? (__s/86400 + " 天 " + (__s%86400)/3600 + " 小时") : (__s/3600 + " 小时 " + (__s%3600)/60 + " 分钟");
            MessageBox.Show("授权即将到期：" + BjTime(expTs).ToString("yyyy-MM-dd HH:mm:ss") + "\n剩余：" + __left + "\n\n请及时联系客服续期（Telegram @support_example）。\n到期前在「密钥续期」页绑入新密钥即可在剩余时间上累加时长。", "极光PC28合集系统 · 续期提醒", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // UI 放本地
        byte[] uiData = ReadRes(asm, "web.zip");
        // The first 10 hex characters of the zip's SHA-1 name the folder, so a changed UI bundle
        // extracts to a new folder while an unchanged one is reused.
        string uiTag = BitConverter.ToString(SHA1.Create().ComputeHash(uiData)).Replace("-", "").Substring(0, 10);
        string uiDir = Path.Combine(Cfg.BaseDir, "app-" + uiTag);
        // The .ok marker is written last, so an interrupted extraction has none and is wiped and
        // redone on the next start.
        if (!File.Exists(Path.Combine(uiDir, ".ok")))
        {
            if (Directory.Exists(uiDir)) Directory.Delete(uiDir, true);
            Directory.CreateDirectory(uiDir);
            string tmpZip = Path.Combine(uiDir, "web.zip");
            File.WriteAllBytes(tmpZip, uiData);
            ZipFile.ExtractToDirectory(tmpZip, uiDir);
            File.Delete(tmpZip);
            File.WriteAllText(Path.Combine(uiDir, ".ok"), "ok");
        }
        string rtDir = Path.Combine(Cfg.BaseDir, "rt"); Directory.CreateDirectory(rtDir);
        string loaderPath = Path.Combine(rtDir, "WebView2Loader.dll");
        byte[] loaderData = ReadRes(asm, "WebView2Loader.dll");
        // The loader is rewritten only if it is missing or its size differs; a change that keeps
        // the same size is not caught.
        if (!File.Exists(loaderPath) || new FileInfo(loaderPath).Length != loaderData.Length) File.WriteAllBytes(loaderPath, loaderData);
        // This must run before any WebView2 call so the native loader is found in rtDir.
        SetDllDirectory(rtDir);

        // 本次使用的 WebView2 运行时：优先用本工具自带的固定版（exe同级 WebView2Runtime，需ACL授权，后面会自动授权），
        // 找不到则回退到系统安装版
        string ver = null;
        string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
        string bundledRT = Path.Combine(exeDir, "WebView2Runtime");
        FixedRuntimeDir = null;
        if (File.Exists(Path.Combine(bundledRT, "msedgewebview2.exe")))
        {
            // A bundled folder whose version cannot be read is ignored.
            try { ver = CoreWebView2Environment.GetAvailableBrowserVersionString(bundledRT); } catch { }
            if (!string.IsNullOrEmpty(ver)) FixedRuntimeDir = bundledRT;
            // Grants inherited read-and-execute rights on the bundled folder to the two listed
            // SIDs, waiting up to 20 seconds per call and ignoring any failure.
            if (FixedRuntimeDir != null) { try { foreach (string sid in new string[]{"*S-1-15-2-2","*S-1-15-2-1"}) { var psi = new System.Diagnostics.ProcessStartInfo("icacls", "\"" + bundledRT + "\" /grant \"" + sid + "\":(OI)(CI)(RX)"){CreateNoWindow=true,UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true}; using (var proc = System.Diagnostics.Process.Start(psi)) proc.WaitForExit(20000); } } catch { } }
        }
        if (string.IsNullOrEmpty(ver))
        {
            // Falls back to the runtime installed on the system.
            try { ver = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); } catch { }
        }
        if (string.IsNullOrEmpty(ver))
        {
            // 没有运行时就弹窗引导，装完再开
            DialogResult rr = MessageBox.Show(
                "本机缺少 WebView2 运行时（微软系统组件）。\n\n" +
                "方案一：点「确定」打开微软官方下载页，安装后重新打开本软件。\n" +
                "方案二（装不了/无管理员权限）：把固定版运行时文件夹 WebView2Runtime 放到本软件同目录下，再打开本软件。",
                "极光PC28合集系统", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            if (rr == DialogResult.OK)
                System.Diagnostics.Process.Start("https://developer.microsoft.com/microsoft-edge/webview2/");
            return;
        }

        Application.Run(new MainForm(uiDir, expTs));
    }

    /// <summary>
    /// Reads ts as Unix milliseconds and shifts it to UTC+8 by starting the epoch at 08:00; the
    /// result has an unspecified kind.
    /// </summary>
    public static DateTime BjTime(long ts) { return new DateTime(1970,1,1,8,0,0).AddMilliseconds(ts); }

    /// <summary>
    /// Set only when the bundled runtime reported a version; null means the installed runtime is
    /// used.
    /// </summary>
    public static string FixedRuntimeDir = null;
}
// 当前登录会话信息
internal static class AuthSession
{
    /// <summary>
    /// Process-wide fields, null or zero until assigned.
    /// </summary>
    public static string Id;
    public static string Account;
    public static string Key;
    public static long ExpTs;
}
