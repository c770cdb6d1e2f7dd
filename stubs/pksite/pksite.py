#!/usr/bin/env python3
"""STAND-IN for a betting site (a game's server that cannot be had here), speaking the wire format
described at the top of src/PkSession.cs. Standard library only, on 127.0.0.1, state in memory
(sessions are lost when it restarts).

  python3 stubs/pksite/pksite.py --port 8790 --code 12345 --account demo01:pass123 \
      --account demo02:pass456:mfa=246810 --interval 60 --seal 10

- /api/routes?code=C answers three route bases on itself (/line1 slow, /line2 fast, /line3 medium).
- Draws close every --interval seconds; betting stops --seal seconds before the close. At each close
  the open bets of that draw settle against three digits computed from the draw number.
- /Home/Index answers 200 with a small page only to a valid session cookie.
"""
import argparse, hashlib, json, secrets, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SUM_CNT = [1, 3, 6, 10, 15, 21, 28, 36, 45, 55, 63, 69, 73, 75, 75, 73, 69, 63, 55, 45, 36, 28, 21, 15, 10, 6, 3, 1]
RED, BLUE, GREEN = {3, 6, 9, 12, 15, 18, 21, 24}, {2, 5, 8, 11, 17, 20, 23, 26}, {1, 4, 7, 10, 16, 19, 22, 25}
LINE_DELAY = {"/line1": 0.15, "/line2": 0.0, "/line3": 0.06}
NAMES = {"DX1": "大", "DX2": "小", "DS3": "单", "DS4": "双", "ZH7": "大单", "ZH8": "大双", "ZH9": "小单", "ZH10": "小双",
         "SB1": "红波", "SB2": "蓝波", "SB3": "绿波", "JDX5": "极大", "JDX6": "极小", "BZ4": "豹子", "TMBS5": "特码包三",
         "LHH_L": "龙", "LHH_H": "虎", "LHH_HE": "和"}
LT_EDGE = {"JND282": 0.97, "JND28WEB": 0.955}

ARGS = None
LOCK = threading.Lock()
SESSIONS = {}   # sid -> account
BALANCE = {}    # account -> float
BETS = []       # dicts: account, draw, key, name, odds, amount, settled, pnl, day


def odds_table(lt):
    """group -> {key: odds text}; the two lottery types answer different odds."""
    e = LT_EDGE[lt]
    f = lambda p: "%.2f" % (e / p)
    pr = lambda sums: sum(SUM_CNT[s] for s in sums) / 1000.0
    t = {"HZ": {"HZ%d" % (s + 1): f(SUM_CNT[s] / 1000.0) for s in range(28)},
         "DX": {"DX1": f(0.5), "DX2": f(0.5)}, "DS": {"DS3": f(0.5), "DS4": f(0.5)},
         "ZH": {"ZH7": f(pr(range(15, 28, 2))), "ZH8": f(pr(range(14, 28, 2))), "ZH9": f(pr(range(1, 14, 2))), "ZH10": f(pr(range(0, 13, 2)))},
         "SB": {"SB1": f(pr(RED)), "SB2": f(pr(BLUE)), "SB3": f(pr(GREEN))},
         "TMBS": {"TMBS5": f(0.3)}, "JDX": {"JDX5": f(pr(range(22, 28))), "JDX6": f(pr(range(0, 6)))}, "BZ": {"BZ4": f(0.01)},
         "LHH": {"LHH_L": f(0.45), "LHH_H": f(0.45), "LHH_HE": f(0.1)},
         "DW2": {"%02d" % i: f(0.01) for i in range(100)}, "DW3": {"%03d" % i: f(0.001) for i in range(1000)}}
    for b in (1, 2, 3):
        t["B%dLM" % b] = {"B%dLM_%s" % (b, k): f(0.5) for k in ("DA", "X", "D", "S")}
        t["B%dQH" % b] = {"B%dQH%d" % (b, d): f(0.1) for d in range(10)}
    return t


def draw_at(ms):
    """(draw number, close time in ms) of the draw open at ms."""
    n = ms // (ARGS.interval * 1000)
    return str(3000000 + n), (n + 1) * ARGS.interval * 1000


def result_of(draw):
    h = hashlib.sha256(draw.encode()).digest()
    return h[0] % 10, h[1] % 10, h[2] % 10


