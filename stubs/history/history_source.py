#!/usr/bin/env python3
"""STAND-IN for the draw-history source (MainForm.EXT_SOURCE). It answers the POST form
(query_mode, start_datetime, end_datetime, page_size, table_page) with an HTML table of the draws
it computes over the asked range, newest first, page by page, and the "表格：第 p/N 页" marker.
Draws close every 210 s (UTC+8 wall time); a draw's id comes from its close time and its three
numbers from the id.

  python3 stubs/history/history_source.py --port 8793   # JND28_HISTORY_URL=http://127.0.0.1:8793/jnd/new666.php
"""
import argparse, datetime, hashlib, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STEP = 210
TZ = datetime.timezone(datetime.timedelta(hours=8))


def draws(start, end):
    """[(id, 'YYYY-MM-DD HH:MM:SS', n1, n2, n3)] for the closes within [start, end], newest first."""
    a, b = (int(datetime.datetime.strptime(x, "%Y-%m-%dT%H:%M").replace(tzinfo=TZ).timestamp()) for x in (start, end))
    out = []
    for k in range(b // STEP, -(-a // STEP) - 1, -1):
        did = 2000000 + k % 10000000
        h = hashlib.sha256(str(did).encode()).digest()
        t = datetime.datetime.fromtimestamp(k * STEP, TZ).strftime("%Y-%m-%d %H:%M:%S")
        out.append((did, t, h[0] % 10, h[1] % 10, h[2] % 10))
    return out


class History(BaseHTTPRequestHandler):
    def log_message(self, *a): pass

    def do_POST(self):
        n = int(self.headers.get("Content-Length") or 0)
        f = dict(urllib.parse.parse_qsl(self.rfile.read(n).decode("utf-8")))
        try:
            rows = draws(f["start_datetime"], f["end_datetime"])
            size, page = max(1, int(f.get("page_size", 50))), max(1, int(f.get("table_page", 1)))
        except (KeyError, ValueError):
            return self.send_error(400, "bad form")
        pages = max(1, -(-len(rows) // size))
        html = ["<html><body><p>表格：第 %d/%d 页</p><table>" % (page, pages)]
        for did, t, a, b, c in rows[(page - 1) * size: page * size]:
            s = a + b + c
            html.append("<tr><td>%d</td><td>%s</td><td>%d,%d,%d</td><td>%d</td><td>%s</td><td>%s</td><td>%d</td></tr>"
                        % (did, t, a, b, c, s, "大" if s >= 14 else "小", "单" if s % 2 else "双", s))
        body = ("".join(html) + "</table></body></html>").encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=8793)
    port = p.parse_args().port
    srv = ThreadingHTTPServer(("127.0.0.1", port), History)
    print("history stand-in ready on 127.0.0.1:%d" % port, flush=True)
    srv.serve_forever()
