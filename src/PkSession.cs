/*
 * One member session on a betting site: route lookup, speed test, login, account summary, bet
 * lists, odds, rebates, the current draw and real bets. All requests go through one HttpClient
 * over the CookieContainer in Cookies, so the login's session cookie rides on every later call;
 * PanViewForm copies the same cookies into the browser.
 *
 * Wire format (the stand-in site in stubs/ speaks it): every answer is a JSON object with "ok"
 * (true/false) and on failure "msg"; "expired":true means the session cookie is no longer valid.
 *   GET  {nav}/api/routes?code=C          → routes: [absolute route base, ...]
 *   GET  {route}/api/ping                  → speed test
 *   POST {route}/api/login  account, password, mfa → ok, or mfa:true when a second factor is due
 *   GET  {route}/api/summary               → balance, todayCount, todayBet, todayPnl, openCount, openBet
 *   GET  {route}/api/bets?type=open        → rows [draw, content@odds, amount], total, sum
 *   GET  {route}/api/bets?type=settled     → rows [draw, content@odds, amount, result], sumBet, sumPnl
 *   GET  {route}/api/odds?lt=LT&groups=G   → odds: {key: odds}; groups a comma list (HZ,DX,… or DW2 / DW3)
 *   GET  {route}/api/rebates               → rebates: {row: [A, B, C, D, 单注上限, 单期限额]}
 *   GET  {route}/api/draw?lt=LT            → draw, closeTs (ms), sealLead (s)
 *   POST {route}/api/bet  lt, pan, draw, items "KEY:amount;KEY:amount" → ok, msg
 * A bet (its draw lookup and the bet itself) times out after 8 s, everything else after 15 s
 * (TaskCanceledException either way).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal class PkSession
{
    public string Account, Route;
    public readonly CookieContainer Cookies = new CookieContainer();
    public Dictionary<string, string[]> Rebates;
    public int SealLead;          // 封盘提前量(秒)
    public long CloseTs;          // 当前期封盘时间(ms)
    public string CloseDraw = ""; // 当前期号

    readonly HttpClient _http;

    public PkSession()
    {
        _http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, UseCookies = true }) { Timeout = TimeSpan.FromSeconds(15) };
    }

    // 发请求并解析 JSON；form 为 null 时 GET。超时抛 TaskCanceledException
    Dictionary<string, object> Call(string url, Dictionary<string, string> form, int timeoutMs = 15000)
    {
        using (var cts = new CancellationTokenSource(timeoutMs))
        {
            HttpResponseMessage r = form == null
                ? _http.GetAsync(url, cts.Token).GetAwaiter().GetResult()
                : _http.PostAsync(url, new FormUrlEncodedContent(form), cts.Token).GetAwaiter().GetResult();
            using (r)
            {
                string body = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body); }
                catch { throw new Exception("盘口返回异常（HTTP " + (int)r.StatusCode + "）"); }
            }
        }
    }

    // 会员接口：会话失效或失败即抛出盘口原因
    Dictionary<string, object> Api(string path, Dictionary<string, string> form = null, int timeoutMs = 15000)
    {
        if (Route == null) throw new Exception("请先盘口登录");
        var j = Call(Route + path, form, timeoutMs);
        if (!IsOk(j)) throw new Exception(Has(j, "expired") ? "会话已失效，请重新登录" : Str(j, "msg"));
        return j;
    }

    static bool IsOk(Dictionary<string, object> j) { return Has(j, "ok"); }
    static bool Has(Dictionary<string, object> j, string k) { return j != null && j.ContainsKey(k) && j[k] is bool && (bool)j[k]; }
    static string Str(Dictionary<string, object> j, string k) { return j != null && j.ContainsKey(k) && j[k] != null ? Convert.ToString(j[k], CultureInfo.InvariantCulture) : ""; }
    static int Int(Dictionary<string, object> j, string k) { int v; int.TryParse(Str(j, k), out v); return v; }

    static string[] Cells(object o)
    {
        var cells = new List<string>();
        foreach (object c in (IEnumerable)o) cells.Add(Convert.ToString(c, CultureInfo.InvariantCulture));
        return cells.ToArray();
    }

    static List<string[]> Rows(object o)
    {
        var rows = new List<string[]>();
        foreach (object r in (IEnumerable)o) rows.Add(Cells(r));
        return rows;
    }

    static Dictionary<string, string> Map(object o)
    {
        var d = new Dictionary<string, string>();
        foreach (var kv in (Dictionary<string, object>)o) d[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
        return d;
    }

    /// <summary>导航地址 + 安全码 → 会员路线列表（裸主机名补 http://）</summary>
    public List<string> ResolveRoutes(string nav, string code)
    {
        nav = (nav ?? "").Trim().TrimEnd('/');
        if (nav == "") throw new Exception("请填写导航地址");
        if (!nav.Contains("://")) nav = "http://" + nav;
        var j = Call(nav + "/api/routes?code=" + Uri.EscapeDataString(code ?? ""), null);
        if (!IsOk(j)) throw new Exception("识别失败：" + Str(j, "msg"));
        var list = new List<string>();
        foreach (object r in (IEnumerable)j["routes"]) list.Add(Convert.ToString(r).TrimEnd('/'));
        if (list.Count == 0) throw new Exception("识别失败：未返回会员路线");
        return list;
    }

    /// <summary>单次请求耗时(ms)，失败 -1</summary>
    public int SpeedTest(string route)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try { return IsOk(Call(route + "/api/ping", null)) ? (int)sw.ElapsedMilliseconds : -1; }
        catch { return -1; }
    }

    /// <summary>"OK" / "MFA:盘口提示" / "ERR:盘口提示"</summary>
    public string Login(string route, string account, string password, string mfa)
    {
        var j = Call(route + "/api/login", new Dictionary<string, string> { { "account", account }, { "password", password }, { "mfa", mfa ?? "" } });
        if (IsOk(j)) { Account = account; Route = route; return "OK"; }
        return (Has(j, "mfa") ? "MFA:" : "ERR:") + Str(j, "msg");
    }

    /// <summary>余额；盘口说会话失效时返回 null</summary>
    public string GetBalance()
    {
        var j = Call(Route + "/api/summary", null);
        if (Has(j, "expired")) return null;
        if (!IsOk(j)) throw new Exception(Str(j, "msg"));
        return Str(j, "balance");
    }

    public void GetSummary(out string balance, out int todayCount, out string todayBet, out string todayPnl, out int openCount, out string openBet)
    {
        var j = Api("/api/summary");
        balance = Str(j, "balance"); todayCount = Int(j, "todayCount"); todayBet = Str(j, "todayBet");
        todayPnl = Str(j, "todayPnl"); openCount = Int(j, "openCount"); openBet = Str(j, "openBet");
    }

    /// <summary>未结注单：[期号, 内容@赔率, 金额]</summary>
    public List<string[]> GetUnsettledRows(out int total, out string sum)
    {
        var j = Api("/api/bets?type=open");
        total = Int(j, "total"); sum = Str(j, "sum");
        return Rows(j["rows"]);
    }

    /// <summary>今日已结：[期号, 内容@赔率, 金额, 结果]</summary>
    public void GetTodaySettled(out List<string[]> rows, out string sumBet, out string sumPnl)
    {
        var j = Api("/api/bets?type=settled");
        rows = Rows(j["rows"]); sumBet = Str(j, "sumBet"); sumPnl = Str(j, "sumPnl");
    }

    /// <summary>按玩法组取赔率（key → 赔率）</summary>
    public Dictionary<string, string> GetOddsByMid(string groups, string lt)
    {
        return Map(Api("/api/odds?lt=" + Uri.EscapeDataString(lt) + "&groups=" + Uri.EscapeDataString(groups))["odds"]);
    }

    /// <summary>定位列表 DW2 / DW3</summary>
    public Dictionary<string, string> GetOdds(string group, string lt) { return GetOddsByMid(group, lt); }

    public void LoadRebates()
    {
        var d = new Dictionary<string, string[]>();
        foreach (var kv in (Dictionary<string, object>)Api("/api/rebates")["rebates"]) d[kv.Key] = Cells(kv.Value);
        Rebates = d;
    }

    public void RefreshClose(string lt, int timeoutMs = 15000)
    {
        var j = Api("/api/draw?lt=" + Uri.EscapeDataString(lt), null, timeoutMs);
        CloseDraw = Str(j, "draw"); SealLead = Int(j, "sealLead");
        long ts; long.TryParse(Str(j, "closeTs"), out ts); CloseTs = ts;
    }

    /// <summary>当前期下注：每个 key 一注（unit，或按 amounts 逐注）；返回 {"ok":…,"msg":…}</summary>
    public string PlaceRealBet(string lt, string pan, string[] keys, string[] names, decimal unit, decimal[] amounts)
    {
        RefreshClose(lt, 8000);
        var items = new StringBuilder();
        for (int i = 0; i < keys.Length; i++)
        {
            if (i > 0) items.Append(';');
            items.Append(keys[i]).Append(':').Append((amounts != null ? amounts[i] : unit).ToString(CultureInfo.InvariantCulture));
        }
        var j = Call(Route + "/api/bet", new Dictionary<string, string> { { "lt", lt }, { "pan", pan }, { "draw", CloseDraw }, { "items", items.ToString() } }, 8000);
        string msg = Has(j, "expired") ? "会话已失效，请重新登录" : Str(j, "msg");
        return "{\"ok\":" + (IsOk(j) ? "true" : "false") + ",\"msg\":\"" + CloudApi.Escape(msg) + "\"}";
    }
}