def wins(key, nums):
    s = sum(nums)
    if key.startswith("HZ"): return s == int(key[2:]) - 1
    if key.startswith("B") and "LM_" in key:
        v, k = nums[int(key[1]) - 1], key.split("_")[1]
        return {"DA": v >= 5, "X": v <= 4, "D": v % 2 == 1, "S": v % 2 == 0}[k]
    if key[:1] == "B" and key[2:4] == "QH": return nums[int(key[1]) - 1] == int(key[4:])
    return {"DX1": s >= 14, "DX2": s <= 13, "DS3": s % 2 == 1, "DS4": s % 2 == 0,
            "ZH7": s >= 14 and s % 2 == 1, "ZH8": s >= 14 and s % 2 == 0, "ZH9": s <= 13 and s % 2 == 1, "ZH10": s <= 13 and s % 2 == 0,
            "SB1": s in RED, "SB2": s in BLUE, "SB3": s in GREEN, "JDX5": s >= 22, "JDX6": s <= 5, "BZ4": nums[0] == nums[1] == nums[2],
            "LHH_L": nums[0] > nums[2], "LHH_H": nums[0] < nums[2], "LHH_HE": nums[0] == nums[2]}.get(key, False)


def settle():
    """Settles the open bets of every draw that has closed (called under LOCK)."""
    cur, _ = draw_at(int(time.time() * 1000))
    for b in BETS:
        if not b["settled"] and int(b["draw"]) < int(cur):
            b["settled"] = True
            won = wins(b["key"], result_of(b["draw"]))
            b["pnl"] = round(b["amount"] * float(b["odds"]) - b["amount"], 2) if won else -b["amount"]
            if won: BALANCE[b["account"]] += b["amount"] + b["pnl"]


def money(v): return "%.2f" % v


class Site(BaseHTTPRequestHandler):
    def log_message(self, *a): pass

    def reply(self, obj, code=200, headers=(), html=None):
        body = (html if html is not None else json.dumps(obj, ensure_ascii=False)).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "text/html; charset=utf-8" if html is not None else "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        for k, v in headers: self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self): self.handle_any(None)

    def do_POST(self):
        n = int(self.headers.get("Content-Length") or 0)
        self.handle_any(dict(urllib.parse.parse_qsl(self.rfile.read(n).decode("utf-8"), keep_blank_values=True)))

    def handle_any(self, form):
        u = urllib.parse.urlsplit(self.path)
        q = dict(urllib.parse.parse_qsl(u.query))
        path = u.path
        for line, delay in LINE_DELAY.items():
            if path.startswith(line + "/"):
                path = path[len(line):]
                time.sleep(delay)
        cookies = dict(c.strip().split("=", 1) for c in (self.headers.get("Cookie") or "").split(";") if "=" in c)
        with LOCK:
            settle()
            acc = SESSIONS.get(cookies.get("sid", ""))
            if path == "/api/routes":
                if q.get("code") != ARGS.code: return self.reply({"ok": False, "msg": "安全码错误"})
                return self.reply({"ok": True, "routes": ["http://127.0.0.1:%d%s" % (ARGS.port, l) for l in sorted(LINE_DELAY)]})
            if path == "/api/ping": return self.reply({"ok": True})
            if path == "/api/login" and form is not None: return self.login(form)
            if path == "/Home/Index":
                if acc is None: return self.reply(None, 401, html="<html><body>未登录</body></html>")
                return self.reply(None, html="<html><body><h3>会员 %s</h3><p>余额 %s</p></body></html>" % (acc, money(BALANCE[acc])))
            if acc is None: return self.reply({"ok": False, "expired": True, "msg": "未登录或会话已失效"})
            if path == "/api/summary": return self.summary(acc)
            if path == "/api/bets": return self.bets(acc, q.get("type"))
            if path == "/api/odds":
                if q.get("lt") not in LT_EDGE: return self.reply({"ok": False, "msg": "未知彩种"})
                t = odds_table(q["lt"]); odds = {}
                for g in q.get("groups", "").split(","): odds.update(t.get(g, {}))
                return self.reply({"ok": True, "odds": odds})
            if path == "/api/rebates": return self.reply({"ok": True, "rebates": rebates()})
            if path == "/api/draw":
                draw, close = draw_at(int(time.time() * 1000))
                return self.reply({"ok": True, "draw": draw, "closeTs": close, "sealLead": ARGS.seal})
            if path == "/api/bet" and form is not None: return self.bet(acc, form)
        self.reply({"ok": False, "msg": "无此接口"}, 404)

    def login(self, f):
        acc, pw, mfa = f.get("account", ""), f.get("password", ""), f.get("mfa", "")
        a = ACCOUNTS.get(acc)
        if a is None or a["pw"] != pw: return self.reply({"ok": False, "msg": "账号或密码错误"})
        if a["mfa"] and not mfa: return self.reply({"ok": False, "mfa": True, "msg": "该账号已开启二次验证，请输入验证码"})
        if a["mfa"] and mfa != a["mfa"]: return self.reply({"ok": False, "msg": "二次验证码错误"})
        sid = secrets.token_hex(16)
        SESSIONS[sid] = acc
        self.reply({"ok": True}, headers=[("Set-Cookie", "sid=%s; Path=/; HttpOnly" % sid)])

    def summary(self, acc):
        today = time.strftime("%Y-%m-%d")
        mine = [b for b in BETS if b["account"] == acc]
        done = [b for b in mine if b["settled"] and b["day"] == today]
        opened = [b for b in mine if not b["settled"]]
        self.reply({"ok": True, "balance": money(BALANCE[acc]), "todayCount": len(done), "todayBet": money(sum(b["amount"] for b in done)),
                    "todayPnl": money(sum(b["pnl"] for b in done)), "openCount": len(opened), "openBet": money(sum(b["amount"] for b in opened))})

    def bets(self, acc, kind):
        today = time.strftime("%Y-%m-%d")
        mine = [b for b in BETS if b["account"] == acc]
        row = lambda b: [b["draw"], b["name"] + "@" + b["odds"], money(b["amount"])]
        if kind == "open":
            op = [b for b in mine if not b["settled"]]
            return self.reply({"ok": True, "rows": [row(b) for b in op], "total": len(op), "sum": money(sum(b["amount"] for b in op))})
        done = [b for b in mine if b["settled"] and b["day"] == today]
        self.reply({"ok": True, "rows": [row(b) + ["%+.2f" % b["pnl"]] for b in done],
                    "sumBet": money(sum(b["amount"] for b in done)), "sumPnl": "%+.2f" % sum(b["pnl"] for b in done)})

    def bet(self, acc, f):
        lt, pan = f.get("lt"), f.get("pan")
        if lt not in LT_EDGE: return self.reply({"ok": False, "msg": "未知彩种"})
        if pan not in ("A", "B", "C", "D"): return self.reply({"ok": False, "msg": "盘口类型错误"})
        now = int(time.time() * 1000)
        draw, close = draw_at(now)
        if f.get("draw") != draw: return self.reply({"ok": False, "msg": "期号 %s 已截止，当前期 %s" % (f.get("draw"), draw)})
        if now >= close - ARGS.seal * 1000: return self.reply({"ok": False, "msg": "第 %s 期已封盘" % draw})
        table = {k: v for g in odds_table(lt).values() for k, v in g.items()}
        items = []
        for it in f.get("items", "").split(";"):
            key, _, amt = it.partition(":")
            try: amount = float(amt)
            except ValueError: return self.reply({"ok": False, "msg": "金额错误"})
            if key not in table or key.isdigit() or key == "TMBS5": return self.reply({"ok": False, "msg": "玩法 %s 不可下注" % key})
            if not 1 <= amount <= 50000: return self.reply({"ok": False, "msg": "单注金额须为 1-50000"})
            items.append((key, amount))
        total = sum(a for _, a in items)
        if total > BALANCE[acc]: return self.reply({"ok": False, "msg": "余额不足"})
        BALANCE[acc] -= total
        for key, amount in items:
            name = NAMES.get(key) or ("和值%d" % (int(key[2:]) - 1) if key.startswith("HZ") else key)
            BETS.append({"account": acc, "draw": draw, "key": key, "name": name, "odds": table[key], "amount": amount,
                         "settled": False, "pnl": 0.0, "day": time.strftime("%Y-%m-%d")})
        self.reply({"ok": True, "msg": "第 %s 期下注成功 %d 注，共 %s" % (draw, len(items), money(total))})


