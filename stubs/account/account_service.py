#!/usr/bin/env python3
"""STAND-IN for the account service (the licence server behind CloudApi.URL). It always refuses:
every action the program posts (login, register, chpass, rekey, keylogin, heartbeat) is answered
{"ok":false,"error":"…"} naming the action. It makes and hands out no key.

  python3 stubs/account/account_service.py --port 8791     # JND28_ACCOUNT_URL=http://127.0.0.1:8791/api/account
"""
import argparse, json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Refuse(BaseHTTPRequestHandler):
    def log_message(self, *a): pass

    def do_POST(self):
        n = int(self.headers.get("Content-Length") or 0)
        try: action = json.loads(self.rfile.read(n).decode("utf-8")).get("action", "?")
        except ValueError: action = "?"
        body = json.dumps({"ok": False, "error": "账户服务替身：%s 已拒绝（本机不提供授权）" % action}, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=8791)
    port = p.parse_args().port
    srv = ThreadingHTTPServer(("127.0.0.1", port), Refuse)
    print("account stand-in ready on 127.0.0.1:%d" % port, flush=True)
    srv.serve_forever()
