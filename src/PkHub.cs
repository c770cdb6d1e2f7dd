/*
 * Holds the logged-in member sessions, keyed by display account name and compared
 * case-insensitively, and marks one of them as active; the static properties read through to that
 * active entry. SetLogin adds an entry and makes it active, and Logout removes one and falls back
 * to any remaining key. Background work runs on thread-pool tasks and a timer, and an Interlocked
 * flag lets only one summary refresh, one timeout failover and one watchdog round run at a time;
 * the session table is only touched under its lock. Both the watchdog and NoteBetTimeout lead,
 * one at a time, into Relogin, which retries the saved route first and then the fastest resolved
 * route, and reports its progress through ReloginNote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// 会员会话管理中心（多账号；所有会话由定时巡检自动保活）
/// 区分来源靠 Site 字段；同账号来自不同盘口时以"账号·盘口"作为独立会话保存。
/// </summary>
internal class PkEntry
{
    public PkSession Session;
    public string    Account;   // 界面显示名。同账号来自不同盘口时会自动改成"账号·盘口"避免撞名。
    public string    LoginName; // 实际登录账号（原始账号）
    public string    Site;      // 登录盘口
    public string    Route;
    public DateTime  LoginTime;
    public string    Pw;        // 明文密码，用于保活重登
    public string    Nav, Code; // 会员入口 + 分线码（自动选路用）
    /// <summary>
    /// The summary values are kept as the strings GetSummary returns, and "-" means not fetched
    /// yet.
    /// </summary>
    public string    Balance = "-", TodayBet = "-", TodayPnl = "-", OpenBet = "-";
    public int       TodayCnt, OpenCnt;
    /// <summary>
    /// MinValue means this entry has never been refreshed.
    /// </summary>
    public DateTime  InfoTime = DateTime.MinValue;
    /// <summary>
    /// RefreshEntry skips the entry while InfoFetching is nonzero. BetTimeoutStreak counts
    /// consecutive bet timeouts and goes back to 0 through ClearBetTimeout or a successful Relogin.
    /// </summary>
    public int       InfoFetching, BetTimeoutStreak;
}

internal static class PkHub
{
    /// <summary>
    /// Because keys compare case-insensitively, "Abc" and "abc" are the same session. Each entry's
    /// Account always equals its key.
    /// </summary>
    public static readonly Dictionary<string, PkEntry> Sessions = new Dictionary<string, PkEntry>(StringComparer.OrdinalIgnoreCase);
    public static string ActiveAccount;

    /// <summary>
    /// Null when no account is active or when the active key has been removed.
    /// </summary>
    public static PkEntry Active { get { lock (Sessions) return ActiveAccount != null && Sessions.TryGetValue(ActiveAccount, out PkEntry e) ? e : null; } }
    public static PkSession Session => Active?.Session;
    public static string Account   => Active?.Account;
    public static string Route     => Active?.Route;
    public static DateTime LoginTime => Active?.LoginTime ?? DateTime.MinValue;
    public static bool LoggedIn    => Active != null;

    public static double SimStake, SimPnl;          // 盘口总模拟
    public static double SimOnlyStake, SimOnlyPnl;  // 盘口总模拟只统计
    public static double RealStake, RealPnl;        // 盘口总真实
    public static double TodaySimPnl, TodayRealPnl, TodaySimStake, TodayRealStake; // 当日累计
    public static bool   InfoDirty;

    private static bool _allowBet, _allowBetInit;                                      // 是否允许自动下注盘口（pankou.cfg 第9行开关，首次读取后缓存）
    /// <summary>
    /// The file is read once. If pankou.cfg has 8 lines or fewer, or its ninth line is anything
    /// other than "0", betting is allowed, and a read error also allows it. Assigning a value marks
    /// it loaded, so the file is not read again.
    /// </summary>
    public static bool AllowBet { get { if (!_allowBetInit) { _allowBetInit = true; try { string[] l = File.ReadAllLines(Path.Combine(Cfg.BaseDir, "pankou.cfg")); _allowBet = l.Length <= 8 || l[8] != "0"; } catch { _allowBet = true; } } return _allowBet; } set { _allowBet = value; _allowBetInit = true; } }


    /// <summary>登录成功后写入当前会员会话（按账号存储）</summary>
    public static void SetLogin(PkSession pk, string siteTag)
    {
        string acc = pk.Account;
        PkEntry added;
        // The table is shared with the watchdog and failover tasks, so every read and write of it
        // holds its lock.
        lock (Sessions)
        {
            // Example: "abc" is stored from site A and now logs in from site B, which gives the key
            // "abc·B". If that key is held by an entry from another site, the loop tries "abc·B_2",
            // "abc·B_3" and so on. When the site is the same, or either site is null, the old entry
            // under the key is overwritten.
            if (Sessions.TryGetValue(acc, out PkEntry old) && old != null && old.Site != null && siteTag != null && old.Site != siteTag)
            {   // 同账号且旧会话来自不同盘口——另存为独立会话，显示名改成"账号·盘口"
                acc = pk.Account + "·" + siteTag; int i = 2;
                while (Sessions.TryGetValue(acc, out PkEntry taken) && taken != null && taken.Site != siteTag) acc = pk.Account + "·" + siteTag + "_" + (i++);
            }
            // The new entry has no Pw, Nav or Code, so the watchdog and timeout failover skip it
            // until those are filled in.
            Sessions[acc] = added = new PkEntry { Session = pk, Account = acc, LoginName = pk.Account, Site = siteTag, Route = pk.Route, LoginTime = DateTime.Now };
            ActiveAccount = acc;
        }
        // Pushed after the lock is released, so the page update never runs while holding it.
        MainForm.PushPkInfoToWeb(added);
    }

    /// <summary>切换当前会话（按账号）</summary>
    public static void SetActive(string acc) { lock (Sessions) if (acc != null && Sessions.ContainsKey(acc)) ActiveAccount = acc; }

    /// <summary>按账号取会话条目（不指定则用当前会话）</summary>
    public static PkEntry EntryOf(string acc) { if (string.IsNullOrEmpty(acc)) return Active; lock (Sessions) return Sessions.TryGetValue(acc, out PkEntry e) ? e : null; }

    static int _entryRefBusy;
    public static void RefreshEntry(PkEntry en)
    {
        if (en == null || en.Session == null) return;
        if (en.InfoFetching != 0) return;
        // Only one refresh runs across all entries at once. A call made while another refresh is
        // running is dropped, not queued.
        if (Interlocked.Exchange(ref _entryRefBusy, 1) != 0) return;
        Task.Run(delegate
        {
            // Failures are swallowed, which leaves the previous values and InfoTime in place.
            try { en.Session.GetSummary(out string b, out int tc, out string tb, out string tp, out int oc, out string ob); en.Balance = b; en.TodayCnt = tc; en.TodayBet = tb; en.TodayPnl = tp; en.OpenCnt = oc; en.OpenBet = ob; en.InfoTime = DateTime.Now; MainForm.PushPkInfoToWeb(en); } catch { }
            finally { Interlocked.Exchange(ref _entryRefBusy, 0); }
        });
    }

    /// <summary>当前账号退出；若还有其它会员则自动切换过去，否则无当前会话</summary>
    public static void Logout() { Logout(ActiveAccount); }

    /// <summary>指定账号退出；若它是当前会话则切换到其它会员</summary>
    public static void Logout(string acc)
    {
        if (acc == null) return;
        lock (Sessions)
        {
            Sessions.Remove(acc);
            if (ActiveAccount == acc)
            {
                ActiveAccount = null;
                // Picks whichever key the dictionary enumerates first, not any particular account.
                foreach (string k in Sessions.Keys) { ActiveAccount = k; break; }
            }
        }
    }

    /// <summary>当前已登录的会员账号列表</summary>
    public static string[] AccountList() { lock (Sessions) { string[] r = new string[Sessions.Count]; Sessions.Keys.CopyTo(r, 0); return r; } }

    static Timer _wdog;
    static int  _wdogBusy; // 0 空闲 1 正在处理本轮

    public static void StartWatchdog()
    {
        if (_wdog != null) return;
        // The first tick comes 45 s after start and then every 60 s. A second call is ignored.
        _wdog = new Timer(_ => WdogTick(), null, 45_000, 60_000);
    }

    public static string ReloginNote = ""; // 界面显示的当前自动重登状态（"" 表示无特殊状态）。
    static DateTime _reloginNoteAt = DateTime.MinValue; // 小字写入时刻。不含"失败"的小字挂 3 分钟后自动清掉，失败提示一直保留。
    static void SetNote(string s) { ReloginNote = s; _reloginNoteAt = DateTime.Now; }
    /// <summary>
    /// Example: a note without 失败 that was set 4 minutes ago is cleared by this read. A note
    /// containing 失败 stays until it is replaced.
    /// </summary>
    public static string NoteNow() { if (ReloginNote != "" && ReloginNote.IndexOf("失败", StringComparison.Ordinal) < 0 && (DateTime.Now - _reloginNoteAt).TotalMinutes > 3) ReloginNote = ""; return ReloginNote; }

    /// <summary>用保存的账户密码重登一次；优先原路由；失败则扫描全部自动路线取最快的重走（返回 "OK" 或 "ERR:原因"）</summary>
    static string Relogin(string acc, PkEntry e)
    {
        string res = null;
        // Falls back to the dictionary key when no original login name was stored.
        string loginName = !string.IsNullOrEmpty(e.LoginName) ? e.LoginName : acc;
        // Tries the saved route first, and an exception counts as a failed login.
        try { res = e.Session.Login(e.Route, loginName, e.Pw, ""); } catch { res = null; }
        if (res == "OK") { e.LoginTime = DateTime.Now; }
        else
        {   // 原路由不通 → 按入口+分线码重新解析路线，重走其中最快的那条
            try
            {
                PkSession probe = new PkSession();
                var cands = probe.ResolveRoutes(e.Nav, e.Code);
                string best = null; int bestSp = int.MaxValue;
                // Negative speed results are skipped. The smallest non-negative value wins, and
                // the first candidate wins a tie.
                foreach (var r in cands) { int sp = probe.SpeedTest(r); if (sp >= 0 && sp < bestSp) { bestSp = sp; best = r; } }
                // A successful fallback replaces the entry under the same key with a fresh session
                // that carries over the credentials, Site, Nav and Code, unless the account was
                // logged out meanwhile. The summary fields start again at "-", and any caller still
                // holding the old entry object is no longer holding the stored one.
                if (best != null) { PkSession np = new PkSession(); res = np.Login(best, loginName, e.Pw, ""); if (res == "OK") lock (Sessions) if (Sessions.ContainsKey(acc)) Sessions[acc] = new PkEntry { Session = np, Account = acc, LoginName = loginName, Site = e.Site, Route = best, LoginTime = DateTime.Now, Pw = e.Pw, Nav = e.Nav, Code = e.Code }; }
                else res = "ERR:所有会员路线均不可达";
            }
            catch (Exception ex) { res = "ERR:" + ex.Message.Split('\n')[0]; }
        }
        // Looks the entry up again because the fallback may have replaced it, then resets the
        // timeout streak on the stored entry and refreshes its summary.
        if (res == "OK") { try { PkEntry en = EntryOf(acc); en.BetTimeoutStreak = 0; en.Session.GetSummary(out string b, out int tc, out string tb, out string tp, out int oc, out string ob); en.Balance = b; en.TodayCnt = tc; en.TodayBet = tb; en.TodayPnl = tp; en.OpenCnt = oc; en.OpenBet = ob; en.InfoTime = DateTime.Now; } catch { } }
        // Covers a Login call that returned null.
        return res ?? "ERR:未知原因";
    }

    /// <summary>记录一次下注超时；连续三次超时后自动换线重登。</summary>
    public static void NoteBetTimeout(string acc)
    {
        PkEntry e = EntryOf(acc);
        if (e == null || string.IsNullOrEmpty(e.Pw)) return;
        // Example: the third consecutive call brings the streak to 3 and starts a failover. A
        // failed failover leaves the streak at 3 or more, so every later timeout triggers another
        // attempt.
        if (++e.BetTimeoutStreak < 3) return;
        // Only one failover runs across all accounts at once, and calls made meanwhile are
        // dropped.
        if (Interlocked.Exchange(ref _betFailoverBusy, 1) != 0) return;
        Task.Run(delegate
        {
            try { SetNote(acc + " 下注连续超时，正在自动换线重登…"); string r; lock (_reloginLock) r = Relogin(acc, e); if (r == "OK") SetNote(acc + " 已自动换线重登（" + EntryOf(acc)?.Route + "）"); else SetNote(acc + " 自动换线重登失败：" + (r.StartsWith("ERR:") ? r.Substring(4) : r)); } catch { }
            finally { Interlocked.Exchange(ref _betFailoverBusy, 0); }
        });
    }
    public static void ClearBetTimeout(string acc) { PkEntry e = EntryOf(acc); if (e != null) e.BetTimeoutStreak = 0; }
    static int _betFailoverBusy;
    static readonly object _reloginLock = new object(); // 巡检与超时换线的重登一次只走一个

    /// <summary>启动 45 秒后起每分钟巡检一次：探测会话是否失效——失效则自动重登回来。</summary>
    static void WdogTick()
    {
        // If the previous round is still running, for example because a relogin takes longer than
        // a minute, this tick is skipped.
        if (Interlocked.Exchange(ref _wdogBusy, 1) != 0) return;
        try
        {
            try
            {
                foreach (string acc in AccountList())
                {
                    PkEntry e = EntryOf(acc);
                    if (e == null || e.Session == null) continue;
                    if (string.IsNullOrEmpty(e.Pw)) continue;
                    // A null balance counts as a dead session, the same as an exception.
                    bool alive; try { alive = e.Session.GetBalance() != null; } catch { alive = false; }
                    if (!alive) { Thread.Sleep(3000); try { alive = e.Session.GetBalance() != null; } catch { alive = false; } } // 误判兜底：两次探测都失败才重登。
                    if (alive) continue;
                    SetNote(acc + " 掉线，正在自动重新登录…");
                    // Relogins run one after another within the round, so one slow account delays
                    // the checks on the rest.
                    string r; lock (_reloginLock) r = Relogin(acc, e);
                    if (r == "OK") SetNote(acc + " 已自动重新登录（" + EntryOf(acc)?.Route + "）");
                    else { string reason = r.StartsWith("ERR:") ? r.Substring(4) : r; SetNote(acc + " 自动重登失败：" + reason + "（将在下一轮继续重试，或请手动登录）"); }
                }
            }
            catch { }
        }
        finally { Interlocked.Exchange(ref _wdogBusy, 0); }
    }
}