def rebates():
    rows = {"大小": "1.5", "单双": "1.5", "大小单双": "1.2", "极值大小": "1.0", "色波": "1.0", "豹子": "0.5", "特码包三": "0.5",
            "二字定位": "0.3", "三字定位": "0.3"}
    for s in range(14): rows["和值%d,%d" % (s, 27 - s)] = "0.8"
    return {k: [v, "%.1f" % (float(v) - 0.3), "%.1f" % (float(v) - 0.6), "0.0", "50000", "200000"] for k, v in rows.items()}


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=8790)
    p.add_argument("--code", default="12345")
    p.add_argument("--account", action="append", default=[], help="name:password[:mfa=CODE]")
    p.add_argument("--interval", type=int, default=60, help="seconds between draw closes")
    p.add_argument("--seal", type=int, default=10, help="seconds before the close when betting stops")
    p.add_argument("--balance", type=float, default=10000)
    ARGS = p.parse_args()
    ACCOUNTS = {}
    for spec in ARGS.account:
        parts = spec.split(":")
        ACCOUNTS[parts[0]] = {"pw": parts[1], "mfa": parts[2][4:] if len(parts) > 2 else ""}
        BALANCE[parts[0]] = ARGS.balance
    srv = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Site)
    print("pksite ready on 127.0.0.1:%d" % ARGS.port, flush=True)
    srv.serve_forever()
