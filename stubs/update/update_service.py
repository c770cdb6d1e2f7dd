#!/usr/bin/env python3
"""STAND-IN for the update service (Updater's VerUrl and RollbackApi). It serves version.json (the
newest package) and the rollback list (?action=status, oldest first) for the packages in the folder
it is started with: the version from each file's name (JND28Tool-P1.9.8.exe → P1.9.8), sha256 from
its bytes, url on the official update host as the program expects. It holds no signing key, so sig
stays empty and the program's signature check refuses every entry.

  python3 stubs/update/update_service.py --port 8792 --dir packages/
      # JND28_UPDATE_URL=http://127.0.0.1:8792/update/version.json
      # JND28_ROLLBACK_URL=http://127.0.0.1:8792/api/rollback
"""
import argparse, hashlib, json, os, re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DIR = "."


def packages():
    out = []
    for name in sorted(os.listdir(DIR)):
        m = re.search(r"-([A-Za-z]?\d+(?:\.\d+)*)\.\w+$", name)
        if not m: continue
        with open(os.path.join(DIR, name), "rb") as f: sha = hashlib.sha256(f.read()).hexdigest()
        out.append({"version": m.group(1), "url": "https://updates.example/update/" + name, "sha256": sha, "sig": ""})
    return sorted(out, key=lambda e: re.sub(r"\d+", lambda d: d.group(0).zfill(10), e["version"]))   # P1.10.0 after P1.9.8


class Updates(BaseHTTPRequestHandler):
    def log_message(self, *a): pass

    def do_GET(self):
        path = self.path.split("?")[0]
        pk = packages()
        if path.endswith("/version.json"): obj = pk[-1] if pk else {}
        elif path.endswith("/rollback") and "action=status" in self.path: obj = pk
        else: return self.send_error(404)
        body = json.dumps(obj).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=8792)
    p.add_argument("--dir", default=".")
    a = p.parse_args()
    DIR = a.dir
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Updates)
    print("update stand-in ready on 127.0.0.1:%d" % a.port, flush=True)
    srv.serve_forever()
