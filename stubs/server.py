#!/usr/bin/env python3
"""Stand-in for the maker's server (licence API, shop page, promos and update answer).

Not the real server: it holds no keys, offers no trial and signs nothing, so every licence
request is refused (not_found, or trial_off for a trial). The shop page only shows what it was
given. The promos and the update answer are the files in data/, which a person edits; any other
file in data/ (the installer the update names) is served as it is.

    python3 stubs/server.py [port]        (default 8765, on 127.0.0.1 only)
    RENRAVEX_LICENSE_URL=http://127.0.0.1:8765/api.php
"""
import html
import http.server
import os
import sys
import urllib.parse

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data")


class Handler(http.server.BaseHTTPRequestHandler):
    def send(self, status, body, kind):
        data = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        form = urllib.parse.parse_qs(self.rfile.read(length).decode("utf-8"))
        action = (form.get("action") or [""])[0]
        code = "trial_off" if action == "trial" else "not_found"
        self.send(200, '{"ok":false,"code":"%s"}' % code, "application/json")

    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        name = url.path.rsplit("/", 1)[-1]
        if name == "buy":
            q = urllib.parse.parse_qs(url.query)
            rows = "".join("<p>%s: <b>%s</b></p>" % (k, html.escape((q.get(k) or ["-"])[0]))
                           for k in ("machine", "renew", "lang"))
            page = ("<!doctype html><meta charset=utf-8><title>Renravex shop (stand-in)</title>"
                    "<h1>Renravex shop (stand-in)</h1>%s<p>This stand-in sells nothing.</p>" % rows)
            return self.send(200, page, "text/html; charset=utf-8")
        if name in ("promos", "update"):
            name += ".json"
        path = os.path.join(DATA, name)
        if name and os.path.isfile(path):
            with open(path, "rb") as f:
                kind = "application/json" if name.endswith(".json") else "application/octet-stream"
                return self.send(200, f.read(), kind)
        self.send(404, "not found", "text/plain")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
