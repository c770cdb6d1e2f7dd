/*
 * STAND-IN for the Microsoft.Web.WebView2 package (Edge WebView2 browser control), compiled instead
 * of the real package when the build is not on Windows: the Edge runtime and COM cannot run here.
 * Same namespaces and only the types and members that src/ calls. There is no renderer and no
 * script engine: Navigate raises NavigationStarting and NavigationCompleted, a mapped virtual host
 * succeeds when the file exists under its folder, any other http(s) address is requested with the
 * cookies of the CookieManager and succeeds on a 2xx answer. The control paints the address and
 * the outcome as plain text. As in the real control, TrySuspendAsync throws while the control is
 * visible. SimulateWebMessage and PostedMessages are not part of the real API: only tests and
 * tries call them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This stub always returns a fixed text and checks no folder, unlike WebView2, which
        /// reports the version of the browser runtime it finds.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) { return "stand-in (no browser runtime)"; }
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options) { return "stand-in (no browser runtime)"; }
        /// <summary>
        /// All three arguments are ignored here, so no user data folder or browser arguments take
        /// effect, whereas the real method sets up a browser environment from them.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited }
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect = 12 }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; } = true;
    }

    public class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(string name, string value, string domain, string path) { Name = name; Value = value; Domain = domain; Path = path; }
        public string Name { get; }
        public string Value { get; set; }
        public string Domain { get; }
        public string Path { get; }
    }

    public class CoreWebView2CookieManager
    {
        internal readonly CookieContainer Jar = new CookieContainer();
        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) { return new CoreWebView2Cookie(name, value, domain, path); }
        public void AddOrUpdateCookie(CoreWebView2Cookie c) { Jar.Add(new Cookie(c.Name, c.Value, c.Path, c.Domain)); }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus st) { IsSuccess = ok; WebErrorStatus = st; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
        // 与真实控件一致：只有 JSON 字符串才能取出文本，其它抛异常
        public string TryGetWebMessageAsString()
        {
            string j = WebMessageAsJson.Trim();
            if (j.Length < 2 || j[0] != '"' || j[j.Length - 1] != '"') throw new ArgumentException("The message is not a JSON string.");
            return Regex.Unescape(j.Substring(1, j.Length - 2));
        }
    }

    public class CoreWebView2
    {
        readonly Control _host;
        readonly Dictionary<string, string> _maps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> _posted = new List<string>();
        internal string Outcome = "";

        internal CoreWebView2(Control host) { _host = host; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The access kind is ignored in this stub, and every mapped host serves its files the same
        /// way; in WebView2 it governs whether other origins may reach those files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { _maps[hostName] = folderPath; }

        public async void Navigate(string uri)
        {
            var st = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, st);
            if (st.Cancel) { Show(uri, "导航已取消"); return; }
            Source = uri;
            Uri u; bool ok = false; int code = 0;
            var err = CoreWebView2WebErrorStatus.Unknown;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) err = CoreWebView2WebErrorStatus.CannotConnect;
            else if (_maps.ContainsKey(u.Host))
            {
                ok = File.Exists(Path.Combine(_maps[u.Host], Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
                code = ok ? 200 : 404;
            }
            else
            {
                try
                {
                    using (var h = new HttpClientHandler { CookieContainer = CookieManager.Jar })
                    using (var hc = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(15) })
                    using (var r = await hc.GetAsync(u))
                    { code = (int)r.StatusCode; ok = r.IsSuccessStatusCode; }
                }
                catch { err = CoreWebView2WebErrorStatus.CannotConnect; }
            }
            Show(uri, ok ? "加载成功 " + code : "加载失败 " + (code > 0 ? code.ToString() : err.ToString()));
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, ok ? CoreWebView2WebErrorStatus.Unknown : err));
        }

        void Show(string uri, string outcome) { Outcome = outcome; _host.Text = uri + "\r\n" + outcome; _host.Invalidate(); }

        /// <summary>
        /// Messages are only stored for PostedMessages; unlike WebView2, nothing reaches a page's
        /// message listeners.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) { lock (_posted) _posted.Add(webMessageAsJson); }
        /// <summary>
        /// No script runs in this stub: every call yields the text "null" instead of the JSON
        /// result of the script.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }
        public Task<bool> TrySuspendAsync() { if (_host.Visible) throw new InvalidOperationException("A visible WebView cannot be suspended."); return Task.FromResult(true); }
        /// <summary>
        /// Empty body: there is no suspended state to leave, whereas WebView2 resumes a suspended
        /// control here.
        /// </summary>
        public void Resume() { }
        public void Reload() { Navigate(Source); }

        // ---- 以下两项不属于真实接口：仅供测试/试运行 ----
        // 当作页面发来一条 JSON 消息（Source = 当前地址）
        public void SimulateWebMessage(string json) { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json)); }
        // 已由 PostWebMessageAsJson 发出的全部文本（按顺序）
        public List<string> PostedMessages() { lock (_posted) return new List<string>(_posted); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public double ZoomFactor { get; set; } = 1.0;

        /// <summary>
        /// The environment argument is ignored and nothing is awaited; the real call starts the
        /// browser before the task completes.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        public void Reload() { if (CoreWebView2 != null) CoreWebView2.Reload(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak);
        }
    }
}
